namespace Evvefen.StripLib.Sync
{
    /// <summary>
    /// Represents the next requested state that the user requested
    /// while a existing sync request is still taking place.
    /// </summary>
    public enum SyncRequestPendingState
    {
        /// <summary>
        /// Indicates the user intends to save the current changes
        /// before starting the next sync request.
        /// </summary>
        SaveChangesContinueSync,

        /// <summary>
        /// User is indicating that they wish to abandon current changes
        /// and continue with the next sync event regardless of the pending changes.
        /// </summary>
        DiscardChangesContinueSync,

        /// <summary>
        /// The user intends for us to cancel out of the opening sync request
        /// to stay within edit mode and not continue with the sync event.
        /// </summary>
        CancelSyncContinueEdit
    }
}
