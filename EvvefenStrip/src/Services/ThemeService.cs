using System;
using System.Windows;
using Microsoft.Win32;
using ModernWpf;
using NLog;
using Evvefen.StripLib.Services;
using Color = System.Windows.Media.Color;

namespace Evvefen.Strip.Services
{
    /// <summary>
    /// Follows the Windows light/dark app setting until a theme is chosen explicitly through
    /// Theme. OperatingSystemThemeUpdated is raised whenever the Windows setting changes, after
    /// the application theme has followed it.
    /// </summary>
    public class ThemeService : IThemeService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private const string DwmKey = @"Software\Microsoft\Windows\DWM";

        private readonly Application application;
        private ApplicationTheme theme;
        private ApplicationTheme operatingSystemTheme;
        private bool followOperatingSystem = true;

        public event EventHandler OperatingSystemThemeUpdated;

        public ThemeService(Application application)
        {
            this.application = application;
            operatingSystemTheme = ReadOperatingSystemTheme();
            Apply(operatingSystemTheme);
            SystemEvents.UserPreferenceChanged += (s, e) =>
            {
                if (e.Category == UserPreferenceCategory.General)
                {
                    // Theme handlers touch application resources, so they run on the UI thread.
                    application.Dispatcher.BeginInvoke(new Action(OperatingSystemPreferenceChanged));
                }
            };
        }

        /// <summary>
        /// Setting a theme stops following the Windows setting.
        /// </summary>
        public ApplicationTheme Theme
        {
            get => theme;
            set
            {
                followOperatingSystem = false;
                Apply(value);
            }
        }

        public bool IsDarkTheme() => theme == ApplicationTheme.Dark;

        /// <summary>
        /// The Windows accent colour, stored by the window manager as 0xAABBGGRR.
        /// </summary>
        public Color SystemAccentColor
        {
            get
            {
                using (var key = Registry.CurrentUser.OpenSubKey(DwmKey))
                {
                    if (key?.GetValue("AccentColor") is int abgr)
                    {
                        return Color.FromArgb((byte)(abgr >> 24), (byte)abgr, (byte)(abgr >> 8), (byte)(abgr >> 16));
                    }
                }

                return SystemParameters.WindowGlassColor;
            }
        }

        private void OperatingSystemPreferenceChanged()
        {
            var current = ReadOperatingSystemTheme();
            if (current == operatingSystemTheme)
            {
                return;
            }

            logger.Info($"Operating system theme changed to {current}");
            operatingSystemTheme = current;
            if (followOperatingSystem)
            {
                Apply(current);
            }

            OperatingSystemThemeUpdated?.Invoke(this, EventArgs.Empty);
        }

        private void Apply(ApplicationTheme value)
        {
            theme = value;
            application.Dispatcher.Invoke(() => ThemeManager.Current.ApplicationTheme = value);
        }

        /// <summary>
        /// AppsUseLightTheme is 0 for dark; without the value (older Windows) the theme is light.
        /// </summary>
        private static ApplicationTheme ReadOperatingSystemTheme()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey))
            {
                return key?.GetValue("AppsUseLightTheme") is int light && light == 0 ? ApplicationTheme.Dark : ApplicationTheme.Light;
            }
        }
    }
}
