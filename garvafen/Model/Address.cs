/*
 * Native address layout: ip is a fixed 46-character inline string, and port follows at offset 46.
 */
using System;
using System.Runtime.InteropServices;

namespace garvafen.Model
{
    [StructLayout(LayoutKind.Explicit)]
    [Serializable]
    public struct Address
    {
        [FieldOffset(0), MarshalAs(UnmanagedType.ByValTStr, SizeConst = 46)]
        public string ip;
        
        /// <summary>
        /// Offset 46 sits right after the ip buffer under the default ANSI character set.
        /// </summary>
        [FieldOffset(46), MarshalAs(UnmanagedType.U2)]
        public ushort port;
    }
}
