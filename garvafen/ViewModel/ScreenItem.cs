/*
 * Holds a screen's thumbnail, name and handle; it raises no change notification, so values are set
 * before binding.
 */
using System;
using System.Windows.Media;

namespace garvafen.ViewModel
{
    public class ScreenItem
    {
        public ImageSource ScreenThumb { get; set; }
        public string ScreenName { get; set; }
        public IntPtr ScreenHWND { get; set; } //Screen HWND
    }
}
