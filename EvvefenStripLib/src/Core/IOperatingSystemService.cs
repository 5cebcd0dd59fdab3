namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// Facts about the operating system this program runs on.
    /// </summary>
    public interface IOperatingSystemService
    {
        string MachineName { get; }
        string GetOSInfo();
        bool IsWindowsXP();
        bool IsWindowsXPOrHigher();
    }
}
