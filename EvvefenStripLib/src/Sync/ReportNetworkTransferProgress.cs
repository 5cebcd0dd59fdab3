namespace Evvefen.StripLib.Sync
{
    /// <summary>
    /// Callback given a byte count, as a long, during a network transfer.
    /// </summary>
    public delegate void ReportNetworkTransferProgress(long bytesTransferred);
}
