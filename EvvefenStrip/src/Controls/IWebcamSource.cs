namespace Evvefen.Strip.Controls
{
    /// <summary>
    /// A webcam that is watched for attached devices and scanned for sync key QR codes. Its callers
    /// all hold the WebcamSource class itself, so the interface declares no members.
    /// </summary>
    public interface IWebcamSource
    {
    }
}
