/*
 * Holds the colors and visibility settings for a title bar, each with a default: white text on a
 * transparent background, grey text when inactive, and buttons that stay visible while the title
 * icon is hidden.
 */
using System.Windows.Media;

namespace garvafen
{
	public class UniversalTitleBarFull
	{
		public Color ForegroundColor { get; set; } = Colors.White;
		public Color BackgroundColor { get; set; } = Colors.Transparent;
		public Color InactiveForegroundColor { get; set; } = System.Windows.Media.Color.FromRgb(123, 122, 122);
		public Color ButtonHoverForeground { get; set; } = Colors.White;
		public Color ButtonHoverBackground { get; set; } = Colors.Transparent;
		public Color ButtonPressedForeground { get; set; } = System.Windows.Media.Color.FromRgb(185, 184, 184);
		public Color ButtonPressedBackground { get; set; } = Colors.Transparent;
		public System.Windows.Visibility ButtonVisibility { get; set; } = System.Windows.Visibility.Visible;
		public System.Windows.Visibility TitleIconVisibility { get; set; } = System.Windows.Visibility.Hidden;
	}
}
