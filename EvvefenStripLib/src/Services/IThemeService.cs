/*
 * Gets or sets the ModernWpf theme, reports dark mode and the system accent colour, and signals
 * operating-system theme changes.
 */
using System;
using ModernWpf;
using Color = System.Windows.Media.Color;

namespace Evvefen.StripLib.Services
{
    public interface IThemeService
    {
        ApplicationTheme Theme { get; set; }
        event EventHandler OperatingSystemThemeUpdated;
        bool IsDarkTheme();
        Color SystemAccentColor { get; }
    }
}
