/*
 * Packs an audio profile for native exchange. The codec byte and one-byte secure flag come first,
 * then 16-bit channel count and sample size, then two 32-bit counts.
 */
using System;
using System.Runtime.InteropServices;

namespace garvafen.Model
{
    [StructLayout(LayoutKind.Explicit)]
    [Serializable]
    public struct AudioProfile
    {
        [FieldOffset(0), MarshalAs(UnmanagedType.U1)]
        public AudioCodec format;

        [FieldOffset(1), MarshalAs(UnmanagedType.I1)]
        public bool isSecure;

        [FieldOffset(2), MarshalAs(UnmanagedType.U2)]
        public UInt16 channels;

        [FieldOffset(4), MarshalAs(UnmanagedType.U2)]
        public UInt16 bitsPerSample;

        /// <summary>
        /// Starts at offset 6, so both 32-bit fields are unaligned; framesPerChunk covers bytes 10
        /// to 13.
        /// </summary>
        [FieldOffset(6), MarshalAs(UnmanagedType.U4)]
        public UInt32 samplePerSeconds;

        [FieldOffset(10), MarshalAs(UnmanagedType.U4)]
        public UInt32 framesPerChunk;
    }
}
