/*
 * Kernel32 calls and message values used to pass text between two running copies of the app
 * (WM_COPYDATA) and to learn when the display turns on or off (WM_POWERBROADCAST).
 */
using System;
using System.Runtime.InteropServices;

namespace garvafen.Model
{
    public static class Kernel32
    {
        public const int WM_COPYDATA = 0x004A;
        public const int WM_POWERBROADCAST = 0x0218;
        public const int PBT_POWERSETTINGCHANGE = 0x8013;

        // Not readonly: RegisterPowerSettingNotification takes it by ref.
        public static Guid GUID_CONSOLE_DISPLAY_STATE = new Guid("6FE69556-704A-47A0-8F24-C28D936FDA47");

        /// <summary>
        /// COPYDATASTRUCT. The sender fills lpData with LocalAlloc; Dispose gives it back with
        /// LocalFree.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CopyDataStruct : IDisposable
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;

            public void Dispose()
            {
                if (lpData != IntPtr.Zero)
                {
                    LocalFree(lpData);
                    lpData = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// POWERBROADCAST_SETTING. For GUID_CONSOLE_DISPLAY_STATE, Data is 0 when the display is
        /// off, 1 when it is on and 2 when it is dimmed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public uint DataLength;
            public byte Data;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LocalAlloc(int uFlags, int uBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr hMem);
    }
}
