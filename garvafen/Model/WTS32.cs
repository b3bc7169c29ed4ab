/*
 * Terminal Services calls used to read the user name of the active console session.
 */
using System;
using System.Runtime.InteropServices;

namespace garvafen.Model
{
    public static class WTS32
    {
        /*
         * Mirrors the Windows Terminal Services WTS_INFO_CLASS values used to ask for one piece of session
         * information per query. Each member's number must match the native enumeration exactly, so
         * members cannot be reordered or inserted.
         */
        /// <summary>
        /// Int-backed so a value can be passed straight to native session-query calls.
        /// </summary>
        public enum WTS_INFO_CLASS : int
        {
            /*  0 */        WTSInitialProgram,
            /*  1 */        WTSApplicationName,
            /*  2 */        WTSWorkingDirectory,
            /*  3 */        WTSOEMId,
            /*  4 */        WTSSessionId,
            /*  5 */        WTSUserName,
            /*  6 */        WTSWinStationName,
            /*  7 */        WTSDomainName,
            /*  8 */        WTSConnectState,
            /*  9 */        WTSClientBuildNumber,
            /* 10 */        WTSClientName,
            /* 11 */        WTSClientDirectory,
            /* 12 */        WTSClientProductId,
            /* 13 */        WTSClientHardwareId,
            /* 14 */        WTSClientAddress,
            /* 15 */        WTSClientDisplay,
            /* 16 */        WTSClientProtocolType,
            /* 17 */        WTSIdleTime,
            /* 18 */        WTSLogonTime,
            /* 19 */        WTSIncomingBytes,
            /* 20 */        WTSOutgoingBytes,
            /* 21 */        WTSIncomingFrames,
            /* 22 */        WTSOutgoingFrames,
            /* 23 */        WTSClientInfo,
            /* 24 */        WTSSessionInfo,
            /* 25 */        WTSSessionInfoEx,
            /* 26 */        WTSConfigInfo,
            /* 27 */        WTSValidationInfo,
            /* 28 */        WTSSessionAddressV4,
            /* 29 */        WTSIsRemoteSession
        }

        [DllImport("kernel32.dll")]
        public static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool WTSQuerySessionInformationW(IntPtr hServer, uint sessionId, WTS_INFO_CLASS wtsInfoClass,
            out IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("wtsapi32.dll")]
        public static extern void WTSFreeMemory(IntPtr pMemory);
    }
}
