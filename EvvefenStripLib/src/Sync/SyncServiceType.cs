/*
 * Storage or transport a sync uses: None, WiFi, Dropbox, Google Drive, a local folder or file, or
 * Codebook Cloud.
 */
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;

namespace Evvefen.StripLib.Sync
{
    public enum SyncServiceType
    {
        [LocalizedDescription(nameof(Resources.None), typeof(Resources))]
        None,
        [LocalizedDescription(nameof(Resources.WiFi), typeof(Resources))]
        WiFi,
        [LocalizedDescription(nameof(Resources.Dropbox), typeof(Resources))]
        Dropbox,
        [LocalizedDescription(nameof(Resources.GoogleDrive), typeof(Resources))]
        GoogleDrive,
        [LocalizedDescription(nameof(Resources.LocalFolder), typeof(Resources))]
        LocalFolder,
        [LocalizedDescription(nameof(Resources.CodebookCloud), typeof(Resources))]
        CodebookCloud,
        /// <summary>
        /// Undefined (6) and LocalFile (7) carry no localized description; the six members above
        /// are numbered 0 to 5.
        /// </summary>
        Undefined,
        LocalFile
    }
}
