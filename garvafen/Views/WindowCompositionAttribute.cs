/*
 * Interop shapes for a window-composition attribute call. An AccentPolicy is copied to unmanaged
 * memory, Data points to it, SizeOfData gives its byte size, and Attribute selects the accent
 * policy. Sequential layout keeps field order as declared for native marshalling.
 */
using garvafen.Model;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;


namespace garvafen.Views
{
    internal enum WindowCompositionAttribute
    {
        WCA_ACCENT_POLICY = 19
    }
    internal enum AccentState
    {
        ACCENT_DISABLED = 0,
        ACCENT_ENABLE_GRADIENT = 1,
        ACCENT_ENABLE_TRANSPARENTGRADIENT = 2,
        ACCENT_ENABLE_BLURBEHIND = 3,
        ACCENT_ENABLE_ACRYLICBLURBEHIND = 4,
        ACCENT_INVALID_STATE = 5
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct AccentPolicy
    {
        public AccentState AccentState;
        public int AccentFlags;
        public int GradientColor;
        public int AnimationId;
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct WindowCompositionAttributeData
    {
        public WindowCompositionAttribute Attribute;
        /// <summary>
        /// Pointer to the unmanaged AccentPolicy copy; whoever allocates it must free it.
        /// </summary>
        public IntPtr Data;
        public int SizeOfData;
    }
}
