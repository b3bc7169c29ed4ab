/*
 * Holds colors and button layout for a title bar. It uses the same color defaults as the full
 * variant, plus a button font size of 16 and a negative left margin of -44 on the close button.
 */
using System.Windows;
using System.Windows.Media;

namespace garvafen
{
	public class UniversalTitleBarNomin
	{
		public Color ForegroundColor { get; set; } = Colors.White;
		public Color BackgroundColor { get; set; } = Colors.Transparent;
		public Color InactiveForegroundColor { get; set; } = System.Windows.Media.Color.FromRgb(123, 122, 122);
		public Color ButtonHoverForeground { get; set; } = Colors.White;
		public Color ButtonHoverBackground { get; set; } = Colors.Transparent;
		public Color ButtonPressedForeground { get; set; } = System.Windows.Media.Color.FromRgb(185, 184, 184);
		public Color ButtonPressedBackground { get; set; } = Colors.Transparent;
		public int ButtonFontSize { get; set; } = 16;
		public Thickness ButtonCloseMargin { get; set; } = new Thickness()
		{
			Left = -44,
			Top = 4,
			Right = 0,
			Bottom = 0
		};
	}
}
