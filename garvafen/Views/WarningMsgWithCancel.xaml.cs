/*
 * Shows a modal confirmation box with OK and Cancel buttons and reports the choice as a
 * DialogResult of true or false. Construction sets the message text, both localized button labels
 * and an image chosen by the message type. The OK type hides the text in a compact window 122
 * high. Later growth of the text canvas steps the window height and moves the image and canvas,
 * while the button margins are left alone. The Loaded handler centres the dialog on its owner, and
 * Closing detaches both handlers.
 */
using System;
using System.Windows;
using Messenger = GalaSoft.MvvmLight.Messaging.Messenger;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using garvafen.Model;

namespace garvafen.Views
{
  /// <summary>
  /// Interaction logic for WarningMsgWithCancel.xaml
  /// </summary>
  public partial class WarningMsgWithCancel
  {
    public string ImagePath { get; set; }

    /// <summary>
    /// owner must not be null, because the Loaded handler centres against it.
    /// </summary>
    public WarningMsgWithCancel(WarningMsgWinType type, string strErr, Window owner)
    {
      Owner = owner;
      Loaded += WarningMsgDialog_Loaded;
      Closing += WarningMsgDialog_Closing;
      InitializeComponent();

      Size szMsg = MeasureString(strErr);

      // set the dialog message
      MsgContent.Text = strErr;

      //set the resorce strings
      btnDialogOk.Content = TryParseResource("OK", "WarningMsgWithCancel");
      // Both labels come from application resources. A missing key leaves that button blank and
      // writes an error to the client log.
      btnDialogCancel.Content = TryParseResource("CANCEL", "WarningMsgWithCancel");

      // In the compact OK layout only the window height and the image margin change.
      if (type == WarningMsgWinType.OK)
      {
        ImagePath = "/BELVEFEN App;component/Resources/msg_dlg_ok.png";
        MsgContent.Visibility = Visibility.Hidden;
        Height = 122;
        MsgTypeImg.Margin = new Thickness { Left = 123, Top = 23, Right = 122, Bottom = 76 };
      } else if (type == WarningMsgWinType.Error)
      {
        ImagePath = "/BELVEFEN App;component/Resources/msg_dlg_err.png";
      } else {
        ImagePath = "/BELVEFEN App;component/Resources/msg_dlg_warn.png";
      }
      var imageUri = new Uri(ImagePath, UriKind.Relative);
      MsgTypeImg.Source = new BitmapImage(imageUri);
    }
    #region ACTION

    private void WarningMsgDialog_Loaded(object sender, RoutedEventArgs e)
    {
      // Centres on the owner. For example, an owner at Top 50 and Height 600 with a dialog 190
      // high gives 50 + 410 / 2 = 255.
      Left = Owner.Left + (Owner.Width - ActualWidth) / 2;
      Top = Owner.Top + (Owner.Height - ActualHeight) / 2;
    }

    private void WarningMsgDialog_Closing(object sender, CancelEventArgs e)
    {
      // Undoes the subscriptions made in the constructor.
      Loaded -= WarningMsgDialog_Loaded;
      Closing -= WarningMsgDialog_Closing;
    }

    private void btnDialogOk_Click(object sender, RoutedEventArgs e)
    {
      // Closes the modal window, and ShowDialog returns true.
      DialogResult = true;
    }

    private void btnDialogCancel_Click(object sender, RoutedEventArgs e)
    {
      // Closes the modal window, and ShowDialog returns false.
      DialogResult = false;
    }

    #endregion

    private Size MeasureString(string candidate)
    {
      var formattedText = new FormattedText(
          candidate,
          System.Globalization.CultureInfo.CurrentCulture,
          MsgContent.FlowDirection,
          new Typeface(MsgContent.FontFamily, MsgContent.FontStyle, MsgContent.FontWeight, MsgContent.FontStretch),
          MsgContent.FontSize,
          Brushes.White,
          new NumberSubstitution(),
          TextFormattingMode.Display);

      return new Size(formattedText.Width, formattedText.Height);
    }

    private void Canvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      try
      {
        //ignore new windows
        if (e.PreviousSize == Size.Parse("0,0"))
          return;
        if (e.PreviousSize == e.NewSize)
          return;

        // The same 16-step buckets set the window to 205, 189 or 173, and a height of 16 or less
        // leaves the window unchanged. For example, a canvas height of 20 picks 173 with an image
        // bottom margin of 127.
        if (e.HeightChanged)
        {
          if(e.NewSize.Height > 48.0)
          {
            Height = 205;
              MsgTypeImg.Margin = new Thickness { Left = 123, Top = 23, Right = 122, Bottom = 159 };
              Canvas.Margin = new Thickness { Left = 32, Top = 57, Right = 32, Bottom = 72 };
          }
          else if (e.NewSize.Height > 32.0)
          { 
            Height = 189;
            MsgTypeImg.Margin = new Thickness { Left = 123, Top = 23, Right = 122, Bottom = 143 };
            Canvas.Margin = new Thickness { Left = 32, Top = 57, Right = 32, Bottom = 72 };
          }
          else if (e.NewSize.Height > 16.0)
          {
            Height = 173;
            MsgTypeImg.Margin = new Thickness { Left = 123, Top = 23, Right = 122, Bottom = 127 };
            Canvas.Margin = new Thickness { Left = 32, Top = 57, Right = 32, Bottom = 72 };
          }
        }
      }
      finally
      {
        // Marks the event handled even when an early return was taken.
        e.Handled = true;
      }
    }

    //try and find a resource, if not found log the
    //error and return an empty string
    string TryParseResource(string resourceName, string sClass)
    {
      string result = string.Empty;
      try
      {
        // A key that exists but does not hold a string also throws here and is logged the same
        // way.
        result = (string)System.Windows.Application.Current.FindResource(resourceName);
      }
      catch (Exception e)
      {
        MyBeamOpClient client = MyBeamOpClient.Instance;
        client.ManagedLog(BeamOpNetManaged.BeamLogLevel.BeamError, "[" + sClass + "][TryParseResource]" + e.Message + "\r\n" + e.StackTrace);
      }
      return result;
    }
  }
}
