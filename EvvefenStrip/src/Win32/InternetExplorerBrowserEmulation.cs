using System;
using System.IO;
using Microsoft.Win32;

namespace Evvefen.Strip.Win32
{
    /// <summary>
    /// The WebBrowser control renders as Internet Explorer 7 unless the executable is listed under
    /// FEATURE_BROWSER_EMULATION. The per-user entry needs no administrator rights.
    /// </summary>
    public static class InternetExplorerBrowserEmulation
    {
        private const string BrowserEmulationKey = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";

        private static string ExecutableName => Path.GetFileName(Environment.ProcessPath);

        public static bool IsBrowserEmulationSet()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(BrowserEmulationKey))
            {
                return key?.GetValue(ExecutableName) is int mode && mode == App.InternetExplorer11EdgeMode;
            }
        }

        public static void SetBrowserEmulationVersion()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(BrowserEmulationKey))
            {
                key.SetValue(ExecutableName, App.InternetExplorer11EdgeMode, RegistryValueKind.DWord);
            }
        }
    }
}
