// Stands in for ModernWpf.ThemeManager (ModernWpfUI package): holds the theme the application asked for.
namespace ModernWpf
{
    public class ThemeManager
    {
        public static ThemeManager Current { get; } = new ThemeManager();

        /// <summary>
        /// Theme chosen by the application; null means the operating system's theme is followed.
        /// </summary>
        public ApplicationTheme? ApplicationTheme { get; set; }
    }
}
