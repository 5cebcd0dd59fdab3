namespace Evvefen.StripLib.Sync.CodebookCloud
{
    /// <summary>
    /// How a completed Codebook Cloud sync went: it moved changes, or there were none either way.
    /// </summary>
    public enum CodebookCloudSyncResult
    {
        Success,
        SuccessNoChange
    }
}
