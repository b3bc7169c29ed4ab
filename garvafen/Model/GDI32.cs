/*
 * GDI calls used to copy a window's pixels into a bitmap for a thumbnail.
 */
using System;
using System.Runtime.InteropServices;

namespace garvafen.Model
{
    public static class GDI32
    {
        /// <summary>
        /// Raster operation for BitBlt's dwRop: copies the source pixels onto the destination
        /// unchanged.
        /// </summary>
        public const int SRCCOPY = 0x00CC0020;

        [DllImport("gdi32.dll")]
        public static extern bool BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight,
            IntPtr hdcSrc, int nXSrc, int nYSrc, int dwRop);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int nWidth, int nHeight);

        /// <summary>
        /// A new memory DC holds only a 1x1 monochrome bitmap, so a bitmap from
        /// CreateCompatibleBitmap must be selected into it before BitBlt can draw there.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Returns the object it replaces, which is selected back before DeleteDC.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hObject);
    }
}
