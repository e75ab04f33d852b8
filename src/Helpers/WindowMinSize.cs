/*
 * Enforces a minimum size on a WinUI window by replacing its native window procedure with a
 * managed one. The new procedure edits `WM_GETMINMAXINFO` and passes every message on to the
 * previous procedure.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace alteNor.Helpers
{
    internal static class WindowMinSize
    {
        private const int WM_GETMINMAXINFO = 0x0024;
        private const int GWLP_WNDPROC = -4;

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        private delegate IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Held in a static field so the delegate stays alive while native code holds its function
        /// pointer; there is only one slot, so a second `Apply` call overwrites it.
        /// </summary>
        private static WndProc? _newWndProc;
        private static IntPtr _oldWndProc = IntPtr.Zero;

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr newLong);

        [DllImport("user32.dll", EntryPoint = "CallWindowProcW")]
        private static extern IntPtr CallWindowProc(IntPtr lpPrevWndFunc, IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public static void Apply(Window window, int minWidthPx, int minHeightPx)
        {
            var hwnd = WindowNative.GetWindowHandle(window);

            _newWndProc = (hWnd, msg, wParam, lParam) =>
            {
                if (msg == WM_GETMINMAXINFO)
                {
                    // `lParam` points to a system-filled `MINMAXINFO`; the struct is copied out,
                    // its minimum tracking size is set in pixels, and it is written back in place.
                    var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
                    mmi.ptMinTrackSize.X = minWidthPx;
                    mmi.ptMinTrackSize.Y = minHeightPx;
                    Marshal.StructureToPtr(mmi, lParam, true);
                }

                // Every message, including the edited one, continues to the earlier procedure, so
                // default handling is kept.
                return CallWindowProc(_oldWndProc, hWnd, msg, wParam, lParam);
            };

            // `SetWindowLongPtrW` returns the previous procedure's address, which is stored for
            // chaining.
            _oldWndProc = SetWindowLongPtr(hwnd, GWLP_WNDPROC, _newWndProc);
        }

        private static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, WndProc newProc)
        {
            // Converts the delegate to a native callable pointer, which is only valid while the
            // delegate is alive.
            var procPtr = Marshal.GetFunctionPointerForDelegate(newProc);
            return SetWindowLongPtr(hWnd, nIndex, procPtr);
        }
    }
}
