/*
 * Pairs a window's thumbnail and name with its capture properties; it raises no change
 * notification.
 */
using System.Windows.Media;
using garvafen.Model;

namespace garvafen.ViewModel
{
    public class WindowItem
    {
        public ImageSource WindowThumb { get; set; }
        public string WindowName { get; set; }
        public WindowCaptureProperty WindowProp { get; set; }
    }
}
