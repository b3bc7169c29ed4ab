/*
 * Turns a ConnectTabColor into the colour of that tab: a boxed System.Windows.Media.Color, grey
 * for a control without a tab.
 */
using System.Windows.Media;
using garvafen.Model;

namespace garvafen.ViewModel
{
    public static class TabColorConverter
    {
        public static object Convert(object value)
        {
            switch ((ConnectTabColor)value)
            {
                case ConnectTabColor.Tab1:
                    return Color.FromRgb(0x1E, 0x88, 0xE5);
                case ConnectTabColor.Tab2:
                    return Color.FromRgb(0x43, 0xA0, 0x47);
                case ConnectTabColor.Tab3:
                    return Color.FromRgb(0xFB, 0x8C, 0x00);
                case ConnectTabColor.Tab4:
                    return Color.FromRgb(0x8E, 0x24, 0xAA);
                default:
                    return Colors.Gray;
            }
        }
    }
}
