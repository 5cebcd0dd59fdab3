/*
 * Two extension methods on SyncServiceType turn a service into a string: one gives a readable,
 * non-localized name, the other a short code for statistics. Both switch over the same six members
 * and return an empty string for any other value.
 */
namespace Evvefen.StripLib.Sync 
{
    public static class SyncServiceTypeExtensions 
    {
        /// <summary>
        /// The text is fixed English and is not localized; note that WiFi maps to "Desktop WiFi",
        /// not just "WiFi".
        /// </summary>
        public static string ToNonLocalizedString(this SyncServiceType type) 
        {
            switch (type) 
            {
                case SyncServiceType.None:
                {
                    return "None";
                }
                case SyncServiceType.WiFi:
                {
                    return "Desktop WiFi";
                }
                case SyncServiceType.Dropbox:
                {
                    return "Dropbox";
                }
                case SyncServiceType.GoogleDrive:
                {
                    return "Google Drive";
                }
                case SyncServiceType.LocalFolder:
                {
                    return "local folder sync";
                }
                case SyncServiceType.CodebookCloud:
                {
                    return "Codebook Cloud";
                }
                // Any value outside the six named members, e.g. a cast such as
                // (SyncServiceType)99, yields an empty string rather than throwing.
                default:
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Each code is two lowercase letters, e.g. GoogleDrive gives "gd", so the empty default is
        /// the only result of another length.
        /// </summary>
        public static string GetServiceTypeForStat(this SyncServiceType type) 
        {
            switch (type) 
            {
                case SyncServiceType.None:
                {
                    return "no";
                }
                case SyncServiceType.WiFi:
                {
                    return "wf";
                }
                case SyncServiceType.Dropbox:
                {
                    return "db";
                }
                case SyncServiceType.GoogleDrive:
                {
                    return "gd";
                }
                case SyncServiceType.LocalFolder:
                {
                    return "lf";
                }
                case SyncServiceType.CodebookCloud:
                {
                    return "cc";
                }
                default:
                {
                    return string.Empty;
                }
            }
        }
    }
}
