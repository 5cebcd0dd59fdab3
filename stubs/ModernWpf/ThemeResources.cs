// Stands in for ModernWpf.ThemeResources (ModernWpfUI package): a resource dictionary for the application's
// merged dictionaries whose ThemeDictionaries hold one dictionary per theme ("Light", "Dark"); the one for
// ThemeManager.Current.ApplicationTheme (null: Light) is merged into it, so lookups by key get that theme's value.
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace ModernWpf
{
    public class ThemeResources : ResourceDictionary, ISupportInitialize
    {
        public ThemeResources()
        {
            Current = this;
        }

        internal static ThemeResources Current { get; private set; }

        public Dictionary<string, ResourceDictionary> ThemeDictionaries { get; } = new Dictionary<string, ResourceDictionary>();

        // ThemeDictionaries are filled in by XAML only after the constructor.
        void ISupportInitialize.EndInit()
        {
            EndInit();
            ApplyApplicationTheme(ThemeManager.Current.ApplicationTheme);
        }

        // Replacing the merged dictionary notifies the application, so DynamicResource references follow.
        internal void ApplyApplicationTheme(ApplicationTheme? theme)
        {
            MergedDictionaries.Clear();
            MergedDictionaries.Add(ThemeDictionaries[(theme ?? ApplicationTheme.Light).ToString()]);
        }
    }
}
