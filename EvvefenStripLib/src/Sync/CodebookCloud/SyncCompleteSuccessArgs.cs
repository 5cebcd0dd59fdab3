using System;

namespace Evvefen.StripLib.Sync.CodebookCloud
{
    public class SyncCompleteSuccessArgs : EventArgs
    {
        public string Message { get; set; }
        public string Details { get; set; }
        public SyncConfiguration SyncConfiguration { get; set; }

        /// <summary>
        /// SuccessNoChange when the sync neither received nor sent anything.
        /// </summary>
        public CodebookCloudSyncResult ResponseStatus { get; set; }

        /// <summary>
        /// Shared-entry messages received; DaoCountProcessed holds entry and label counts from
        /// them where the sync counts those, else it is null.
        /// </summary>
        public int MessageCountProcessed { get; set; }
        public int[] DaoCountProcessed { get; set; }
    }
}
