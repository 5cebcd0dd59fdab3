namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// Asks the main window to start or stop the Wi-Fi sync listener.
    /// </summary>
    public enum NetworkSyncServiceRequest
    {
        Start,
        Stop
    }
}
