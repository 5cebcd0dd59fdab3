using System;

namespace Evvefen.StripLib.Sync {
    /// <summary>
    /// Encapsulates state for the current session used by evaluators
    /// </summary>
    public class SessionSyncContext {

        /// <summary>
        /// A new context starts as Success; the evaluators change ResultCode when a step fails.
        /// </summary>
        public SessionSyncContext() {
            ResultCode = SessionSyncResultCode.Success;
        }

        /// <summary>
        /// Set to true if the codebook metadata file had to be created
        /// </summary>
        public bool CreatedCodebookMetadata { get; set; }

        /// <summary>
        /// String representing the current vault's synckey.
        /// </summary>
        public String BlobLiteralSyncKey { get; set; }

        /// <summary>
        /// String representing the remote's uuid
        /// </summary>
        public String RemoteUuid { get; set; }

        public bool CleanupCodebookMetadata { get; set; }

        public SessionSyncResultCode ResultCode { get; set; }

        public string RemoteName { get; set; }

        public bool RemoteFirstTimeSetup { get; set; }

        public bool FirstSyncWithThisRemote { get; set; }

        public bool DeleteRemoteStripDatabase { get; set; }

        /// <summary>
        /// Together with LocalChangesetsTransferredToRemote, this decides whether ShouldReportSync
        /// sends stats; if both are 0, nothing is reported.
        /// </summary>
        public long RemoteChangesetsApplied { get; set; }

        public long LocalChangesetsTransferredToRemote { get; set; }

        public bool StatReportingSupported { get; set; }
    }
}
