namespace Evvefen.StripLib.Services
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using Core;
    using NLog;
    using Properties;
    using Sync;

    /// <summary>
    /// Concrete service for determining installed features
    /// </summary>
    public class InstallationService : IInstallationService
    {
        /// <summary>
        /// Path data used to draw cloud icon
        /// </summary>
        public const string CodebookCloudIconPathData = @"M19.35,10.03C18.67,6.59 15.64,4 12,4C9.11,4 6.6,5.64 5.35,8.03C2.34,8.36 0,10.9 0,14A6,6 0 0,0 6,20H19A5,5 0 0,0 24,15C24,12.36 21.95,10.22 19.35,10.03Z";

        /// <summary>
        /// Path data used to draw dropbox icon
        /// </summary>
        public const string DropboxIconPathData = @"M12,14.56L16.35,18.16L18.2,16.95V18.3L12,22L5.82,18.3V16.95L7.68,18.16L12,14.56M7.68,2.5L12,6.09L16.32,2.5L22.5,6.5L18.23,9.94L22.5,13.36L16.32,17.39L12,13.78L7.68,17.39L1.5,13.36L5.77,9.94L1.5,6.5L7.68,2.5M12,13.68L18.13,9.94L12,6.19L5.87,9.94L12,13.68Z";

        /// <summary>
        /// Path data used to draw Google picture
        /// </summary>
        public const string GoogleDriveIconPathData = @"M7.71,3.5L1.15,15L4.58,21L11.13,9.5M9.73,15L6.3,21H19.42L22.85,15M22.28,14L15.42,2H8.58L8.57,2L15.43,14H22.28Z";

        /// <summary>
        /// Path data used to draw wifi icon
        /// </summary>
        public const string WiFiIconPathData = @"M12,21L15.6,16.2C14.6,15.45 13.35,15 12,15C10.65,15 9.4,15.45 8.4,16.2L12,21M12,3C7.95,3 4.21,4.34 1.2,6.6L3,9C5.5,7.12 8.62,6 12,6C15.38,6 18.5,7.12 21,9L22.8,6.6C19.79,4.34 16.05,3 12,3M12,9C9.3,9 6.81,9.89 4.8,11.4L6.6,13.8C8.1,12.67 9.97,12 12,12C14.03,12 15.9,12.67 17.4,13.8L19.2,11.4C17.19,9.89 14.7,9 12,9Z";

        /// <summary>
        /// Path data used to draw local folder icon
        /// </summary>
        public const string LocalFolderIconPathData = @"M20,6A2,2 0 0,1 22,8V18A2,2 0 0,1 20,20H4A2,2 0 0,1 2,18V6A2,2 0 0,1 4,4H10L12,6H20M10.75,13H14V17H16V13H19.25L15,8.75";

        /// <summary>
        /// Backing field for the logger
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Determines whether sync service type is supported
        /// </summary>
        /// <param name="syncServiceType">Sync service type</param>
        /// <returns>Returns true if supported, false otherwise</returns>
        public bool SupportSyncServiceType(SyncServiceType syncServiceType)
        {
            // Optional sync add-ons are detected only by their assembly being present next to this
            // library, with no attempt to load it.
            switch (syncServiceType)
            {
                case SyncServiceType.CodebookCloud:
                    // Codebook Cloud support is always included
                    return true;

                case SyncServiceType.Dropbox:
                    // Dropbox support is optional
                    return this.ApplicationFolderContains("Dropbox.Api.dll");

                case SyncServiceType.GoogleDrive:
                    // Google Drive support is optional
                    return this.ApplicationFolderContains("Google.Apis.dll");

                case SyncServiceType.WiFi:
                    // Network sync support is optional
                    return this.ApplicationFolderContains("Makaretu.Dns.Multicast.dll");

                case SyncServiceType.LocalFolder:
                    // Local folder support is optional
                    return this.ApplicationFolderContains("StripLib.LocalSync.dll");

                case SyncServiceType.None:
                    // None means no sync is wanted, which every installation can do.
                    return true;
            }

            // Any enum value without a case, including one added later, is reported as unsupported
            // until a case is written for it.
            return false;
        }

        /// <summary>
        /// Gets installed features
        /// </summary>
        /// <returns>Installed features</returns>
        public IList<InstallFeature> GetInstalledFeatures()
        {
            // The order of the checks below sets the order in which features are listed.
            var features = new List<InstallFeature>();

            if (SupportSyncServiceType(SyncServiceType.CodebookCloud))
            {
                features.Add(new InstallFeature
                {
                    IconPathData = CodebookCloudIconPathData,
                    Description = Resources.CodebookCloudSynchronizationSupport
                });
            }

            if (SupportSyncServiceType(SyncServiceType.Dropbox))
            {
                features.Add(new InstallFeature
                {
                    IconPathData = DropboxIconPathData,
                    Description = Resources.DropboxSynchronizationSupport
                });
            }

            if (SupportSyncServiceType(SyncServiceType.GoogleDrive))
            {
                features.Add(new InstallFeature
                {
                    IconPathData = GoogleDriveIconPathData,
                    Description = Resources.GoogleDriveSynchronizationSupport
                });
            }

            if (SupportSyncServiceType(SyncServiceType.WiFi))
            {
                features.Add(new InstallFeature
                {
                    IconPathData = WiFiIconPathData,
                    Description = Resources.DesktopWiFiSynchronizationSupport
                });
            }

            if (SupportSyncServiceType(SyncServiceType.LocalFolder))
            {
                features.Add(new InstallFeature
                {
                    IconPathData = LocalFolderIconPathData,
                    Description = Resources.LocalFolderSynchronizationSupport
                });
            }

            return features;
        }

        /// <summary>
        /// Determines whether the WebView 2 runtime is installed
        /// </summary>
        /// <returns>True if WebView 2 runtime is installed, false otherwise</returns>
        public bool IsWebView2RuntimeInstalled()
        {
            bool installed = false;

            try
            {
                var regKeyParentPath = string.Empty;
                const string regKeyChildPath = @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

                // Both hives are opened in the 32-bit view, so redirection applies on 64-bit
                // systems.
                var regHkcu = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry32);
                var regHklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);

                // On a 64-bit OS the machine-wide key is looked up explicitly under WOW6432Node;
                // the per-user key has no such variant and uses the same path on both.
                regKeyParentPath = Environment.Is64BitOperatingSystem
                                       ? @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
                                       : @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

                var keyHkcu = regHkcu.OpenSubKey(regKeyChildPath, Microsoft.Win32.RegistryKeyPermissionCheck.Default);
                var keyHklm = regHklm.OpenSubKey(regKeyParentPath, Microsoft.Win32.RegistryKeyPermissionCheck.Default);

                // The "pv" value holds the installed version; a missing key gives null through the
                // null-conditional operator instead of throwing.
                string pvCurrentUser = (string)keyHkcu?.GetValue("pv");
                string pvLocalMachine = (string)keyHklm?.GetValue("pv");

                // An install in either the per-user or the machine-wide location is enough.
                installed = !string.IsNullOrEmpty(pvCurrentUser) || !string.IsNullOrEmpty(pvLocalMachine);
            }
            catch (Exception ex)
            {
                // Any registry failure leaves installed as false.
                logger.Error(ex, "Failed to determine if Evergreen Bootstrapper is installed");
            }

            return installed;
        }

        /// <summary>
        /// Determines whether specified file can be located in the application folder
        /// </summary>
        /// <param name="filename">Filename to locate</param>
        /// <returns>True if file could be found, false otherwise</returns>
        private bool ApplicationFolderContains(string filename)
        {
            try
            {
                // https://stackoverflow.com/questions/52797/how-do-i-get-the-path-of-the-assembly-the-code-is-executing-from
                var codeBaseUri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                // CodeBase is a file URI, so the path is unescaped to turn sequences such as %20
                // back into the real folder characters.
                var codeBasePath = Uri.UnescapeDataString(codeBaseUri.Path);
                var codeBaseDir = Path.GetDirectoryName(codeBasePath);
                if (string.IsNullOrEmpty(codeBaseDir))
                {
                    // Without a directory there is nothing to search, so the add-on counts as
                    // absent.
                    return false;
                }

                return File.Exists(Path.Combine(codeBaseDir, filename));
            }
            catch (Exception)
            {
                // Errors in resolving the path count as absent, so SupportSyncServiceType never
                // throws.
                return false;
            }
        }
    }
}
