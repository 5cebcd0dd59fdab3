// Stands in for ModernWpf.ApplicationTheme (ModernWpfUI package).
namespace ModernWpf
{
    public enum ApplicationTheme
    {
        Light,
        Dark
    }
}
