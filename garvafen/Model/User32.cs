/*
 * User32 calls on windows (find, show, move, capture, read title and icon, power notifications)
 * and a few helpers built on them that the view models use to follow a shared window.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace garvafen.Model
{
    public enum ShowWindowCmd : int
    {
        SW_RESTORE = 9
    }

    public static class User32
    {
        public const int SW_RESTORE = 9;

        private const int DWMWA_CLOAKED = 14;

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr GetWindowDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, ref RECT lpRect);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        public static extern bool IsHungAppWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr lpIconName);

        [DllImport("user32.dll")]
        public static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        [DllImport("user32.dll")]
        public static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, int Flags);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, ref Kernel32.CopyDataStruct lParam);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(HandleRef hWnd, int nCmdShow);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterPowerSettingNotification(IntPtr Handle);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetClassLong")]
        private static extern int GetClassLong32(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "GetClassLongPtr")]
        private static extern IntPtr GetClassLongPtr64(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern IntPtr GetShellWindow();

        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);

        /// <summary>
        /// 64-bit user32 exports GetClassLongPtr; 32-bit user32 has only GetClassLong.
        /// </summary>
        public static IntPtr GetClassLongPtr(IntPtr hWnd, int nIndex)
        {
            return IntPtr.Size > 4 ? GetClassLongPtr64(hWnd, nIndex) : new IntPtr(GetClassLong32(hWnd, nIndex));
        }

        /// <summary>
        /// All windows below parent, at every depth. With IntPtr.Zero, all top-level windows,
        /// hidden ones included.
        /// </summary>
        public static List<IntPtr> GetChildWindows(IntPtr parent)
        {
            List<IntPtr> result = new List<IntPtr>();
            EnumChildWindows(parent, (hWnd, lParam) => { result.Add(hWnd); return true; }, IntPtr.Zero);
            return result;
        }

        /// <summary>
        /// The DPI of the monitor the window is on (96 at 100%), or the system DPI before the
        /// window is shown.
        /// </summary>
        public static int GetCurrentDpi(Window window)
        {
            return (int)VisualTreeHelper.GetDpi(window).PixelsPerInchX;
        }

        /// <summary>
        /// True when the foreground window, other than the desktop, covers its whole monitor.
        /// </summary>
        public static bool IsForegroundFullScreen()
        {
            IntPtr hWnd = GetForegroundWindow();
            if (hWnd == IntPtr.Zero || hWnd == GetDesktopWindow() || hWnd == GetShellWindow())
            {
                return false;
            }
            RECT rect = new RECT();
            GetWindowRect(hWnd, ref rect);
            System.Drawing.Rectangle bounds = System.Windows.Forms.Screen.FromHandle(hWnd).Bounds;
            return rect.left <= bounds.Left && rect.top <= bounds.Top && rect.right >= bounds.Right && rect.bottom >= bounds.Bottom;
        }

        /// <summary>
        /// Gives the foreground window and true when it is another window of the process that owns
        /// hWnd, as when an app switches to exclusive full screen in a window of its own.
        /// </summary>
        public static bool GetFullScreenHandle(IntPtr hWnd, out IntPtr fullScreenHwnd)
        {
            fullScreenHwnd = GetForegroundWindow();
            GetWindowThreadProcessId(hWnd, out uint processId);
            GetWindowThreadProcessId(fullScreenHwnd, out uint fullScreenProcessId);
            return fullScreenHwnd != hWnd && processId == fullScreenProcessId;
        }

        /// <summary>
        /// Suspended Windows 10 store apps keep a visible top-level window that DWM cloaks.
        /// </summary>
        public static bool IsInvisibleWin10BackgroundAppWindow(IntPtr hWnd)
        {
            return DwmGetWindowAttribute(hWnd, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0;
        }
    }
}
