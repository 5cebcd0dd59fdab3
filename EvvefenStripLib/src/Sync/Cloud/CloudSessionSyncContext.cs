using System;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Sync.Cloud
{
    /// <summary>
    /// Per-run state of a sync against remote file storage (Dropbox, Google Drive or a folder):
    /// the sync lock findings, the CSN positions and the changeset files listed for download.
    /// </summary>
    public class CloudSessionSyncContext : SessionSyncContext
    {
        public CloudSessionSyncContext()
        {
            // The downloaded metadata copy is temporary, and stats are reported for cloud syncs.
            this.CleanupCodebookMetadata = true;
            this.StatReportingSupported = true;
            this.CloudSync = true;
            // Name of the changeset file this run stages and uploads; unique so no two clients
            // ever write the same remote file. It matches the local cleanup pattern
            // codebook-changesets-*.db.
            this.RemoteFilename = $"codebook-changesets-{Guid.NewGuid():N}.db";
            this.ChangesetFiles = new FileSet();
        }

        /// <summary>
        /// A sync.lock younger than the threshold was found, so another client is syncing.
        /// </summary>
        public bool AnotherClientSyncing { get; set; }

        /// <summary>
        /// A sync.lock older than the threshold was found and is removed as stale.
        /// </summary>
        public bool StaleSyncLockFilesPresent { get; set; }

        /// <summary>
        /// The remote is cloud storage shared by clients, rather than a transfer folder.
        /// </summary>
        public bool CloudSync { get; set; }

        /// <summary>
        /// The remote has no Shards folder yet.
        /// </summary>
        public bool IsRemoteFirstTimeSetup { get; set; }

        /// <summary>
        /// Changes captured after applying were moved out under their own csn, so the next local
        /// csn skips one value.
        /// </summary>
        public bool HopOverLocalCSN { get; set; }

        public long LocalCSN { get; set; }

        public long RemoteCSN { get; set; }

        /// <summary>
        /// Highest max_csn recorded in the remote codebook metadata.
        /// </summary>
        public long MaxCSN { get; set; }

        /// <summary>
        /// Which run of the owning service this is, starting at 1; one-off preparation of Merge,
        /// Restore and Overwrite happens only in the first run.
        /// </summary>
        public int RunCount { get; set; }

        public string RemoteFilename { get; set; }

        public FileSet ChangesetFiles { get; set; }
    }
}
