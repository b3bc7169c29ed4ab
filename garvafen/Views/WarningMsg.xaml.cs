/*
 * Shows a modal message box with a single OK button and places it over its owner. The constructor
 * fills in the message text and the localized button label, and picks an ok, error or warning
 * image from the message type. For the OK type it hides the text and shrinks the window to a fixed
 * compact layout. After the first layout, any growth of the text canvas raises Canvas_SizeChanged,
 * which steps the window height and moves the image, canvas and button. The Loaded handler centres
 * the dialog once its real size is known, and Closing detaches both handlers.
 */
using System;
using System.Windows;
using Messenger = GalaSoft.MvvmLight.Messaging.Messenger;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using garvafen.Model;

namespace garvafen.Views
{
  /// <summary>
  /// Interaction logic for WarningMsg.xaml
  /// </summary>
  public partial class WarningMsg
  {
    public string ImagePath { get; set; }

    /// <summary>
    /// owner must not be null, because the Loaded handler reads its position and size.
    /// </summary>
    public WarningMsg(WarningMsgWinType type, string strErr, Window owner)
    {
      // Owner is assigned before the window is shown so that the Loaded handler can centre against
      // it.
      Owner = owner;
      Loaded += WarningMsgDialog_Loaded;
      Closing += WarningMsgDialog_Closing;
      InitializeComponent();

      Size szMsg = MeasureString(strErr);

      // set the dialog message
      MsgContent.Text = strErr;

      //set the resorce strings
      btn_OK.Content = TryParseResource("OK", "WarningMsgWithCancel");

      // An OK box carries no text, so its layout is fixed: 122 high, with the image and the button
      // raised to sit close together.
      if (type == WarningMsgWinType.OK)
      {
        ImagePath = "/BELVEFEN App;component/Resources/msg_dlg_ok.png";
        MsgContent.Visibility = Visibility.Hidden;
        Height = 122;
        MsgTypeImg.Margin = new Thickness { Left = 123, Top = 23, Right = 122, Bottom = 76 };
        btn_OK.Margin = new Thickness { Left = 106, Top = 74, Right = 106, Bottom = 22 };
      }
      else if (type == WarningMsgWinType.Error)
      {
        ImagePath = "/BELVEFEN App;component/Resources/msg_dlg_err.png";
      }
      else
      {
        ImagePath = "/BELVEFEN App;component/Resources/msg_dlg_warn.png";
      }
      // The relative pack path refers to a resource compiled into the named assembly.
      var imageUri = new Uri(ImagePath, UriKind.Relative);
      MsgTypeImg.Source = new BitmapImage(imageUri);
    }
    #region ACTION

    private void WarningMsgDialog_Loaded(object sender, RoutedEventArgs e)
    {
      // Centres on the owner using the dialog's actual size. For example, an owner at Left 100 and
      // Width 800 with a dialog 300 wide gives 100 + (800 - 300) / 2 = 350.
      Left = Owner.Left + (Owner.Width - ActualWidth) / 2;
      Top = Owner.Top + (Owner.Height - ActualHeight) / 2;
    }

    private void WarningMsgDialog_Closing(object sender, CancelEventArgs e)
    {
      // Removes the two subscriptions made in the constructor.
      Loaded -= WarningMsgDialog_Loaded;
      Closing -= WarningMsgDialog_Closing;
    }

    private void btnDialogOk_Click(object sender, RoutedEventArgs e)
    {
      // Setting DialogResult closes a window opened with ShowDialog and makes that call return
      // true.
      DialogResult = true;
    }
    #endregion

    private Size MeasureString(string candidate)
    {
      // Measures the text with the message block's own font, flow direction and size, using the
      // current culture and display formatting mode.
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

        // Canvas heights are bucketed in steps of 16. Above 48 gives 205, above 32 gives 189,
        // above 16 gives 173, and 16 or less leaves the window as it is. For example, a new canvas
        // height of 40 takes the middle branch: the window becomes 189 high and the button's top
        // margin 141.
        if (e.HeightChanged)
        {
          if (e.NewSize.Height > 48.0)
          {
            Height = 205;
            MsgTypeImg.Margin = new Thickness { Left = 123, Top = 23, Right = 122, Bottom = 159 };
            Canvas.Margin = new Thickness { Left = 32, Top = 57, Right = 32, Bottom = 72 };
            btn_OK.Margin = new Thickness { Left = 106, Top = 157, Right = 106, Bottom = 23 };
          }
          else if (e.NewSize.Height > 32.0)
          {
            Height = 189;
            MsgTypeImg.Margin = new Thickness { Left = 123, Top = 23, Right = 122, Bottom = 143 };
            Canvas.Margin = new Thickness { Left = 32, Top = 57, Right = 32, Bottom = 72 };
            btn_OK.Margin = new Thickness { Left = 106, Top = 141, Right = 106, Bottom = 23 };
          }
          else if (e.NewSize.Height > 16.0)
          {
            Height = 173;
            MsgTypeImg.Margin = new Thickness { Left = 123, Top = 23, Right = 122, Bottom = 127 };
            Canvas.Margin = new Thickness { Left = 32, Top = 57, Right = 32, Bottom = 72 };
            btn_OK.Margin = new Thickness { Left = 106, Top = 125, Right = 106, Bottom = 23 };
          }
        }
      }
      finally
      {
        // Runs on every path, including the early returns, so the event is always marked handled.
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
        // The cast also throws if the key exists but does not hold a string. Both cases end in the
        // catch, which leaves the button label empty.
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
