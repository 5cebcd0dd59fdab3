using System.Runtime.InteropServices;

namespace Evvefen.Strip.Win32
{
    /// <summary>
    /// Win32 RECT: edges in screen pixels, Right and Bottom exclusive.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WindowRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
