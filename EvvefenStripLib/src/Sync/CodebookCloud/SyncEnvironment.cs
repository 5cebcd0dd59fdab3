using System.IO;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Sync.CodebookCloud
{
    /// <summary>
    /// State of one Codebook Cloud sync pass: who syncs with which key and remote, the working
    /// files in the Codebook Cloud folder, and what the downloaded changesets revealed.
    /// </summary>
    public class SyncEnvironment
    {
        public SyncEnvironment(IApplicationContext applicationContext, User user, SyncKey syncKey, SyncConfiguration configuration, ChangesetRemote changesetRemote)
        {
            User = user;
            SyncKey = syncKey;
            Configuration = configuration;
            ChangesetRemote = changesetRemote;
            DirectoryLocator = new CodebookCloudSyncService.CodebookCloudDirectoryLocator(applicationContext);
            StripTempFilePath = Path.Combine(DirectoryLocator.RootDirectory, CodebookCloudSyncService.StripTempFilename);
            ChangesetFileToUpload = DirectoryLocator.GetStagingChangesetDatabaseFilePath();
            MergeChangesetDatabaseFile = Path.Combine(DirectoryLocator.RootDirectory, "codebook-merge.db");
            // Everything up to the remote CSN already recorded has been seen; none on a first sync.
            MaxCSNOfSeenChangesets = changesetRemote?.RemoteCSN ?? 0;
            FirstSync = MaxCSNOfSeenChangesets == 0;
        }

        public User User { get; }
        public SyncKey SyncKey { get; }
        public SyncConfiguration Configuration { get; }
        public ChangesetRemote ChangesetRemote { get; set; }
        public CodebookCloudSyncService.CodebookCloudDirectoryLocator DirectoryLocator { get; }

        /// <summary>
        /// Application database that mirrors the remote state, for the first time diff.
        /// </summary>
        public ISQLCipherContext StripTempDatabase { get; set; }
        public string StripTempFilePath { get; }
        public string ChangesetFileToUpload { get; }
        public string MergeChangesetDatabaseFile { get; }

        public long MaxCSNOfSeenChangesets { get; set; }
        public bool FirstSync { get; set; }
        public bool FirstSyncAfterRefresh { get; set; }
        public bool AdditionalClientSyncAfterRefresh { get; set; }
        public bool FirstChangesetIsOverwrite { get; set; }

        /// <summary>
        /// What this sync moved: changeset files applied from the server, shared-entry messages
        /// received, and whether local changes were sent.
        /// </summary>
        public int ChangesetsReceived { get; set; }
        public int MessagesReceived { get; set; }
        public bool ChangesSent { get; set; }

        public bool MergeOperation => Configuration.SyncOperation == SyncOperation.Merge;
        public bool OverwriteOperation => Configuration.SyncOperation == SyncOperation.Overwrite;
        public bool RestoreOperation => Configuration.SyncOperation == SyncOperation.Restore;

        /// <summary>
        /// Remote changesets also go into the temporary database when the local database must
        /// later be diffed against the remote state: on a plain sync that is the first one, or the
        /// first after a server-side refresh.
        /// </summary>
        public bool ShouldApplyToTempDatabaseForLaterDiffing()
        {
            return Configuration.SyncOperation == SyncOperation.Sync && (FirstSync || FirstSyncAfterRefresh);
        }
    }
}
