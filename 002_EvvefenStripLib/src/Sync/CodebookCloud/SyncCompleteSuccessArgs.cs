using System;

namespace Evvefen.StripLib.Sync.CodebookCloud
{
    public class SyncCompleteSuccessArgs : EventArgs
    {
        public string Message { get; set; }
        public string Details { get; set; }
        public SyncConfiguration SyncConfiguration { get; set; }
    }
}
