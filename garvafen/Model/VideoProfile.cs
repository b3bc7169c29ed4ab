/*
 * Same 1+1+2+2+4 byte layout as ImageProfile, but with a VideoCodec in the first byte. The float
 * fps at offset 6 is not 4-byte aligned.
 */
using System;
using System.Runtime.InteropServices;

namespace garvafen.Model
{
    [StructLayout(LayoutKind.Explicit)]
    [Serializable]
    public struct VideoProfile
    {
        [FieldOffset(0), MarshalAs(UnmanagedType.U1)]
        public VideoCodec format;

        [FieldOffset(1), MarshalAs(UnmanagedType.I1)]
        public bool isSecure;

        [FieldOffset(2), MarshalAs(UnmanagedType.U2)]
        public UInt16 width;

        [FieldOffset(4), MarshalAs(UnmanagedType.U2)]
        public UInt16 height;

        [FieldOffset(6), MarshalAs(UnmanagedType.R4)]
        public Single fps;
    }
}
