// Stands in for ModernWpf.ThemeManager (ModernWpfUI package): holds the theme the application asked for and
// has ThemeResources merge that theme's dictionary into the application's resources.
namespace ModernWpf
{
    public class ThemeManager
    {
        private ApplicationTheme? applicationTheme;

        public static ThemeManager Current { get; } = new ThemeManager();

        /// <summary>
        /// Theme chosen by the application; null means the operating system's theme is followed
        /// (here: the Light one).
        /// </summary>
        public ApplicationTheme? ApplicationTheme
        {
            get => applicationTheme;
            set
            {
                applicationTheme = value;
                ThemeResources.Current?.ApplyApplicationTheme(value);
            }
        }
    }
}
