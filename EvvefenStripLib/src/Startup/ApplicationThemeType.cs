/*
 * Theme choice: follow the system, or force light or dark.
 */
namespace Evvefen.StripLib.Startup
{
    public enum ApplicationThemeType
    {
        System,
        Light,
        Dark
    }
}
