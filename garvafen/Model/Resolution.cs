/*
 * Two unsigned 16-bit values back to back: width at offset 0 and height at offset 2.
 */
using System;
using System.Runtime.InteropServices;

namespace garvafen.Model
{
    [StructLayout(LayoutKind.Explicit)]
    [Serializable]
    public struct Resolution
    {
        [FieldOffset(0), MarshalAs(UnmanagedType.U2)]
        public ushort width;

        [FieldOffset(2), MarshalAs(UnmanagedType.U2)]
        public ushort height;
    }
}
