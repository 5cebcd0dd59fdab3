using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Evvefen.Strip.Win32
{
    /// <summary>
    /// Saves and restores a window's normal position and maximized state as text, so the main
    /// window reopens where the user left it. Windows keeps the position on screen if the
    /// monitor it was on is gone.
    /// </summary>
    public static class WindowPlacement
    {
        private const int SW_HIDE = 0;
        private const int SW_SHOWNORMAL = 1;
        private const int SW_SHOWMINIMIZED = 2;
        private const int SW_SHOWMAXIMIZED = 3;

        [StructLayout(LayoutKind.Sequential)]
        private struct WINDOWPLACEMENT
        {
            public int length;
            public int flags;
            public int showCmd;
            public Native.Win32Point minPosition;
            public Native.Win32Point maxPosition;
            public WindowRect normalPosition;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT placement);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT placement);

        [DllImport("user32.dll", EntryPoint = "GetWindowRect", SetLastError = true)]
        private static extern bool NativeGetWindowRect(IntPtr hWnd, out WindowRect rect);

        public static bool GetWindowRect(IntPtr hWnd, out WindowRect rect)
        {
            return NativeGetWindowRect(hWnd, out rect);
        }

        /// <summary>
        /// Returns "showCmd,left,top,right,bottom", or an empty string when the window has no
        /// handle.
        /// </summary>
        public static string GetPlacement(IntPtr hWnd)
        {
            var placement = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
            if (hWnd == IntPtr.Zero || !GetWindowPlacement(hWnd, ref placement))
            {
                return string.Empty;
            }

            var rect = placement.normalPosition;
            return string.Join(",", placement.showCmd, rect.Left, rect.Top, rect.Right, rect.Bottom);
        }

        /// <summary>
        /// Applies a value from GetPlacement. A minimized window comes back normal. A window that
        /// is not shown yet stays hidden: only its position is set, and a maximized one is
        /// maximized through WPF when it is shown. Text that is not a placement is ignored.
        /// </summary>
        public static void SetPlacement(IntPtr hWnd, string value)
        {
            var parts = (value ?? string.Empty).Split(',');
            var numbers = new int[parts.Length];
            if (parts.Length != 5 || parts.Where((p, i) => !int.TryParse(p, out numbers[i])).Any())
            {
                return;
            }

            var placement = new WINDOWPLACEMENT
            {
                length = Marshal.SizeOf<WINDOWPLACEMENT>(),
                showCmd = numbers[0] == SW_SHOWMINIMIZED ? SW_SHOWNORMAL : numbers[0],
                normalPosition = new WindowRect { Left = numbers[1], Top = numbers[2], Right = numbers[3], Bottom = numbers[4] }
            };

            var window = HwndSource.FromHwnd(hWnd)?.RootVisual as Window;
            var maximized = placement.showCmd == SW_SHOWMAXIMIZED;
            if (window != null && !window.IsVisible)
            {
                placement.showCmd = SW_HIDE;
            }

            SetWindowPlacement(hWnd, ref placement);

            if (window != null && maximized)
            {
                window.WindowState = WindowState.Maximized;
            }
        }
    }
}
