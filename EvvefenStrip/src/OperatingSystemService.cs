/*
 * Reports which Windows version is running, using Environment.OSVersion for the XP checks and a
 * WMI query on Win32_OperatingSystem for a caption and architecture string.
 */
using System;
using Evvefen.StripLib.Core;
using System.Management;

namespace Evvefen.Strip {
    public class OperatingSystemService : IOperatingSystemService {
        public bool IsWindowsXP() {
            OperatingSystem os = Environment.OSVersion;
            // Only NT version 5.1 matches, so 5.0 and 5.2 both return false.
            return (os.Platform == PlatformID.Win32NT) && (os.Version.Major == 5) && (os.Version.Minor == 1);
        }

        public bool IsWindowsXPOrHigher() {
            // Any major version above 5 passes regardless of minor, e.g. 6.0 is true while 5.0 is
            // false.
            return (Environment.OSVersion.Platform == PlatformID.Win32NT) &&
                ((Environment.OSVersion.Version.Major > 5) ||
                 ((Environment.OSVersion.Version.Major == 5) && (Environment.OSVersion.Version.Minor >= 1)));
        }

        public string GetOSInfo() {
            try {
                string os = string.Empty;
                
                ManagementObjectSearcher mosObject = new ManagementObjectSearcher("SELECT Caption, OSArchitecture FROM Win32_OperatingSystem");
                foreach (ManagementObject managementObject in mosObject.Get()) {
                    os = $"{managementObject["Caption"]} - {managementObject["OSArchitecture"]}";
                    // Only the first returned row is used.
                    break;
                }

                return os;
            }
            catch (Exception) {
                // Any exception yields an empty string, the same result as a query with no rows.
                return string.Empty;
            }
        }
    }
}
