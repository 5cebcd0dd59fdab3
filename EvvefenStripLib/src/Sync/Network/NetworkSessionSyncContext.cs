namespace Evvefen.StripLib.Sync.Network
{
    /// <summary>
    /// Holds per-session state for network syncs, including verification codes, transfer sizes and
    /// the mobile device name.
    /// </summary>
    public class NetworkSessionSyncContext : SessionSyncContext
    {
        public NetworkSessionSyncContext()
        {
            // Network syncs keep the metadata file after the session and do report statistics.
            this.CleanupCodebookMetadata = false;
            this.StatReportingSupported = true;
        }

        /// <summary>
        /// Mac value for local device
        /// </summary>
        public byte[] LocalMac { get; set; }

        /// <summary>
        /// Mac value to receive from the remote device
        /// </summary>
        public byte[] RemoteMac { get; set; }

        /// <summary>
        /// Local and remote message bytes are kept next to the MAC values they are verified with.
        /// </summary>
        public byte[] LocalMessage { get; set; }

        public byte[] RemoteMessage { get; set; }

        /// <summary>
        /// Only for codebook desktop<->mobile syncs, the number of things
        /// in the directory listing to sync.  Zero indicates there's nothing
        /// to sync.  Not used for wifi syncs.
        /// </summary>
        public long DownloadListSize { get; set; }

        /// <summary>
        /// All the files in the download listing, in the order they are arriving for
        /// dowload.  Dekstop to phone changeset transfers only.
        /// </summary>
        public string[] DownloadList { get; set; }

        /// <summary>
        /// Length of meta data file for phone->dektop syncs
        /// </summary>
        public long MetadataFileSize { get; set; }
        
        /// <summary>
        /// For wifi syncs, the changeset filename size (desktop to mobile)
        /// </summary>
        public long ChangesetFileNameSize { get; set; }

        /// <summary>
        /// Filename for wifi sync changeset (desktop to mobile sync)
        /// </summary>
        public string ChangesetFileName { get; set; }

        /// <summary>
        /// Size of changeset file
        /// </summary>
        public long ChangesetFileSize { get; set; }

        /// <summary>
        /// Length of mobile device name
        /// </summary>
        public long MobileDeviceNameSize { get; set; }
        
        /// <summary>
        /// True name of the mobile device
        /// </summary>
        public string MobileDeviceName { get; set; }
    }
}
