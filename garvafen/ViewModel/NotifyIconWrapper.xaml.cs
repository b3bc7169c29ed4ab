/*
 * Shows an icon in the notification area and rebuilds its context menu from the devices in
 * MyBeamOpClient.Connected each time the menu opens. Each device gets a submenu whose items carry
 * a Tuple tag: a number, an icon URI that doubles as the action code, and the device IP. Click
 * handlers read that tag, look the device up again by IP and send a named NotificationMessage with
 * the device UID through the MvvmLight default Messenger. Incoming messages switch the icon's
 * visibility, gate the mute item and record strict moderation per key, which disables the device
 * controls. The Open and Quit entries raise the routed events OpenSelected and ExitSelected, and
 * the Text and NotifyRequest dependency properties push tooltip text and balloon tips to the icon.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Forms= System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using Messenger = GalaSoft.MvvmLight.Messaging.Messenger;
using garvafen.Model;
using System.Drawing.Text;
using System.Windows.Forms;
using System.ComponentModel;
using BeamOp;

namespace garvafen.ViewModel
{
  /// <summary>
  /// Derives from FrameworkElement so it can be declared in XAML, take bindings on its dependency
  /// properties and raise routed events; Dispose releases the wrapped WinForms icon.
  /// </summary>
  public class NotifyIconWrapper : FrameworkElement, IDisposable
  {
    #region Members
    /// <summary>
    /// Stays null when the constructor returns early in design mode, which is why the property
    /// callbacks and Dispose check it for null.
    /// </summary>
    private Forms.NotifyIcon _notifyIcon;

    /// <summary>
    /// Snapshot of the connection list. It is refreshed from MyBeamOpClient.Connected every time
    /// the menu opens and on every click, so handlers never act on the list captured at
    /// construction.
    /// </summary>
    private Connected _connected = MyBeamOpClient.Connected;

    /// <summary>
    /// Pack URIs for the small images shown on the device submenu entries. The click handlers
    /// compare a tag's Item2 against the play, pause, stop, mute and unmute URIs to decide which
    /// command to send.
    /// </summary>
    private readonly string expandIconSource = "pack://application:,,,/BELVEFEN App;component/Resources/tray_menu_expand.png";
    private readonly string warningIconSource = "pack://application:,,,/BELVEFEN App;component/Resources/tray_menu_warning.png";
    private readonly string unmuteIconSource = "pack://application:,,,/BELVEFEN App;component/Resources/tray_menu_unmute.png";
    private readonly string stopIconSource = "pack://application:,,,/BELVEFEN App;component/Resources/tray_menu_stop.png";
    private readonly string quitIconSource = "pack://application:,,,/BELVEFEN App;component/Resources/tray_menu_quit.png";
    private readonly string playIconSource = "pack://application:,,,/BELVEFEN App;component/Resources/tray_menu_play.png";
    private readonly string pauseIconSource = "pack://application:,,,/BELVEFEN App;component/Resources/tray_menu_pause.png";
    private readonly string muteIconSource = "pack://application:,,,/BELVEFEN App;component/Resources/tray_menu_mute.png";
    private readonly string moderIconSource = "pack://application:,,,/BELVEFEN App;component/Resources/tray_menu_moder.png";
    private readonly string fscreenIconSource = "pack://application:,,,/BELVEFEN App;component/Resources/tray_menu_fscreen.png";
    private readonly string ufscreenIconSource = "pack://application:,,,/BELVEFEN App;component/Resources/tray_menu_ufscreen.png";

    /// <summary>
    /// Icon file loaded once in the constructor as the notification icon itself.
    /// </summary>
    private readonly string trayIconSource = "pack://application:,,,/BELVEFEN App;component/Resources/trayicon.ico";

    /// <summary>
    /// The six tray_* images form the parent entry image for a device, chosen by GetIconImageSource
    /// from the device state and its muted flag.
    /// </summary>
    private readonly string trayplaywithunmuteIconSource = "pack://application:,,,/BELVEFEN App;component/Resources/tray_play_with_unmute.png";
    private readonly string trayplaywithmuteIconSource = "pack://application:,,,/BELVEFEN App;component/Resources/tray_play_with_mute.png";
    private readonly string traypausewithunmuteIconSource = "pack://application:,,,/BELVEFEN App;component/Resources/tray_pause_with_unmute.png";
    private readonly string traypausewithmuteIconSource = "pack://application:,,,/BELVEFEN App;component/Resources/tray_pause_with_mute.png";
    private readonly string traystopwithunmuteIconSource = "pack://application:,,,/BELVEFEN App;component/Resources/tray_stop_with_unmute.png";
    private readonly string traystopwithmuteIconSource = "pack://application:,,,/BELVEFEN App;component/Resources/tray_stop_with_mute.png";

    /// <summary>
    /// Not read anywhere in this class; the menu fonts are built from the installed "Noto Sans"
    /// family instead.
    /// </summary>
    private readonly string fontUri = "pack://application:,,,/BELVEFEN App;component/Fonts/#Noto Sans";

    /// <summary>
    /// Updated by "HasAudio" messages and read only while the menu is rebuilt, so a change takes
    /// effect the next time the menu opens.
    /// </summary>
    private bool _hasAudio = true;

    /// <summary>
    /// Maps a key to true while strict moderation is on. During a rebuild, a device whose IP is a
    /// key with value true gets its play/pause, stop, mute and screen items disabled. Entries are
    /// added or updated but never removed here.
    /// </summary>
    public Dictionary<string, bool> StrictModeDic = new Dictionary<string, bool>();

    #endregion
    #region Constructor
    /// <summary>
    /// Creates the icon with a placeholder menu holding one Quit item. The Opening handler replaces
    /// that menu's contents before it is first shown, so the placeholder is never what the user
    /// sees.
    /// </summary>
    public NotifyIconWrapper()
    {
      // In the XAML designer, nothing is registered and no icon is created.
      if (DesignerProperties.GetIsInDesignMode(this))
      {
        return;
      }

      // HandleMessage also receives the Tray* messages this class sends itself, because they use
      // the same message type; those fall to its default branch.
      Messenger.Default.Register<NotificationMessage>(this, HandleMessage);

      // GetResourceStream reads the embedded .ico named by the pack URI.
      System.IO.Stream iconStream = System.Windows.Application.GetResourceStream(new Uri(trayIconSource)).Stream;
      _notifyIcon = new Forms.NotifyIcon
      {
        Icon = new System.Drawing.Icon(iconStream),
        Visible = true,
        ContextMenuStrip = CreateContextMenu()
      };

      // Double-clicking the icon raises OpenSelected, just like the "open app" menu entry.
      _notifyIcon.DoubleClick += OpenItemOnClick;

      _notifyIcon.ContextMenuStrip.RenderMode = Forms.ToolStripRenderMode.ManagerRenderMode;
      _notifyIcon.ContextMenuStrip.Renderer = new TrayMenuRenderer();
      // Left clicks also open the menu; see OpenMenuClick.
      _notifyIcon.MouseClick += this.OpenMenuClick;
      // Every time the menu opens it is cleared and rebuilt, so it always shows the current device
      // list and states.
      _notifyIcon.ContextMenuStrip.Opening += OnContextMenuOpening;

      // Disposing at application exit removes the icon from the notification area instead of
      // leaving a stale one behind.
      System.Windows.Application.Current.Exit += (obj, args) =>
      {
        _notifyIcon.Dispose();
      };

      // Keeps StrictModeDic in step with moderation messages: an existing key is overwritten and a
      // new key is added. The new value is only seen the next time the menu is built.
      Messenger.Default.Register<StateChangedMessage.ModerationStrictOpenMessage>(this,
        (msg) =>
        {
          if (StrictModeDic.Keys.Contains(msg.STREAM_ID))
          {
            StrictModeDic[msg.STREAM_ID] = msg.Open;
          }
          else
          {
            StrictModeDic.Add(msg.STREAM_ID, msg.Open);
          }

        });
    }
    #endregion
    #region DependencyProperty and events

    /*
    Simply, you register it into the property system declaring the name of your property as well as the type of property and it's owner which are self explanatory.
    The metadata is more involving, simply put it's the place you are supposed to pass delegates which will be invoked when the value of your property changes
    (something equivalent to the classic WPF notify property changed which would invoke the Set method). 
    There are more details. For instance it's in the metadata that you would want to declare a default value which will be set for your property is none is assigned to it other than the default value.
    */

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register("Text", typeof(string), typeof(NotifyIconWrapper),
            new PropertyMetadata((obj, args) =>
            {
              // Pushes each new Text value to the NotifyIcon tooltip. Before the icon exists
              // (design mode) the value is stored in the property only.
              NotifyIconWrapper target = (NotifyIconWrapper)obj;
              System.Windows.Forms.NotifyIcon notifyIcon = target._notifyIcon;
              if (notifyIcon == null) return;
              notifyIcon.Text = (string)args.NewValue;
            }));

    public string Text
    {
      get => (string)GetValue(TextProperty);
      set => SetValue(TextProperty, value);
    }

    private static readonly DependencyProperty NotifyRequestProperty =
        DependencyProperty.Register("NotifyRequest", typeof(NotifyRequestRecord), typeof(NotifyIconWrapper),
            new PropertyMetadata((obj, args) =>
            {
              // Shows a balloon tip for every new record assigned. Assigning the same instance
              // again is not a value change, so no second balloon appears.
              NotifyIconWrapper target = (NotifyIconWrapper)obj;
              NotifyRequestRecord request = (NotifyRequestRecord)args.NewValue;
              target._notifyIcon?
                  .ShowBalloonTip(request.Duration, request.Title, request.Text, request.Icon);
            }));

    public NotifyRequestRecord NotifyRequest
    {
      get => (NotifyRequestRecord)GetValue(NotifyRequestProperty);
      set => SetValue(NotifyRequestProperty, value);
    }


    /// <summary>
    /// Direct routing means only handlers attached to this element receive these events; they do
    /// not bubble to parents.
    /// </summary>
    private static readonly RoutedEvent OpenSelectedEvent =
        EventManager.RegisterRoutedEvent("OpenSelected", RoutingStrategy.Direct,
            typeof(RoutedEventHandler), typeof(NotifyIconWrapper));
    private static readonly RoutedEvent ExitSelectedEvent =
        EventManager.RegisterRoutedEvent("ExitSelected", RoutingStrategy.Direct,
            typeof(RoutedEventHandler), typeof(NotifyIconWrapper));

    public event RoutedEventHandler OpenSelected
    {
      add { AddHandler(OpenSelectedEvent, value); }
      remove { RemoveHandler(OpenSelectedEvent, value); }
    }

    public event RoutedEventHandler ExitSelected
    {
      add { AddHandler(ExitSelectedEvent, value); }
      remove { RemoveHandler(ExitSelectedEvent, value); }
    }

    #endregion

    /// <summary>
    /// Shortens text to fit a pixel width by measuring it with a temporary label's Graphics and
    /// cutting proportionally. For example, 40 characters measuring 400 px with a limit of 200 give
    /// a ratio of 0.5, so the text becomes the first 17 characters plus "..." (20 characters). It
    /// is measured again, and the loop repeats until the width fits. Text that already fits is
    /// returned unchanged.
    /// </summary>
    public static string Trim(string text, System.Drawing.Font font, int maxSizeInPixels)
    {
      string _text = text;
      Forms.Label TmpLabel = new Forms.Label();
      System.Drawing.Graphics g;
      int width;
      double ratio;
      g = TmpLabel.CreateGraphics();
      width = Convert.ToInt32(g.MeasureString(_text, font).Width);
      // Empty text measures 0 wide, which makes the ratio infinite, so the loop below is skipped
      // and the text comes back as is.
      ratio = Convert.ToDouble(maxSizeInPixels) / width; //~1.0
      while (ratio < 1)
      {
        // The cut keeps length × ratio characters minus 3 to leave room for the appended "...", so
        // each pass aims at the limit rather than shrinking one character at a time.
        _text = _text.Substring(0, Convert.ToInt32(_text.Length * ratio) - 3) + "...";
        width = Convert.ToInt32(g.MeasureString(_text, font).Width);
        ratio = Convert.ToDouble(maxSizeInPixels) / width; //~1.0
      }
      g.Dispose();
      TmpLabel.Dispose();

      return _text;
    }
    #region MEMBERS
    /// <summary>
    /// Releases the icon. The application Exit handler also disposes it, so the icon goes away
    /// whichever comes first.
    /// </summary>
    public void Dispose()
    {
      _notifyIcon?.Dispose();
    }

    /// <summary>
    /// Picks the image for the device's next-action item: play for a connected or paused device,
    /// pause for a projecting one, and the warning image otherwise. The returned URI also decides
    /// that item's text and tag in OnContextMenuOpening.
    /// </summary>
    private string GetIconImageNextStatusSource(byte state)
    {
      string sourceUriNext = warningIconSource;
      switch ((ManagedDeviceState)state)
      {
        case ManagedDeviceState.eDeviceStateConnected:
          sourceUriNext = playIconSource;
          break;
        case ManagedDeviceState.eDeviceStatePaused:
          sourceUriNext = playIconSource;
          break;
        case ManagedDeviceState.eDeviceStateProjecting:
          sourceUriNext = pauseIconSource;
          break;
        default:
          break;
      }
      return sourceUriNext;
    }

    /// <summary>
    /// Maps device state and mute flag to the parent entry image: connected shows the stop variant,
    /// paused the pause variant, projecting the play variant, each in a muted or unmuted form. Any
    /// other state gets the warning image.
    /// </summary>
    private string GetIconImageSource(byte state, bool muted)
    {
      string sourceUri = warningIconSource;
      switch ((ManagedDeviceState)state)
      {
        case ManagedDeviceState.eDeviceStateConnected:
          if (!muted)
          {
            sourceUri = traystopwithunmuteIconSource;
          }
          else
          {
            sourceUri = traystopwithmuteIconSource;
          }
          break;
        case ManagedDeviceState.eDeviceStatePaused:
          if (!muted)
          {
            sourceUri = traypausewithunmuteIconSource;
          }
          else
          {
            sourceUri = traypausewithmuteIconSource;
          }
          break;
        case ManagedDeviceState.eDeviceStateProjecting:
          if (!muted)
          {
            sourceUri = trayplaywithunmuteIconSource;
          }
          else
          {
            sourceUri = trayplaywithmuteIconSource;
          }
          break;
      }
      return sourceUri;
    }

    /// <summary>
    /// Builds the initial menu with a single Quit item wired to ExitSelected. OnContextMenuOpening
    /// clears it before it is displayed.
    /// </summary>
    private System.Windows.Forms.ContextMenuStrip CreateContextMenu()
    {
      var exitMenuItem = new Forms.ToolStripMenuItem("Quit App");
      System.IO.Stream streamExitMenu = System.Windows.Application.GetResourceStream(new Uri(quitIconSource)).Stream;
      exitMenuItem.Image = System.Drawing.Image.FromStream(streamExitMenu);

      exitMenuItem.Click += ExitItemOnClick;

      var contextMenu = new Forms.ContextMenuStrip
      {
        Items =
                 {
                    exitMenuItem
                  }
      };
      return contextMenu;
    }

    /// <summary>
    /// Rebuilds the whole menu. There is one entry per listed device whose state is above
    /// Disconnecting, then a separator if the list is non-empty, then "open app" and "quit app".
    /// The fonts are 20 px for entries and 18 px for submenu items. Tags have the form (number,
    /// icon URI, IP), where the number is 44, 0 or null; the click handlers read only Item2 and
    /// Item3.
    /// </summary>
    private void OnContextMenuOpening(object sender, CancelEventArgs e)
    {
      System.Drawing.FontFamily tmpFam;
      // The FontFamily constructor throws ArgumentException when the family is not installed, so
      // the menu falls back to Arial.
      try
      {
        tmpFam = new System.Drawing.FontFamily("Noto Sans");
      }
      catch (ArgumentException) { tmpFam = new System.Drawing.FontFamily("Arial"); }
      System.Drawing.Font tmpFont = new System.Drawing.Font(tmpFam, 20, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
      System.Drawing.Font tmpSmallFont = new System.Drawing.Font(tmpFam, 18, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
      int tmpHeight = 44;
      // Clearing first keeps items from piling up across openings.
      _notifyIcon.ContextMenuStrip.Items.Clear();
      _connected = MyBeamOpClient.Connected;

      if (_connected != null)
      {
        if (_connected.ConnectedList != null)
        {
          foreach (var item in _connected.ConnectedList)
          {
            // Device names wider than 200 px at the 20 px font get an ellipsis in the parent
            // entry; the full name is shown in the submenu label below.
            string nameLabel = Trim(item.NAME, tmpFont, 200);
            // The blank 40×20 bitmap reserves image space until the real image is assigned near
            // the end of the loop.
            var firstMenu = new ToolStripMenuItem(nameLabel, new System.Drawing.Bitmap(40, 20));

            // Unlocked devices keep a null first value in the tag; locked ones get 44.
            Tuple<int?, string, string> firstMenuTag = new Tuple<int?, string, string>(null, "", "");
            if (item.LOCKED)
            {
              firstMenuTag = new Tuple<int?, string, string>(tmpHeight, "", "");
            }
            firstMenu.Tag = firstMenuTag;
            firstMenu.Font = tmpFont;

            string sourceUri = GetIconImageSource(item.STATE, item.MUTED);
            System.IO.Stream streamImage = System.Windows.Application.GetResourceStream(new Uri(sourceUri)).Stream;



            // Fixed 200×32 label with the untrimmed device name at the top of the submenu.
            Forms.ToolStripLabel item1 = new Forms.ToolStripLabel();
            item1.Size = new System.Drawing.Size(200, 32);
            item1.AutoSize = false;
            item1.Tag = new Tuple<int?, string, string>(0, "", "");
            item1.Text = item.NAME;
            item1.Font = tmpFont;
            item1.TextAlign = ContentAlignment.MiddleLeft;
            firstMenu.DropDownItems.Add(item1);


            // Locked devices get an extra moderation entry, and their parent image switches from
            // the state image to the moderation image.
            if (item.LOCKED)
            {
              Forms.ToolStripMenuItem moderationTag;
              Tuple<int?, string, string> moderationTagTag;
              moderationTag = new ToolStripMenuItem();
              moderationTagTag = new Tuple<int?, string, string>(tmpHeight, "MODERATION", "");
              moderationTag.Tag = moderationTagTag;
              moderationTag.Text = (string)System.Windows.Application.Current.FindResource("TRAY_MENU_MOD");
              moderationTag.Font = tmpSmallFont;
              moderationTag.Size = new System.Drawing.Size(180, 50);
              moderationTag.ImageScaling = Forms.ToolStripItemImageScaling.None;
              moderationTag.ImageAlign = ContentAlignment.MiddleLeft;

              System.IO.Stream streamModerationTag = System.Windows.Application.GetResourceStream(new Uri(moderIconSource)).Stream;
              moderationTag.Image = System.Drawing.Image.FromStream(streamModerationTag);
              firstMenu.DropDownItems.Add(moderationTag);

              // The state image stream is closed and replaced, so the image assigned later at the
              // end of the loop is the moderation icon.
              streamImage.Dispose();
              streamImage = System.Windows.Application.GetResourceStream(new Uri(moderIconSource)).Stream;
            }

            // Play/pause item. Its text and tag are set only when the next-status image is play or
            // pause; in the warning case it keeps empty text and a tag with no IP.
            Forms.ToolStripMenuItem moderationNext = new ToolStripMenuItem();
            Tuple<int?, string, string> moderationNextTag = Tuple.Create<int?, string, string>(null, "", "");
            moderationNext.Font = tmpSmallFont;
            moderationNext.Size = new System.Drawing.Size(180, 52);
            moderationNext.ImageScaling = Forms.ToolStripItemImageScaling.None;
            moderationNext.ImageAlign = ContentAlignment.MiddleLeft;

            string sourceUriNext = GetIconImageNextStatusSource(item.STATE);

            System.IO.Stream streamModerationNext = System.Windows.Application.GetResourceStream(new Uri(sourceUriNext)).Stream;
            moderationNext.Image = System.Drawing.Image.FromStream(streamModerationNext);
            // The icon URI stored in Item2 is the action code that OnItemNextStatusClick checks,
            // together with the IP in Item3.
            if (sourceUriNext == playIconSource)
            {
              moderationNextTag = Tuple.Create<int?, string, string>(tmpHeight, playIconSource, item.IP);
              moderationNext.Text = (string)System.Windows.Application.Current.FindResource("TRAY_MENU_PLAY");
              moderationNext.Tag = moderationNextTag;
            }
            else if (sourceUriNext == pauseIconSource)
            {
              moderationNextTag = Tuple.Create<int?, string, string>(tmpHeight, pauseIconSource, item.IP);
              moderationNext.Text = (string)System.Windows.Application.Current.FindResource("TRAY_MENU_PAUSE");
              moderationNext.Tag = moderationNextTag;
            }
            // Reassigned here so the default tag is also stored when neither branch above ran.
            moderationNext.Tag = moderationNextTag;
            if (StrictModeDic.Keys.Contains(item.IP) && StrictModeDic[item.IP])
            {
              moderationNext.Enabled = false;
            }

            moderationNext.Click += OnItemNextStatusClick;
            firstMenu.DropDownItems.Add(moderationNext);

            // A stop item is offered for every state except plain connected.
            if (item.STATE != (int)ManagedDeviceState.eDeviceStateConnected)
            {
              Forms.ToolStripMenuItem moderationStop = new ToolStripMenuItem();
              moderationStop.Font = tmpSmallFont;
              Tuple<int?, string, string> moderationStopTag = Tuple.Create<int?, string, string>(tmpHeight, stopIconSource, item.IP);
              moderationStop.Tag = moderationStopTag;
              moderationStop.ImageScaling = Forms.ToolStripItemImageScaling.None;
              moderationStop.ImageAlign = ContentAlignment.MiddleLeft;
              System.IO.Stream streamModerationStop = System.Windows.Application.GetResourceStream(new Uri(stopIconSource)).Stream;
              moderationStop.Text = (string)System.Windows.Application.Current.FindResource("TRAY_MENU_STOP");
              moderationStop.Image = System.Drawing.Image.FromStream(streamModerationStop);
              moderationStop.Click += OnItemStopClick;
              if (StrictModeDic.Keys.Contains(item.IP) && StrictModeDic[item.IP])
              {
                moderationStop.Enabled = false;
              }
              firstMenu.DropDownItems.Add(moderationStop);
            }

            // The mute item offers the opposite of the current mute state. Its tag URI tells
            // OnItemMuteClick which command to send.
            Forms.ToolStripMenuItem moderationMute = new ToolStripMenuItem();
            Tuple<int?, string, string> moderationMuteTag = Tuple.Create<int?, string, string>(null, "", "");
            moderationMute.Font = tmpSmallFont;
            moderationMute.ImageScaling = Forms.ToolStripItemImageScaling.None;
            moderationMute.ImageAlign = ContentAlignment.MiddleLeft;

            if (item.MUTED)
            {
              moderationMute.Text = (string)System.Windows.Application.Current.FindResource("TRAY_MENU_UNMUTE");
              System.IO.Stream streamModerationMute = System.Windows.Application.GetResourceStream(new Uri(unmuteIconSource)).Stream;
              moderationMute.Image = System.Drawing.Image.FromStream(streamModerationMute);
              moderationMuteTag = new Tuple<int?, string, string>(tmpHeight, unmuteIconSource, item.IP);
            }
            else
            {
              moderationMute.Text = (string)System.Windows.Application.Current.FindResource("TRAY_MENU_MUTE");
              System.IO.Stream streamModerationMute = System.Windows.Application.GetResourceStream(new Uri(muteIconSource)).Stream;
              moderationMute.Image = System.Drawing.Image.FromStream(streamModerationMute);
              moderationMuteTag = new Tuple<int?, string, string>(tmpHeight, muteIconSource, item.IP);
            }
            moderationMute.Tag = moderationMuteTag;
            moderationMute.Click += OnItemMuteClick;
            // Disabled when the last "HasAudio" message reported false; strict moderation below
            // can disable it as well but never re-enable it.
            moderationMute.Enabled = _hasAudio;
            if (StrictModeDic.Keys.Contains(item.IP) && StrictModeDic[item.IP])
            {
              moderationMute.Enabled = false;
            }
            firstMenu.DropDownItems.Add(moderationMute);

            // Split/full screen switching appears only for states numerically above Connected and
            // only when more than one projection is running (for example 2 or more).
            if (item.STATE > (int)ManagedDeviceState.eDeviceStateConnected)
            {
              if (item.NUM_OF_PROJECTINGS > 1)
              {
                Forms.ToolStripMenuItem moderationScreenSplit = new ToolStripMenuItem();
                Tuple<int?, string, string> moderationScreenSplitTag = Tuple.Create<int?, string, string>(null, "", "");
                moderationScreenSplit.Font = tmpSmallFont;
                moderationScreenSplit.ImageScaling = Forms.ToolStripItemImageScaling.None;
                // A device already in full screen is offered split screen, with the ufscreen
                // image; any other layout is offered full screen.
                if (item.STREAM_LAYOUT_POSITION == (int)ManagedStreamLayoutPosition.eStreamLayoutPositionFullScreen)
                {
                  moderationScreenSplit.Text = (string)System.Windows.Application.Current.FindResource("TRAY_MENU_SPLITSCREEN");
                  System.IO.Stream streamModerationScreenSplit = System.Windows.Application.GetResourceStream(new Uri(ufscreenIconSource)).Stream;
                  moderationScreenSplit.Image = System.Drawing.Image.FromStream(streamModerationScreenSplit);
                  moderationScreenSplitTag = new Tuple<int?, string, string>(tmpHeight, ufscreenIconSource, item.IP);
                }
                else
                {
                  moderationScreenSplit.Text = (string)System.Windows.Application.Current.FindResource("TRAY_MENU_FULLSCREEN");
                  System.IO.Stream streamModerationScreenFull = System.Windows.Application.GetResourceStream(new Uri(fscreenIconSource)).Stream;
                  moderationScreenSplit.Image = System.Drawing.Image.FromStream(streamModerationScreenFull);
                  moderationScreenSplitTag = new Tuple<int?, string, string>(tmpHeight, fscreenIconSource, item.IP);
                }
                moderationScreenSplit.Tag = moderationScreenSplitTag;
                moderationScreenSplit.Click += OnItemFScreenClick;
                if (StrictModeDic.Keys.Contains(item.IP) && StrictModeDic[item.IP])
                {
                  moderationScreenSplit.Enabled = false;
                }
                firstMenu.DropDownItems.Add(moderationScreenSplit);
              }

            }

            Forms.ToolStripSeparator toolSeparator = new ToolStripSeparator();
            // The negative left padding pulls the separator line toward the submenu edge.
            toolSeparator.Padding = new System.Windows.Forms.Padding(-10, 0, 0, 0);
            firstMenu.DropDownItems.Add(toolSeparator);

            string ipCaptionText = (string)System.Windows.Application.Current.FindResource("TRAY_MENU_IPADDR");
            Forms.ToolStripLabel ipCaptionLabel = new Forms.ToolStripLabel(ipCaptionText);
            Tuple<int?, string, string> ipCaptionLabelTag = new Tuple<int?, string, string>(0, "", "");
            ipCaptionLabel.Font = tmpSmallFont;
            ipCaptionLabel.Tag = ipCaptionLabelTag;
            ipCaptionLabel.TextAlign = ContentAlignment.MiddleLeft;
            ipCaptionLabel.Size = new System.Drawing.Size(180, 30);
            ipCaptionLabel.AutoSize = false;
            firstMenu.DropDownItems.Add(ipCaptionLabel);

            Forms.ToolStripLabel ipAddressLabel = new Forms.ToolStripLabel(item.IP);
            ipAddressLabel.Size = new System.Drawing.Size(180, 30);
            ipAddressLabel.AutoSize = false;
            Tuple<int?, string, string> ipAddressLabelTag = new Tuple<int?, string, string>(0, "", "");
            ipAddressLabel.Font = tmpSmallFont;
            ipAddressLabel.Tag = ipAddressLabelTag;
            ipAddressLabel.TextAlign = ContentAlignment.MiddleLeft;
            firstMenu.DropDownItems.Add(ipAddressLabel);



            // Assigned after the locked branch so a locked device shows the moderation image
            // instead of its state image.
            firstMenu.Image = System.Drawing.Image.FromStream(streamImage);
            firstMenu.ImageAlign = ContentAlignment.MiddleLeft;
            firstMenu.ImageScaling = Forms.ToolStripItemImageScaling.None;


            // The submenu is built for every device, but only states above Disconnecting are added
            // to the menu.
            if (item.STATE > (int)ManagedDeviceState.eDeviceStateDisconnecting) _notifyIcon.ContextMenuStrip.Items.Add(firstMenu);

          }
        }
      }
      // The separator depends on the list count alone, so it still appears when every device was
      // filtered out by the state check.
      if (_connected != null && _connected.ConnectedList?.Count > 0)
      {
        ToolStripSeparator toolSeparator1 = new ToolStripSeparator();
        _notifyIcon.ContextMenuStrip.Items.Add(toolSeparator1);
      }
      string openAppText = (string)System.Windows.Application.Current.FindResource("TRAY_MENU_OPENAPP");
      Forms.ToolStripMenuItem openAppItem = new Forms.ToolStripMenuItem(openAppText);
      // The "open app" and "quit app" entries are always added last, whatever the device list
      // holds.
      Tuple<int?, string, string> tmpTag1 = Tuple.Create<int?, string, string>(tmpHeight, "", "");
      openAppItem.Tag = tmpTag1;
      openAppItem.Font = tmpFont;
      System.IO.Stream streamOpenApp = System.Windows.Application.GetResourceStream(new Uri(expandIconSource)).Stream;
      openAppItem.Image = System.Drawing.Image.FromStream(streamOpenApp);
      openAppItem.ImageScaling = Forms.ToolStripItemImageScaling.None;
      openAppItem.Click += OpenItemOnClick;
      _notifyIcon.ContextMenuStrip.Items.Add(openAppItem);

      string quitAppText = (string)System.Windows.Application.Current.FindResource("TRAY_MENU_QUITAPP");
      Forms.ToolStripMenuItem quitAppItem = new Forms.ToolStripMenuItem(quitAppText);
      Tuple<int?, string, string> tmpTag = Tuple.Create<int?, string, string>(tmpHeight, "", "");
      quitAppItem.Tag = tmpTag;
      quitAppItem.Font = tmpFont;
      System.IO.Stream streamQuitApp = System.Windows.Application.GetResourceStream(new Uri(quitIconSource)).Stream;
      quitAppItem.Image = System.Drawing.Image.FromStream(streamQuitApp);
      quitAppItem.ImageScaling = Forms.ToolStripItemImageScaling.None;
      quitAppItem.Click += ExitItemOnClick;
      _notifyIcon.ContextMenuStrip.Items.Add(quitAppItem);
    }
    #endregion

    #region EVENTLISTENER
    private void OnItemClick(object sender, System.EventArgs e)
    {
    }

    /// <summary>
    /// Finds the device again by the IP in the tag. A play tag sends TrayPlay to a connected device
    /// or TrayResume to a paused one, and sends nothing in any other state. Every other tag sends
    /// TrayPause. The device UID is the message payload.
    /// </summary>
    private void OnItemNextStatusClick(object sender, System.EventArgs e)
    {
      var clickedItem = (ToolStripMenuItem)sender;
      Tuple<int?, string, string> clickedItemTag = (Tuple<int?, string, string>)clickedItem.Tag;
      _connected = MyBeamOpClient.Connected;
      if (_connected != null)
      {
        DeviceInfo tmpTarget = _connected.ConnectedList.Where(i => i.IP == clickedItemTag.Item3).FirstOrDefault();

        if (tmpTarget != null)
        {
          if (clickedItemTag.Item2 == playIconSource)
          {
            if (tmpTarget.STATE == (int)ManagedDeviceState.eDeviceStateConnected)
            {
              SendNotificationMessage(tmpTarget.UID, "TrayPlay", NotificationMessage.eMsgType.eString);
            }
            else if (tmpTarget.STATE == (int)ManagedDeviceState.eDeviceStatePaused)
            {
              SendNotificationMessage(tmpTarget.UID, "TrayResume", NotificationMessage.eMsgType.eString);
            }
          }
          else
          {
            SendNotificationMessage(tmpTarget.UID, "TrayPause", NotificationMessage.eMsgType.eString);
          }
        }
      }
    }
    /// <summary>
    /// Sends TrayStop only when the tag is the stop URI and the device is currently projecting or
    /// paused. It is rechecked at click time because the state may have changed since the menu was
    /// built.
    /// </summary>
    private void OnItemStopClick(object sender, System.EventArgs e)
    {
      var clickedItem = (ToolStripMenuItem)sender;
      Tuple<int?, string, string> clickedItemTag = (Tuple<int?, string, string>)clickedItem.Tag;
      _connected = MyBeamOpClient.Connected;
      if (_connected != null)
      {
        DeviceInfo tmpTarget = _connected.ConnectedList.Where(i => i.IP == clickedItemTag.Item3).FirstOrDefault();

        if (tmpTarget != null)
        {
          if (clickedItemTag.Item2 == stopIconSource)
          {
            if (tmpTarget.STATE == (int)ManagedDeviceState.eDeviceStateProjecting)
            {
              SendNotificationMessage(tmpTarget.UID, "TrayStop", NotificationMessage.eMsgType.eString);
            }
            else if (tmpTarget.STATE == (int)ManagedDeviceState.eDeviceStatePaused)
            {
              SendNotificationMessage(tmpTarget.UID, "TrayStop", NotificationMessage.eMsgType.eString);
            }
          }
        }
      }
    }


    /// <summary>
    /// The tag's URI, fixed when the menu was built, decides between TrayMute and TrayUnmute; the
    /// device's current mute flag is not consulted.
    /// </summary>
    private void OnItemMuteClick(object sender, System.EventArgs e)
    {
      var clickedItem = (ToolStripMenuItem)sender;
      Tuple<int?, string, string> clickedItemTag = (Tuple<int?, string, string>)clickedItem.Tag;
      _connected = MyBeamOpClient.Connected;
      if (_connected != null)
      {
        DeviceInfo tmpTarget = _connected.ConnectedList.Where(i => i.IP == clickedItemTag.Item3).FirstOrDefault();

        if (tmpTarget != null)
        {
          if (clickedItemTag.Item2 == this.muteIconSource)
          {
            SendNotificationMessage(tmpTarget.UID, "TrayMute", NotificationMessage.eMsgType.eString);
          }
          else if (clickedItemTag.Item2 == this.unmuteIconSource)
          {
            SendNotificationMessage(tmpTarget.UID, "TrayUnmute", NotificationMessage.eMsgType.eString);
          }

        }
      }
    }


    /// <summary>
    /// Unlike the other handlers, this one decides from the device's current layout rather than the
    /// tag. A layout other than full screen sends TrayFScreen, and full screen sends TrayUFScreen.
    /// </summary>
    private void OnItemFScreenClick(object sender, System.EventArgs e)
    {
      var clickedItem = (ToolStripMenuItem)sender;
      Tuple<int?, string, string> clickedItemTag = (Tuple<int?, string, string>)clickedItem.Tag;
      _connected = MyBeamOpClient.Connected;
      if (_connected != null)
      {
        DeviceInfo tmpTarget = _connected.ConnectedList.Where(i => i.IP == clickedItemTag.Item3).FirstOrDefault();

        if (tmpTarget != null)
        {

          if (tmpTarget.STREAM_LAYOUT_POSITION != (int)ManagedStreamLayoutPosition.eStreamLayoutPositionFullScreen)
          {
            SendNotificationMessage(tmpTarget.UID, "TrayFScreen", NotificationMessage.eMsgType.eString);
          }
          else
          {
            SendNotificationMessage(tmpTarget.UID, "TrayUFScreen", NotificationMessage.eMsgType.eString);
          }
        }
      }
    }

    /// <summary>
    /// NotifyIcon only opens its ContextMenuStrip on a right click by itself, so its non-public
    /// ShowContextMenu method is called through reflection for both left and right clicks.
    /// </summary>
    private void OpenMenuClick(object sender, Forms.MouseEventArgs eventArgs)
    {
      if (eventArgs.Button == Forms.MouseButtons.Left
          || eventArgs.Button == Forms.MouseButtons.Right)
      {
        var mi = typeof(Forms.NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
        mi.Invoke(_notifyIcon, null);
      }
    }
    /// <summary>
    /// Shared by the icon's double-click and the "open app" entry.
    /// </summary>
    private void OpenItemOnClick(object sender, System.EventArgs eventArgs)
    {
      var routedEventArgs = new RoutedEventArgs(OpenSelectedEvent);
      RaiseEvent(routedEventArgs);
    }
    private void ExitItemOnClick(object sender, System.EventArgs eventArgs)
    {
      var routedEventArgs = new RoutedEventArgs(ExitSelectedEvent);
      RaiseEvent(routedEventArgs);
    }

    /// <summary>
    /// The message content is a GCHandle whose Target holds the value. "MainWindowHide" with true
    /// shows the icon and with false hides it. "HasAudio" stores the flag used to enable the mute
    /// item on the next rebuild. All other names are ignored.
    /// </summary>
    private void HandleMessage(NotificationMessage msgobj)
    {
      var gc = (GCHandle)msgobj.MsgContent;
      switch (msgobj.MsgName)
      {
        case "MainWindowHide":
          bool isHide = (bool)gc.Target;
          if (isHide)
          {
            _notifyIcon.Visible = true;
          }
          else
          {
            _notifyIcon.Visible = false;
          }
          break;
        case "HasAudio":
          _hasAudio = (bool)gc.Target;
          break;
        default:
          break;
      }
    }

    /// <summary>
    /// Wraps the target in a GCHandleProvider and sends its Pointer as the message content. The
    /// using block ends as soon as the synchronous Send returns, so recipients must read the
    /// content during delivery. Any exception is written to the console and is not passed back to
    /// the click handler.
    /// </summary>
    private void SendNotificationMessage(object target, string msgName,
    NotificationMessage.eMsgType msgType = NotificationMessage.eMsgType.eObject)
    {
      try
      {
        using (GCHandleProvider gc = new GCHandleProvider(target))
        {
          NotificationMessage msgobj = new NotificationMessage()
          {
            MsgName = msgName,
            MsgType = msgType,
            MsgContent = gc.Pointer,
          };
          Messenger.Default.Send(msgobj);
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine("SendNotificationMessage exception:" + ex.Message);
      }
    }
    #endregion
    /// <summary>
    /// Assigned to NotifyRequest to show a balloon tip. The defaults are empty title and text, 1000
    /// ms duration and the Info icon.
    /// </summary>
    public class NotifyRequestRecord
    {
      public string Title { get; set; } = "";
      public string Text { get; set; } = "";
      public int Duration { get; set; } = 1000;
      public Forms.ToolTipIcon Icon { get; set; } = Forms.ToolTipIcon.Info;
    }

  }
}
