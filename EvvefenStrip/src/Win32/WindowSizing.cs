using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Evvefen.Strip.Win32
{
    /// <summary>
    /// A window drawing its own frame would cover the taskbar when maximized, because Windows
    /// sizes it to the whole monitor. Answering WM_GETMINMAXINFO with the work area of the
    /// window's monitor keeps the taskbar visible, on any monitor.
    /// </summary>
    public static class WindowSizing
    {
        private const int WM_GETMINMAXINFO = 0x0024;
        private const int MONITOR_DEFAULTTONEAREST = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO
        {
            public Native.Win32Point reserved;
            public Native.Win32Point maxSize;
            public Native.Win32Point maxPosition;
            public Native.Win32Point minTrackSize;
            public Native.Win32Point maxTrackSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO
        {
            public int size;
            public WindowRect monitor;
            public WindowRect work;
            public int flags;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hWnd, int flags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

        public static void WindowInitialized(Window window)
        {
            var handle = new WindowInteropHelper(window).Handle;
            if (handle != IntPtr.Zero)
            {
                HwndSource.FromHwnd(handle)?.AddHook(WindowProc);
            }
            else
            {
                window.SourceInitialized += (s, e) => HwndSource.FromHwnd(new WindowInteropHelper(window).Handle)?.AddHook(WindowProc);
            }
        }

        private static IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WM_GETMINMAXINFO)
            {
                return IntPtr.Zero;
            }

            var info = new MONITORINFO { size = Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfo(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), ref info))
            {
                return IntPtr.Zero;
            }

            // The maximized position is relative to the monitor, the size is the work area's.
            var minMax = Marshal.PtrToStructure<MINMAXINFO>(lParam);
            minMax.maxPosition.X = info.work.Left - info.monitor.Left;
            minMax.maxPosition.Y = info.work.Top - info.monitor.Top;
            minMax.maxSize.X = info.work.Right - info.work.Left;
            minMax.maxSize.Y = info.work.Bottom - info.work.Top;
            // Left unhandled so WPF still applies the window's MinWidth and MaxWidth to the same
            // structure.
            Marshal.StructureToPtr(minMax, lParam, false);
            return IntPtr.Zero;
        }
    }
}
