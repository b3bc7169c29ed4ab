/*
 * Drives a remote view window. It receives frames from the MyBeamOpClient singleton through its
 * PropertyChanged event and copies each raw frame buffer into a WriteableBitmap on the UI
 * dispatcher. ImageSource exposes either that bitmap, a logo image or null. A separate messenger
 * channel of NotificationMessage objects updates the frame size, the device name and the logo and
 * OSD flags. Initialize subscribes to the client and builds the bitmap. Close sets Shutdown so
 * later frames are ignored, and Dispose removes both subscriptions.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using garvafen.Model;
using BeamOp;
using Messenger = GalaSoft.MvvmLight.Messaging.Messenger;
using Newtonsoft.Json.Linq;

namespace garvafen.ViewModel
{
    public class RemoteViewWindowViewModel : ViewModelBase, INotifyPropertyChanged, IDisposable
    {
        private bool _IsInitialized = false;
        private MyBeamOpClient mybeamopclient;

        /// <summary>
        /// The starting OSD text comes from application resources when the object is created.
        /// FindResource throws if the key is absent.
        /// </summary>
        private string _TextOSD = (string)Application.Current.FindResource("REMOTE_VIEW_DISABLED");

        private string _DeviceName;
        private byte[] _buffer;

        private bool _Shutdown = false;
        private bool _IsNeedRender = false;
        private int _ImageWidth = 1920;
        private int _ImageHeight = 1080;
        /// <summary>
        /// Stride starts at 0 and is filled in later, either by the ImageWidth setter when the
        /// width changes or by BitsPerPixel inside InitializeBitmap.
        /// </summary>
        private int _ImageStride = 0;
        private int _BitsPerPixel = 0;
        private bool _IsBufferSizeChanged = false;
        private bool _bUseLogo = false;
        private bool _bStopOSD = false;


        /// <summary>
        /// The logo is loaded from a pack resource and wrapped as a WriteableBitmap, so ImageSource
        /// can return it with the same type as the live frame.
        /// </summary>
        public WriteableBitmap ImageSource_Logo { get; } = new WriteableBitmap(new BitmapImage(new Uri("pack://application:,,,/Resources/AstrosLogo.png")));
        public WriteableBitmap _bitmap = null;

        public RemoteViewWindowViewModel()
        {
            // Subscribes to all NotificationMessage broadcasts. Dispose removes this registration.
            Messenger.Default.Register<NotificationMessage>(this, HandleMessage);
        }

        public string DeviceName
        {
            get
            {
                return _DeviceName;
            }
            set
            {
                _DeviceName = value;
                OnPropertyChanged("DeviceName");
            }
        }
        private void HandleMessage(NotificationMessage msgobj)
        {
            // Every message carries its payload in a GCHandle, and each case reads the payload
            // through Target.
            GCHandle gch = (GCHandle)msgobj.MsgContent;
            switch (msgobj.MsgName)
            {
                case "UpdateRViewWidthHeight":
                    Tuple<int, int> imageSize = (Tuple<int, int>)gch.Target;

                    // Width is set before the flag, so the stride is already updated when
                    // IsBufferSizeChanged rebuilds the bitmap.
                    if (ImageWidth != imageSize.Item1
                        || ImageHeight != imageSize.Item2)
                    {
                        this.ImageWidth = imageSize.Item1;
                        this.ImageHeight = imageSize.Item2;
                        IsBufferSizeChanged = true;
                    }

                    imageSize = null;
                    // Setting Target on a handle that is not allocated throws
                    // InvalidOperationException, so the target is cleared only when it is
                    // allocated.
                    if (gch.IsAllocated)
                    {
                        gch.Target = null;
                    }
                    break;

                case "UpdateRVDeviceName":
                    DeviceName = (string)gch.Target;
                    this.bUseLogo = true;
                    break;

                case "NoRViewBuffer":
                    // The payload is a bool. True switches ImageSource to the logo.
                    this.bUseLogo = (bool)gch.Target;
                    break;

                // Shows the logo until frames arrive, clears bStopOSD and restores the disabled
                // text.
                case "StartRVStreambyServer":
                    this.bUseLogo = true;
                    this.bStopOSD = false;
                    this.TextOSD = TryParseResource("REMOTE_VIEW_DISABLED", "HandleMessage");
                    break;

                case "StopRVStreamUnexpected":
                    this.TextOSD = TryParseResource("REMOTE_VIEW_DISCONNECTED", "RemoteViewWindow");
                    this.bUseLogo = true;
                    this.bStopOSD = true;
                    break;

                case "StopRVStreambyServer":
                    this.bUseLogo = true;
                    this.bStopOSD = true;
                    break;

                default:
                    break;
            }
        }
        /// <summary>
        /// The value is stored without raising a change notification.
        /// </summary>
        public bool IsInitialized
        {
            get { return _IsInitialized; }
            set
            {
                if (_IsInitialized != value)
                {
                    _IsInitialized = value;
                }
            }
        }
        public uint ClientID { get; set; }
        public string TextOSD
        {
            get
            {
                return _TextOSD;
            }
            set
            {
                _TextOSD = value;
                OnPropertyChanged("TextOSD");
            }
        }
        /// <summary>
        /// Sets up the view for a device. It returns false if any step throws.
        /// </summary>
        public bool Initialize(string deviceName, uint clientID = 0, uint streamID = 0)
        {
            bool bReturn = true;
            try
            {
                if (IsInitialized)
                {
                    IsInitialized = false;
                }
                DeviceName = deviceName;
                mybeamopclient = MyBeamOpClient.Instance;
                // Removing the handler before adding it keeps exactly one subscription, even when
                // Initialize is called more than once.
                mybeamopclient.PropertyChanged -= OnBeamOpModelPropertyChanged;
                mybeamopclient.PropertyChanged += OnBeamOpModelPropertyChanged;

                // If the size is already 1920x1080, these setters change nothing. The stride then
                // comes from BitsPerPixel inside InitializeBitmap: 1920 * 3 = 5760.
                ImageWidth = 1920; ImageHeight = 1080;
                InitializeBitmap();
                IsNeedRender = true;
                this.bUseLogo = true;
                this.bStopOSD = false;
                IsInitialized = true;

            }
            catch (Exception)
            {
                bReturn = false;
            }
            return bReturn;
        }
        /// <summary>
        /// This overload does not register with the messenger, so HandleMessage is never called for
        /// instances built with it.
        /// </summary>
        public RemoteViewWindowViewModel(string deviceName, ManagedContentID managedContentID)
        {
             
        }        

        /// <summary>
        /// Reads the changed property's value by reflection and acts only on
        /// NotifyBeamOpPropertyChange, whose value carries a BeamOpProperty describing the event.
        /// </summary>
        void OnBeamOpModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var mValue = sender.GetType().GetProperty(e.PropertyName).GetValue(sender);
            switch (e.PropertyName)
            {
                case "NotifyBeamOpPropertyChange":
                    var tmp = mValue as BeamOpProperty;
                    switch (tmp.PropertyName)
                    {
                        case "OnReceivedRemoteViewBufferPtr":
                            // After Close, incoming frames are dropped.
                            if (Shutdown) { return; }

                            if (tmp.RvBufferPtr != IntPtr.Zero)
                            {
                                bUseLogo = false;
                                bStopOSD = false;
                                // The frame must exactly fill the bitmap. At 1920x1080 the stride
                                // is 5760, so the expected size is 6,220,800 bytes. On a mismatch
                                // the bitmap is rebuilt with the current ImageWidth and
                                // ImageHeight and this frame is skipped. Frames keep being skipped
                                // until those values match the sender's size.
                                if (tmp.DataSize != (ImageStride * ImageHeight))
                                {
                                    IsBufferSizeChanged = true;
                                    return;
                                }

                                // WritePixels must run on the UI thread that owns the bitmap.
                                // Invoke blocks this handler until the copy finishes, so the
                                // native pointer is read only while the handler runs.
                                Application.Current.Dispatcher.Invoke(
                                    () =>
                                    {
                                        this._bitmap.WritePixels(
                                            new Int32Rect(0, 0, this.ImageWidth, this.ImageHeight),
                                            tmp.RvBufferPtr, tmp.DataSize, this.ImageStride
                                            );
                                    }
                                    );
                                    
                                // Setting bUseLogo to false raises no notification, so this call
                                // is what makes bound views switch from the logo to the live
                                // bitmap.
                                OnPropertyChanged("ImageSource");
                                
                            }
                            else
                            {
                                // A null buffer pointer means there is no frame, so the logo is
                                // shown instead.
                                bUseLogo = true;
                            }                            
                            break;
                        case "OnRemoteViewEnabled":
                            // Only events for this window's ClientID change the OSD state.
                            if (ClientID == tmp.ClientID)
                            {
                                if (tmp.PropertyValue)
                                {
                                    bStopOSD = false;
                                }
                                else
                                {
                                    TextOSD = TryParseResource("REMOTE_VIEW_DISABLED", "OnBeamOpModelPropertyChanged");
                                    bStopOSD = true;
                                }
                            }
                            break;
                        default:
                            break;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Removes both the client subscription and the messenger registration.
        /// </summary>
        public void Dispose()
        {
            if (mybeamopclient != null)
            {
                mybeamopclient.PropertyChanged -= OnBeamOpModelPropertyChanged;
            }
            Messenger.Default.Unregister(this);
        }
        /// <summary>
        /// Stops rendering and detaches from the client but stays registered with the messenger.
        /// ImageSource returns null from now on.
        /// </summary>
        internal void Close()
        {
            Shutdown = true;
            IsNeedRender = false;  
            if (mybeamopclient != null)
            {
                mybeamopclient.PropertyChanged -= OnBeamOpModelPropertyChanged;
            }          
        }

        public bool Shutdown { get { return _Shutdown; }
            set
            {
                if (_Shutdown != value)
                {
                    _Shutdown = value;
                    OnPropertyChanged("Shutdown");
                }
            }
        }
        /// <summary>
        /// ImageSource depends on this flag, so a change raises ImageSource rather than
        /// IsNeedRender.
        /// </summary>
        public bool IsNeedRender
        {
            get
            {
                return _IsNeedRender;
            }

            set
            {
                if (_IsNeedRender != value)
                {
                    _IsNeedRender = value;
                    OnPropertyChanged("ImageSource");
                }
            }
        }
        public int ImageWidth
        {
            get
            {
                return _ImageWidth;
            }

            set
            {
                if (_ImageWidth != value)
                {
                    _ImageWidth = value;
                    // Either branch sets the stride to three bytes per pixel with no row padding,
                    // matching Rgb24. For example, a width of 1281 gives 3843.
                    if ((_ImageWidth % 2) == 1)
                    {
                        this.ImageStride = (_ImageWidth * 3);
                    }
                    else
                    {
                        this.ImageStride = (_ImageWidth * 3);
                    }
                }
            }
        }
        public int ImageHeight
        {
            get
            {
                return _ImageHeight;
            }
            set
            {
                if (_ImageHeight != value)
                {
                    _ImageHeight = value;
                }
            }
        }
        public int ImageStride
        {
            get
            {
                return _ImageStride;
            }
            set
            {
                if (_ImageStride != value)
                {
                    _ImageStride = value;
                }
            }
        }
        public int BitsPerPixel
        {
            get
            {
                return _BitsPerPixel;
            }

            set
            {
                if(_BitsPerPixel != value)
                {
                    _BitsPerPixel = value;
                    // The stride is recomputed from the width at three bytes per pixel, whatever
                    // BitsPerPixel value was stored.
                    this.ImageStride = ImageWidth * 3;
                }
            }
        }
        public bool IsBufferSizeChanged
        {
            get
            {
                return _IsBufferSizeChanged;
            }
            set
            {
                if (_IsBufferSizeChanged != value)
                {
                    _IsBufferSizeChanged = value;
                    // The bitmap is rebuilt only on a change from false to true. InitializeBitmap
                    // sets the flag back to false, so every later size mismatch triggers a new
                    // rebuild.
                    if (_IsBufferSizeChanged)
                    {
                        InitializeBitmap();
                    }
                }
            }
        }
        /// <summary>
        /// Returns null while rendering is off, the logo while bUseLogo is set, and otherwise the
        /// frame bitmap.
        /// </summary>
        public System.Windows.Media.Imaging.WriteableBitmap ImageSource
        {
            get
            {

                if (IsNeedRender)
                {

                    if (bUseLogo)
                    {
                        return ImageSource_Logo;
                    }
                    else
                        return _bitmap;
                }
                return null;
            }
        }
        public bool bUseLogo
        {
            get
            {
                return _bUseLogo;
            }
            set
            {
                if (_bUseLogo != value)
                {
                    _bUseLogo = value;
                    // A notification is raised only when switching to the logo. The switch back is
                    // announced after the next frame is written.
                    if (_bUseLogo)
                    {
                        OnPropertyChanged("ImageSource");
                    }
                }
            }
        }
        public bool bStopOSD
        {
            get
            {
                return _bStopOSD;
            }
            set
            {
                if(_bStopOSD != value)
                {
                    _bStopOSD = value;
                    OnPropertyChanged("bStopOSD");
                }
            }
        }
        /// <summary>
        /// Runs synchronously on the UI dispatcher so the bitmap belongs to the UI thread. The
        /// format is Rgb24 at 96 DPI. Storing the 24-bit depth sets the stride, and the byte buffer
        /// is sized as stride times height.
        /// </summary>
        void InitializeBitmap()
        {
            Application.Current.Dispatcher.Invoke(
                () =>
                {
                    _bitmap = new WriteableBitmap(ImageWidth, ImageHeight, 96, 96, System.Windows.Media.PixelFormats.Rgb24, null);
                    this.BitsPerPixel = _bitmap.Format.BitsPerPixel;
                    _buffer = new byte[ImageStride * ImageHeight];
                    IsBufferSizeChanged = false;
                }
            );
        }
        /// <summary>
        /// Looks up a string resource. If the lookup fails, it logs the exception through the
        /// client and returns an empty string, so callers always get a non-null string.
        /// </summary>
        private string TryParseResource(string resourceName, string sClass)
        {
            string sReturn = string.Empty;
            try
            {
                sReturn = (string)Application.Current.FindResource(resourceName);
            }
            catch (Exception e)
            {
                mybeamopclient.ManagedLog((int)LogLevel.Error, "[" + sClass + "][TryParseResource]" + e.Message + "\r\n" + e.StackTrace);
            }
            return sReturn;
        }
    }
}
