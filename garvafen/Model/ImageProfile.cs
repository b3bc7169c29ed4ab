/*
 * Packs an image profile for native exchange. A one-byte codec and a one-byte secure flag come
 * first, then 16-bit width and height. The float frame rate sits at offset 6, so it is not 4-byte
 * aligned.
 */
using System;
using System.Runtime.InteropServices;

namespace garvafen.Model
{
    [StructLayout(LayoutKind.Explicit)]
    [Serializable]
    public struct ImageProfile
    {
        [FieldOffset(0), MarshalAs(UnmanagedType.U1)]
        public ImageCodec format;

        /// <summary>
        /// Marshalled as a single byte rather than a four-byte Win32 BOOL.
        /// </summary>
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
