/*
 * Shows a remote device's frame, held by RemoteViewWindowViewModel, and lets the user save it as a
 * JPEG or copy it to the clipboard. Both actions read the view model's WriteableBitmap and
 * re-encode it into a frozen BitmapImage through ConvertWriteableBitmapToBitmapImage. Each then
 * shows a status text that a two-second DispatcherTimer hides again. Once the window has loaded, a
 * Win32 message hook compares the window size before and after each resize and passes changes to
 * FixResizeScale, which restores the width-to-height ratio of the DPI-based minimum size set in
 * the constructor. A close request is first cancelled; then the view model is closed, the window
 * hidden, a "CloseRVWindow" message sent and handlers detached before Close runs again.
 */
using garvafen.Model;
using garvafen.ViewModel;
using Messenger = GalaSoft.MvvmLight.Messaging.Messenger;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Threading;

namespace garvafen.Views
{
    /// <summary>
    /// RemoteViewWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    /// 
    public partial class RemoteViewWindow : Window
    {
        private double _viewBoxScale_x;

        private double _viewBoxScale_y;

        [DllImport("kernel32.dll", EntryPoint = "CopyMemory")]
        private static extern void CopyMemory(IntPtr destination, IntPtr source, uint length);

        private bool IsDrawVisual { get; set; } = false;


        DispatcherTimer timerDownload;
        DispatcherTimer timerCopy;
        DispatcherTimer timerRVCopyBlock;

        private ImageSource LogoBM;
        
        VisualDrawRenderModel _MyRenderer = new VisualDrawRenderModel();

        private Mutex mUpdateMtx = new Mutex();
        private bool mShutdown = false;

        MyBeamOpClient mybeamopclient;
        public RemoteViewWindowViewModel remoteViewWindowViewModel;

        /// <summary>
        /// Read-only pass-throughs to the view model. Each read goes to remoteViewWindowViewModel,
        /// so they only work once the constructor has assigned it, which happens before DeviceName
        /// is first read for the title.
        /// </summary>
        private WriteableBitmap _bitmap
        {
            get { return remoteViewWindowViewModel._bitmap; }
        }

        private string DeviceName
        {
            get { return remoteViewWindowViewModel.DeviceName; }
        }

        public uint ClientID
        {
            get { return remoteViewWindowViewModel.ClientID; }
        }

        public bool bUseLogo
        {
            get { return remoteViewWindowViewModel.bUseLogo; }
        }

        public bool bStopOSD
        {
            get { return remoteViewWindowViewModel.bStopOSD; }
        }

        private int ImageWidth
        {
            get { return remoteViewWindowViewModel.ImageWidth; }
        }

        private int ImageHeight
        {
            get { return remoteViewWindowViewModel.ImageHeight; }
        }

        private int ImageStride
        {
            get { return remoteViewWindowViewModel.ImageStride; }
        }


        public RemoteViewWindow(RemoteViewWindowViewModel viewmodel)
        {
            InitializeComponent();

            // The view model must be stored before any pass-through property is read, and it
            // becomes the DataContext so XAML bindings such as TextOSD resolve against it.
            remoteViewWindowViewModel = viewmodel;

            //Setting DataContext to call ICommand in ViewModel
            this.DataContext = remoteViewWindowViewModel;

            //Binding Property
            // With no Source set, the path "title" is resolved on the DataContext, that is, on the
            // view model.
            Binding binding = new Binding("title") { Mode = BindingMode.OneWay };
            SetBinding(TitleNameProperty, binding);

            mybeamopclient = MyBeamOpClient.Instance;

            Closing += RVClosing;
            Loaded += RVLoaded;

            StateChanged += RemoteViewWindow_StateChanged;

            SourceInitialized += Window_SourceInitialized;

            TitleName = "Remote View : " + DeviceName;

            Icon = new BitmapImage(new Uri(@"pack://application:,,,/Resources/RviewIco.png"));

            LogoBM = new BitmapImage(new Uri(@"pack://application:,,,/Resources/AstrosLogo.png"));

            // timerDownload and timerCopy act as one-shot two-second timers: their Tick handlers
            // stop them after hiding the status texts.
            timerDownload = new DispatcherTimer();
            timerDownload.Interval = TimeSpan.FromSeconds(2);
            timerDownload.Tick += CheckDownloadStatusVisibility;

            timerCopy = new DispatcherTimer();
            timerCopy.Interval = TimeSpan.FromSeconds(2);
            timerCopy.Tick += CheckCopyStatusVisibility;

            // Re-enables the Copy button 100 ms after OnCopy disables it, and stops itself so it
            // fires only once per copy.
            timerRVCopyBlock = new DispatcherTimer();
            timerRVCopyBlock.Interval = TimeSpan.FromMilliseconds(100);
            timerRVCopyBlock.Tick += (s, a) =>
            {
                RVCopy.IsEnabled = true;
                timerRVCopyBlock.Stop();
            };

            try
            {
                // DPI 고려
                int dpi = User32.GetCurrentDpi(this);
                // Below 120 DPI nothing here runs, and the window keeps the size given in XAML.
                if (dpi >= 120)
                {
                    double dpiRatio;
                    int ErrorBarSize = 60;

                    // Worked example at 144 DPI: dpiRatio = 1.5 and ErrorBarSize = 72. The canvas
                    // height is then (1080 - 72 - 90) / 1.5 = 612, and ratio = 612 / 72 = 8 after
                    // integer division.
                    switch (dpi)
                    {
                    case 120:
                        dpiRatio = 120.0 / 96;
                        ErrorBarSize = 60;
                        break;
                    case 144:
                        dpiRatio = 144.0 / 96;
                        ErrorBarSize = 72;
                        break;
                    default:
                        // For any other DPI of 120 or more, the bar size scales from 48 by the DPI
                        // ratio, for example 192 DPI gives ratio 2 and 96.
                        dpiRatio = Convert.ToDouble(dpi) / Convert.ToDouble(96);
                        ErrorBarSize = (int)(48 * dpiRatio);
                        break;
                    }

                    int Image_Canvases_Height = (int)((1080 - ErrorBarSize - ( 15 * 4 * dpiRatio)) / dpiRatio);

                    // Integer division rounds down, so the minimum size moves in whole steps. At
                    // 120 DPI the height (1080 - 60 - 75) / 1.25 = 756 gives 10, not 10.5.
                    int ratio = Image_Canvases_Height / 72;

                    //16:9
                    this.MinHeight = ratio * 9 * 8 + 60;
                    this.MinWidth = ratio * 16 * 8;
                    this.Height = this.MinHeight;
                    this.Width = this.MinWidth;
                    this.Left = 0;
                    this.Top = 0;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetDpiForSystem exception:" + ex.Message + "\r\n" + ex.StackTrace);
            }
        }

        public string TitleName
        {
            get { return (string)GetValue(TitleNameProperty); }
            set { SetValue(TitleNameProperty, value); }
        }

        /// <summary>
        /// Registered under the name "title" to match the binding path in the constructor. Every
        /// change calls OnTitleValueChanged, which brings a remote view window to the front.
        /// </summary>
        public static readonly DependencyProperty TitleNameProperty =
            DependencyProperty.Register("title", typeof(string), typeof(RemoteViewWindow),
                                        new PropertyMetadata(OnTitleValueChanged));

        /// <summary>
        /// Scans the installed image codecs for the one whose FormatID equals the format's Guid,
        /// and returns null when none matches.
        /// </summary>
        public static System.Drawing.Imaging.ImageCodecInfo GetEncoder(System.Drawing.Imaging.ImageFormat format)
        {

            System.Drawing.Imaging.ImageCodecInfo[] codecs = System.Drawing.Imaging.ImageCodecInfo.GetImageDecoders();

            foreach (System.Drawing.Imaging.ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        /// <summary>
        /// Sets Title directly rather than TitleName, so this path does not run the TitleName
        /// change callback. It also switches the view model to the logo and the "remote view
        /// disabled" OSD text.
        /// </summary>
        public void UpdateRVInfo(string deviceName, uint clientID)
        {
            remoteViewWindowViewModel.ClientID = clientID;
            remoteViewWindowViewModel.DeviceName = deviceName;
            this.Title = "Remote View : " + deviceName;
            remoteViewWindowViewModel.bUseLogo = true;
            remoteViewWindowViewModel.TextOSD = TryParseResource("REMOTE_VIEW_DISABLED", "UpdateRVInfo");
        }

        /// <summary>
        /// Round-trips the frame through PNG in memory. CacheOption.OnLoad makes EndInit read the
        /// whole stream, so the stream can be disposed when the using block ends. Freeze lets the
        /// result be read from the clipboard thread in OnCopy.
        /// </summary>
        public BitmapImage ConvertWriteableBitmapToBitmapImage(WriteableBitmap wbm)
        {
            BitmapImage bmImage = new BitmapImage();
            using (MemoryStream stream = new MemoryStream())
            {
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(wbm));
                encoder.Save(stream);
                bmImage.BeginInit();
                bmImage.CacheOption = BitmapCacheOption.OnLoad;
                bmImage.StreamSource = stream;
                // Decodes at the view model's ImageWidth and ImageHeight, so the copy has the
                // image dimensions the view model reports.
                bmImage.DecodePixelWidth = ImageWidth;
                bmImage.DecodePixelHeight = ImageHeight; 
                bmImage.EndInit();
                bmImage.Freeze();
            }

            return bmImage;
        }

        public void OnDownload(object obj, RoutedEventArgs e)
        {
            // Stopping first restarts the two-second countdown, so the status stays visible for
            // two full seconds after the latest save.
            timerDownload.Stop();

            BitmapImage bitmapImage = ConvertWriteableBitmapToBitmapImage(remoteViewWindowViewModel._bitmap);
            System.Drawing.Bitmap SaveImage = BitmapImage2Bitmap(bitmapImage);

            System.Drawing.Imaging.Encoder myEncoder = System.Drawing.Imaging.Encoder.Quality;
            System.Drawing.Imaging.EncoderParameters myEncoderParameters = new System.Drawing.Imaging.EncoderParameters(1);
            // JPEG quality 85 on the 0 to 100 scale of System.Drawing's Quality encoder parameter.
            System.Drawing.Imaging.EncoderParameter myEncoderParameter = new System.Drawing.Imaging.EncoderParameter(myEncoder,
                 85L);
            myEncoderParameters.Param[0] = myEncoderParameter;
            System.Drawing.Imaging.ImageCodecInfo myImageCodecInfo = GetEncoder(System.Drawing.Imaging.ImageFormat.Jpeg);
            
            //날짜+시간+확장자
            string timeStamp = DateTime.Now.ToString("MMddHHmmss");
            // The name is DeviceName, an underscore and a month-day-hour-minute-second stamp. Two
            // saves within the same second produce the same path.
            string SaveFilePath =
            KnownFolders.GetPath(KnownFolder.Downloads) + "/" + DeviceName + "_" + timeStamp + ".jpg";

            SaveImage.Save(SaveFilePath, myImageCodecInfo, myEncoderParameters);
            SaveImage.Dispose();

            DownloadStatus.Text = TryParseResource("IMAGE_SAVED", "OnDownload");
            DownloadStatus.Visibility = Visibility.Visible;
            DownloadOK.Visibility = Visibility.Visible;

            timerDownload.Start();
        }

        private static void OnTitleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // Only RemoteViewWindow registers this property, so o is always a RemoteViewWindow
            // here.
            RemoteViewWindow ctrl = o as RemoteViewWindow;

            ctrl.callTitleValueChangedMethod(e);
        }

        void BringRemoteViewWindowBacktoFront()
        {
            // Invoke blocks until the delegate has run at Background priority on the application
            // dispatcher.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate
            {
                // Takes the first RemoteViewWindow in the application's window list, which is not
                // necessarily this instance.
                RemoteViewWindow wnd = Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is RemoteViewWindow) as RemoteViewWindow;

                if (wnd != null)
                {
                    if (!wnd.IsVisible)
                    {
                        wnd.Show();
                    }

                    if (wnd.WindowState == WindowState.Minimized)
                    {
                        wnd.WindowState = WindowState.Normal;
                    }

                    wnd.Activate();
                    // Setting Topmost true and then false raises the window above other windows
                    // without leaving it pinned on top.
                    wnd.Topmost = true;
                    wnd.Topmost = false;
                    wnd.Focus();
                }
            }));
        }

        void Window_SourceInitialized(object sender, EventArgs ea)
        {

        }

        void RemoteViewWindow_StateChanged(object sender, EventArgs e)
        {
        }

        void callTitleValueChangedMethod(DependencyPropertyChangedEventArgs e)
        {
            BringRemoteViewWindowBacktoFront();
        }

        void CheckDownloadStatusVisibility(object sender, EventArgs e)
        {
            // After ClosingTasks has set mShutdown, a late tick leaves the controls untouched.
            if (mShutdown)
                return;

            if (DownloadStatus.Visibility == Visibility.Visible)
            {
                DownloadStatus.Visibility = Visibility.Hidden;
                DownloadOK.Visibility = Visibility.Hidden;
            }

            timerDownload.Stop();
        }

        void CheckCopyStatusVisibility(object sender, EventArgs e)
        {
            if (mShutdown)
                return;

            if (CopyStatus.Visibility == Visibility.Visible)
            {
                CopyStatus.Visibility = Visibility.Hidden;
                CopyOK.Visibility = Visibility.Hidden;
            }

            timerCopy.Stop();
        }

        private void RVClosing(object sender, CancelEventArgs e)
        {
            // The close is cancelled first so the view model can be closed and the window hidden
            // before the real close in ClosingTasks.
            e.Cancel = true;


            // 뷰모델 close 처리
            try
            {
                (this.DataContext as RemoteViewWindowViewModel).Close();
            }
            catch (Exception ex)
            {
                mybeamopclient.ManagedLog((int)ULogSeverity.LOG_ERROR, "[RemoteViewWindow][RVClosing]" + ex.Message + "\r\n" + ex.StackTrace);
            }

            // UI 숨김
            this.Hide();

            ClosingTasks(e);
        }

        private void ClosingTasks(CancelEventArgs e)
        {
            // Set before anything else so pending timer ticks return without touching the UI.
            mShutdown = true;

            // Remote view window Close 메시지 보내기
            SendNotificationMessage(true, "CloseRVWindow", NotificationMessage.eMsgType.eBoolean);

            timerDownload.Tick -= CheckDownloadStatusVisibility;
            timerCopy.Tick -= CheckCopyStatusVisibility;

            StateChanged -= RemoteViewWindow_StateChanged;
            // RVClosing is detached before Close is called below, so that call does not run the
            // cancel-and-hide sequence again.
            Closing -= RVClosing;
            SourceInitialized -= Window_SourceInitialized;

            // WPF refuses Close while the window is still closing, so the outer close stays
            // cancelled and the real close is queued on the window's dispatcher to run after it.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                this.Close();
            }));
        }

        private void OnCopy(object obj, RoutedEventArgs e)
        {
            timerCopy.Stop();

            // Disabled until timerRVCopyBlock fires 100 ms after the copy, so repeated clicks
            // cannot start overlapping clipboard threads.
            RVCopy.IsEnabled = false;

            BitmapImage bitmap = ConvertWriteableBitmapToBitmapImage(remoteViewWindowViewModel._bitmap);

            // Clipboard access needs an STA thread. Join blocks the UI thread until the image has
            // been placed, so the status text appears only after the copy.
            var thread = new Thread(() => Clipboard.SetImage(bitmap));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            CopyStatus.Text = TryParseResource("IMAGE_COPIED", "OnCopy");
            CopyStatus.Visibility = Visibility.Visible;
            CopyOK.Visibility = Visibility.Visible;

            timerCopy.Start();
            timerRVCopyBlock.Start();
        }

        private System.Drawing.Bitmap BitmapImage2Bitmap(BitmapImage bitmapImage)
        {
            // BitmapImage to Bitmap

            using (MemoryStream outStream = new MemoryStream())
            {
                // The frame is encoded as BMP in memory. A System.Drawing.Bitmap built from a
                // stream needs that stream for its lifetime, so it is copied into a new Bitmap
                // that does not depend on outStream.
                BitmapEncoder enc = new BmpBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bitmapImage));
                enc.Save(outStream);
                using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(outStream))
                {
                    return new System.Drawing.Bitmap(bitmap);
                }
            }
        }

        /// <summary>
        /// previousSize is captured when a resize starts, and newSize when a possible end of a
        /// resize is seen. They are compared so FixResizeScale runs only when the size actually
        /// changed.
        /// </summary>
        Size previousSize;
        Size newSize;
        const int WM_ENTERSIZEMOVE = 0x0231;
        const int WM_EXITSIZEMOVE = 0x0232;
        const int WM_SETCURSOR = 0x0020;
        const int WM_KEYDOWN = 0x0100;
        const int WM_SYSKEYDOWN = 0x0104;
        const int WM_KEYUP = 0x0101;
        const int WM_SYSKEYUP = 0x0105;

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_SYSKEYDOWN:
                case WM_KEYDOWN:
                    {
                        // For key messages wParam holds the virtual-key code, which maps straight
                        // onto the Windows Forms Keys values.
                        System.Windows.Forms.Keys key = (System.Windows.Forms.Keys)(int)wParam;

                        // Shift and Windows key presses trigger a size check, since keyboard moves
                        // and snaps can resize the window without a mouse drag.
                        if (key == System.Windows.Forms.Keys.ShiftKey ||
                            key == System.Windows.Forms.Keys.LWin ||
                            key == System.Windows.Forms.Keys.RWin ||
                            key == System.Windows.Forms.Keys.Shift
                        )
                        {
                            newSize = new Size()
                            {
                                Height = this.Height,
                                Width = this.Width
                            };

                            if (previousSize != newSize)
                            {
                                FixResizeScale(previousSize, newSize);
                                previousSize = newSize;
                            }
                        }
                        else
                        {
                            System.Console.WriteLine("Key:{0}", key);
                        }
                    }
                    break;

                case WM_ENTERSIZEMOVE:
                    previousSize = new Size()
                    {
                        Height = this.Height,
                        Width = this.Width
                    };
                    // handled = true marks the message as processed, so WPF does not process
                    // WM_ENTERSIZEMOVE or WM_EXITSIZEMOVE any further.
                    handled = true;
                    break;

                case WM_EXITSIZEMOVE:
                    newSize = new Size()
                    {
                        Height = this.Height,
                        Width = this.Width
                    };

                    if (previousSize != newSize)
                    {
                        FixResizeScale(previousSize, newSize);
                        previousSize = newSize;
                    }
                    handled = true;
                    break;

                case WM_SETCURSOR:
                    // Cursor updates showing the vertical-size or default cursor also trigger a
                    // size check. This catches a resize that ends without a WM_EXITSIZEMOVE
                    // comparison.
                    if (System.Windows.Forms.Cursors.SizeNS == System.Windows.Forms.Cursor.Current || 
                        System.Windows.Forms.Cursors.Default == System.Windows.Forms.Cursor.Current)
                    {
                        newSize = new Size()
                        {
                            Height = this.Height,
                            Width = this.Width
                        };

                        if (previousSize != newSize)
                        {
                            FixResizeScale(previousSize, newSize);
                            previousSize = newSize;
                        }
                    }
                    break;
            }


            // Zero is returned for every message; only the handled flag decides whether WPF keeps
            // processing it.
            return IntPtr.Zero;
        }

        private void FixResizeScale(Size previousSize, Size newSize)
        {
            // The target ratio is the minimum size's ratio, not exactly 16:9: 1024 / 636 is about
            // 1.61 in the 144 DPI example.
            double minRatio = this.MinWidth / this.MinHeight;
            double nowRatio = this.Width / this.Height;

            // Ratios are compared at two decimals, so 1.6101 and 1.6199 both floor to 161 and
            // count as equal, which avoids endless corrections from rounding.
            if (!(Math.Floor(nowRatio * 100) == Math.Floor(minRatio * 100)))
            {
                //최소 크기 비율 유지

                if (Math.Abs(newSize.Height - previousSize.Height) > 0)
                {
                    //세로 길이 변경

                    this.Height = newSize.Height;
                    this.Width = (newSize.Height * minRatio);
                }

                else if (Math.Abs(newSize.Width - previousSize.Width) > 0)
                {
                    //가로 길이 변경

                    this.Height = newSize.Width / minRatio;
                    this.Width = newSize.Width;

                }
            }
        }

        private void RVLoaded(object sender, RoutedEventArgs e)
        {
            // The HWND exists only from SourceInitialized onward, so the message hook is added on
            // Loaded.
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            HwndSource src = HwndSource.FromHwnd(hwnd);
            src.AddHook(WndProc);
        }

        private void SendNotificationMessage(object target, string msgName, NotificationMessage.eMsgType msgType = NotificationMessage.eMsgType.eObject)
        {
            try
            {
                // MsgContent carries handlePro.Pointer rather than target itself. The using block
                // ends the provider right after Messenger.Default.Send returns.
                using (var handlePro = new GCHandleProvider(target))
                {

                    var notification = new NotificationMessage();
                    {
                        notification.MsgName = msgName;
                        notification.MsgType = msgType;
                        notification.MsgContent = handlePro.Pointer;
                    }

                    Messenger.Default.Send(notification);
                }
            }

            catch (Exception e)
            {
                Console.WriteLine("SendNotificationMessage exception:" + e.Message);
            }
        }

        private string TryParseResource(string resourceName, string sClass)
        {
            string result = string.Empty;

            try
            {
                // FindResource throws when the key is missing. The catch then logs with the
                // caller's name in sClass, and the method returns an empty string, so callers
                // always get a non-exception result.
                result = (string)Application.Current.FindResource(resourceName);
            }
            catch (Exception ex)
            {
                mybeamopclient.ManagedLog((int)ULogSeverity.LOG_ERROR, "[" + sClass + "][TryParseResource]" + ex.Message + "\r\n" + ex.StackTrace);
            }

            return result;
        }
    }
}
