/*
 * Shows a confirmation dialog with an error message and two buttons whose captions come from
 * application resources, setting DialogResult to true for quit and false for cancel. On load it
 * centers itself over its owner, and as the message canvas grows it steps the window height up in
 * 16-unit bands. Its load and closing handlers detach themselves when it closes.
 */
using garvafen.Model;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

#pragma warning disable IDE1006

namespace garvafen.Views
{
    /// <summary>
    /// WarningExitWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class WarningExitWindow : Window
    {
        public WarningExitWindow(string strErr, Window owner)
        {
            Owner = owner;
            Loaded += WarningExitWindow_Loaded;
            Closing += WarningExitWindow_Closing;
            InitializeComponent();
            Size size = MeasureString(strErr);
            MsgContent.Text = strErr;
            btnDialogOk.Content = TryParseResource("TRAY_MENU_QUITAPP", "WarningExitWindow");
            btnDialogCancel.Content = TryParseResource("CANCEL", "WarningExitWindow");
        }

        private void WarningExitWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs after layout so ActualWidth and ActualHeight are known; the -15 places the
            // dialog slightly above true center.
            Left = Owner.Left + (Owner.Width - ActualWidth) / 2;
            Top = Owner.Top + (Owner.Height - ActualHeight) / 2 - 15;
        }

        private void WarningExitWindow_Closing(object sender, CancelEventArgs e)
        {
            Loaded -= WarningExitWindow_Loaded;
            Closing -= WarningExitWindow_Closing;
        }

        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void btnDialogCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private Size MeasureString(string candidate)
        {
            var formattedText = new FormattedText(
                candidate,
                CultureInfo.CurrentCulture,
                MsgContent.FlowDirection,
                new Typeface(MsgContent.FontFamily, MsgContent.FontStyle, MsgContent.FontWeight, MsgContent.FontStretch),
                MsgContent.FontSize,
                Brushes.White, new NumberSubstitution(),
                TextFormattingMode.Display);

            return new Size(formattedText.Width, formattedText.Height);
        }

        private void Canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                // A zero previous size marks the first layout pass, which is skipped so the XAML
                // height stays.
                if (e.PreviousSize == Size.Parse("0,0")) return;
                if (e.PreviousSize == e.NewSize) return;
                if (e.HeightChanged)
                {
                    // A canvas 40 high fails 48 but passes 32, giving Height 206 and bottom margin
                    // 119; each band adds 16 to both. Heights of 16 or less change nothing.
                    if (e.NewSize.Height > 48)
                    {
                        Height = 222;
                        Canvas.Margin = new Thickness { Left = 16, Top = 47, Right = 16, Bottom = 135 };
                    }
                    else if (e.NewSize.Height > 32)
                    {
                        Height = 206;
                        Canvas.Margin = new Thickness { Left = 16, Top = 47, Right = 16, Bottom = 119 };
                    }
                    else if (e.NewSize.Height > 16)
                    {
                        Height = 190;
                        Canvas.Margin = new Thickness { Left = 16, Top = 47, Right = 16, Bottom = 103 };
                    }
                }
            }
            finally
            {
                // Marks the event handled even if no band applied or an exception escaped.
                e.Handled = true;
            }
        }

        private string TryParseResource(string resourceName, string sClass)
        {
            string result = string.Empty;

            try
            {
                // FindResource throws on a missing key, and the cast throws on a non-string
                // resource; either is logged with the caller's class name, leaving an empty
                // caption.
                result = (string)Application.Current.FindResource(resourceName);
            }
            catch (Exception ex)
            {
                MyBeamOpClient client = MyBeamOpClient.Instance;
                client.ManagedLog(LogMsgHandler.Error, string.Format("[{0}][TryParseResource]{1}\r\n{2}", sClass, ex.Message, ex.StackTrace));
            }
            return result;
        }
    }
}
