namespace Evvefen.StripLib.Services
{
    using System;
    using System.Management;
    using Core;
    using NLog;

    /// <summary>
    /// Class designed to detect the existence of OS-specific features
    /// </summary>
    public class OperatingSystemService : IOperatingSystemService
    {
        /// <summary>
        /// Backing field for the logger
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Initializes a new instance of the <see cref="OperatingSystemService" /> class.
        /// </summary>
        public OperatingSystemService()
        {
        }

        /// <summary>
        /// Determines whether running on Windows XP
        /// </summary>
        /// <returns>True if operating system is Windows XP, false otherwise</returns>
        public bool IsWindowsXP()
        {
            var os = Environment.OSVersion;
            // Version 5.1 is the XP desktop line; 5.2 is excluded here, so this is an exact match
            // on major and minor.
            return os.Platform == PlatformID.Win32NT && os.Version.Major == 5 && os.Version.Minor == 1;
        }

        /// <summary>
        /// Determines whether running on Windows XP or higher.
        /// </summary>
        /// <returns>True if operating system is Windows XP or higher, false otherwise</returns>
        public bool IsWindowsXPOrHigher()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT &&
                   ((Environment.OSVersion.Version.Major > 5) ||
                    (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1));
        }

        /// <summary>
        /// Determines whether running on Windows 11 or higher
        /// </summary>
        /// <returns>True if operating system is Windows 11 or higher, false otherwise</returns>
        public bool IsWindows11OrHigher()
        {
            // Stays false when the key, the value or the parse is missing, so any doubt reports
            // "not Windows 11".
            bool isWindow11 = false;
            Microsoft.Win32.RegistryKey key = null;
            try
            {
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");

                if (key != null)
                {
                    // CurrentBuild is read from the registry instead of Environment.OSVersion,
                    // whose reported version depends on the application manifest.
                    var value = key.GetValue("CurrentBuild") as string;
                    int buildNumber;
                    if (value != null && int.TryParse(value, out buildNumber))
                    {
                        // Build 22000 is the first Windows 11 build; Windows 10 builds stay below
                        // it while still reporting major version 10.
                        isWindow11 = buildNumber >= 22000;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged at Info, not Error, because a failed lookup only means the method falls
                // back to false.
                logger.Info(ex, "Failed to determine if operating system is Windows 11 or higher");
            }
            finally
            {
                // Runs on both paths so the registry handle is released even when GetValue throws.
                key?.Close();
            }

            return isWindow11;
        }

        /// <summary>
        /// Returns the current OS version and CPU architecture
        /// </summary>
        /// <returns>Returns the current OS version and CPU architecture</returns>
        public string GetOSInfo()
        {
            try
            {
                var osInfo = string.Empty;
                // Win32_OperatingSystem yields one instance, so only the first result is used.
                var searcher = new ManagementObjectSearcher("SELECT Caption, OSArchitecture FROM Win32_OperatingSystem");
                foreach (ManagementObject mgtObj in searcher.Get())
                {
                    osInfo = $"{mgtObj["Caption"]} - {mgtObj["OSArchitecture"]}";
                    // Stopping here keeps osInfo at the first row even if several are returned.
                    break;
                }

                return osInfo;
            }
            catch(Exception)
            {
                // Any WMI failure, such as a stopped management service, gives an empty string
                // rather than an exception.
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets current machine name
        /// </summary>
        public string MachineName => Environment.MachineName;
    }
}
