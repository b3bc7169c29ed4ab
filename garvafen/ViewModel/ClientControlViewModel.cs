/*
 * Backs one device tile: it turns user commands, tray messages and window events into calls on the
 * shared stream-client singleton. It mirrors the resulting connection, stream, mute, layout,
 * remote-view and conferencing state into bindable properties and button image paths. The client
 * answers through its PropertyChanged event, and OnBeamOpModelPropertyChanged filters each notice
 * by UID, ClientID or content id before setting properties here. Those sets raise this object's
 * own PropertyChanged, which OnClientControlViewModelPropertyChanged turns into follow-up steps,
 * such as creating the stream once connected and starting it once created. A 100 ms dispatcher
 * timer follows the shared window while a window, not the desktop, is captured.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Runtime.InteropServices;
using BeamOp;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Threading;
using Newtonsoft.Json;
using garvafen.Model;

namespace garvafen.ViewModel
{
    internal class ClientControlViewModel : ViewModelBase, INotifyPropertyChanged, IDisposable
    {
        #region Private variables

        // Sync object for lock
        private static readonly object _lock = new object();

        // Image used on buttons
        private static readonly string PlayButtonActiveSource     = "/BELVEFEN App;component/Resources/button_play_active.png";
        /// <summary>
        /// Pack paths into the application resources. SetButtonsImageResource and the IsStarted,
        /// IsPaused, Position and IsMuted handlers compare the current active path with these
        /// constants to pick the matching click path. Start_Execute also reads the start button's
        /// active path to tell playing from paused, so every button state needs its own distinct
        /// path.
        /// </summary>
        private static readonly string PauseButtonActiveSource    = "/BELVEFEN App;component/Resources/button_pause_active.png";
        private static readonly string PlayButtonClickSource      = "/BELVEFEN App;component/Resources/button_play_click.png";
        private static readonly string PauseButtonClickSource     = "/BELVEFEN App;component/Resources/button_pause_click.png";
        private static readonly string FScreenButtonActiveSource  = "/BELVEFEN App;component/Resources/button_Fscreen_active.png";
        private static readonly string UFScreenButtonActiveSource = "/BELVEFEN App;component/Resources/button_UFscreen_active.png";
        private static readonly string FScreenButtonClickSource   = "/BELVEFEN App;component/Resources/button_Fscreen_click.png";
        private static readonly string UFScreenButtonClickSource  = "/BELVEFEN App;component/Resources/button_UFscreen_click.png";
        private static readonly string StopButtonActiveSource     = "/BELVEFEN App;component/Resources/button_stop_active.png";
        private static readonly string StopButtonClickSource      = "/BELVEFEN App;component/Resources/button_stop_click.png";
        private static readonly string MuteButtonActiveSource     = "/BELVEFEN App;component/Resources/button_mute_active.png";
        private static readonly string MuteButtonClickSource      = "/BELVEFEN App;component/Resources/button_mute_click.png";
        private static readonly string UnMuteButtonActiveSource   = "/BELVEFEN App;component/Resources/button_unmute_active.png";
        private static readonly string UnMuteButtonClickSource    = "/BELVEFEN App;component/Resources/button_unmute_click.png";
        private static readonly string RViewButtonHoverSource     = "/BELVEFEN App;component/Resources/button_Rview_hover.png";
        private static readonly string RViewButtonActiveSource    = "/BELVEFEN App;component/Resources/button_Rview_active.png";
        private static readonly string WinSharButtonActiveSource  = "/BELVEFEN App;component/Resources/button_window_sharing.png";
        private static readonly string WinSharButtonClickSource   = "/BELVEFEN App;component/Resources/button_window_sharing_click.png";

        /// <summary>
        /// Conferencing button images. The onVCStatusChange notice picks one per reported status,
        /// and a status outside the handled cases falls back to the expired image, as AppVC_Execute
        /// does for unknown states.
        /// </summary>
        private static readonly string VCButtonActiveSource       = "/BELVEFEN App;component/Resources/button_vc_active.png";
        private static readonly string VCButtonInActiveSource     = "/BELVEFEN App;component/Resources/button_vc_inactive.png";
        private static readonly string VCButtonSuspendedSource    = "/BELVEFEN App;component/Resources/button_vc_suspended.png";
        private static readonly string VCButtonLockedSource       = "/BELVEFEN App;component/Resources/button_vc_locked.png";
        private static readonly string VCButtonExpiredSource      = "/BELVEFEN App;component/Resources/button_vc_expired.png";

        // Stream client
        private Model.MyBeamOpClient mybeamopclient;

        // Stream id to direction map
        private Dictionary<uint, ManagedStreamDirection> StreamMap;

        // Timers
        private DispatcherTimer _LoginCodeTimeoutTimer;
        /// <summary>
        /// Calls MonitorWindowHandle every 100 ms through the dispatcher. It is started in the
        /// constructor, stops itself on the first tick that finds WinHandle equal to the desktop,
        /// and is started again when a window becomes the source or when a stream starts while a
        /// window handle is set.
        /// </summary>
        private DispatcherTimer _WindowHwndTimer;

        // Connection Parameter
        private readonly bool _isCancelDisconnect = false;
        // TabView: color mapping parameter
        private garvafen.Model.ConnectTabColor _tabColor;
        /// <summary>
        /// Passed to the window-capture dialog as its banner background through the BkgBrush
        /// message in ShowWindowCaptureWindow, so the dialog matches this tile's tab.
        /// </summary>
        public garvafen.Model.ConnectTabColor TabColor
        {
            get => _tabColor;
            set
            {
                _tabColor = value;
                OnPropertyChanged("TabColor");
            }
        }
        /// <summary>
        /// Name shown for the remote-view source. It is replaced with DeviceName whenever an
        /// incoming stream opens for this session in OnStreamOpened.
        /// </summary>
        private string _rvdevicename = "@";

        // Device manual entry properties
        private string _deviceName;

        // Client Status
        private string _clientStatus;

        // Status Update Text
        private string _statusUpdate = "Standby";

        // Connected Status
        private bool _is_connected = false;

        // Shrink Status
        private bool _is_shrink = false;

        // Casting Status
        private bool _is_started = false;

        // Casting Source Change Status
        private bool _is_source_changed = false;

        // Streaming Create Finished Status
        private bool _is_created = false;

        //// Casting Paused Status
        private bool _is_paused = false;

        // Hide Menu Status
        private bool _is_hide = false;

        // Login Status
        private bool _is_logincode = false;

        // Bookmark Status
        private bool _is_favorite = false;

        // Is Locked
        private bool _is_locked = false;

        // Is Moderator
        private bool _is_moderator = false;

        // Is strict
        private bool _is_strict = false;

        // StartButton Visibility
        private bool _is_start_button_visible = false;

        // Start Button
        private bool _is_start_button_locked = false;

        // EnabledStautus of FullScreen Button
        private bool _is_fullscreen_enabled = false;

        // LoginCodeDialog Result
        private bool _login_code_dlg_result;

        // LoginCode Main Window Status
        string _loginCodeWinStatus = string.Empty;

        // ManagedConnect reason
        private BeamOp.ManagedResults _fail_reason = BeamOp.ManagedResults.eResult_None;

        // Connect Client Fail Reason updated
        private bool _is_fail_reason_updated = false;

        // Login Code Timeout from Wirecast
        private bool _is_login_code_timeout = false;

        // Closing Status
        private bool _is_closing = false;

        // Disconnecting Status
        private bool _disconnecting = false;

        // Disconnecting Fail Status
        private bool _disconnecting_fail = false;

        // Login Code Enable
        private bool _is_logincodewindow_enable = false;

        // Window Minimize status
        private bool _isWindowIconic = false;

        // Device stream started from other side
        private bool _is_repeated = false;

        // UID of repeated device
        private string _repeated_uid = string.Empty;

        // Showlogincode Thread parameter
        Nullable<bool> dialogResult = null;

        // ConnectManualDevice Result
        private int _connect_result = 0;

        // Back to Windowed or Back to Full Screen Status
        IntPtr gfullScrnHandle = IntPtr.Zero;

        // Button Status
        private bool _is_connecting = false;
        /// <summary>
        /// Busy flags behind the Is...ing properties. Start, FullScreen, AddFavorite, WindowCapture
        /// and RemoteView return early while the relevant flag is set, so each flag has to be
        /// cleared on every way out of its operation, or the button ignores presses. Several
        /// handlers clear the backing field directly, which changes the value without raising a
        /// change notice.
        /// </summary>
        private bool _is_starting = false;
        private bool _is_stopping = false;
        private bool _is_creating = false;
        private bool _is_fullscreening = false;

        // remote view 
        private bool _is_remote_view_visible = false;
        private bool _is_remote_view_enabled = false;
        /// <summary>
        /// Set for one second after each accepted RemoteView press by a timer built in
        /// RemoteView_Execute. Presses inside that second are ignored, so quick repeated clicks
        /// cannot create several remote streams.
        /// </summary>
        private bool _is_remote_view_button_pressed = false;

        /// <summary>
        /// Start, full-screen and mute images start out null. The constructor fills the start and
        /// full-screen pair, and the first IsMuted set fills the mute pair through the self-change
        /// handler. Stop, remote-view and window-sharing images keep their constant values, since
        /// SetButtonsImageResource writes back the same constants.
        /// </summary>
        private string _startButtonActiveImageSource;
        private string _startButtonClickImageSource;
        private string _fullscreenButtonActiveImageSource;
        private string _fullscreenButtonClickImageSource;
        private string _muteButtonActiveImageSource;
        private string _muteButtonClickImagesource;
        private string _stopButtonActiveImageSource = StopButtonActiveSource;
        private string _stopButtonClickImageSource  = StopButtonClickSource;
        private string _rviewButtonActiveImageSource = RViewButtonActiveSource;
        private string _rviewButtonHoverImageSource = RViewButtonHoverSource;
        private string _winSharButtonActiveImageSource = WinSharButtonActiveSource;
        private string _winSharButtonClickImageSource = WinSharButtonClickSource;

        // Transmitter screens are blurred
        private bool _is_blur_enable = false;

        // Expand/Collapse additional device menu
        private bool _is_left_menu_show = false;

        // Transmitter Kicked
        private bool _is_kicked = false;
        
        // Disconnect unexpectedly
        private bool _is_abnormal_disconnect = false;

        // appVC related
        private bool _is_maximum_device_reached = false;
        /// <summary>
        /// Looked up once, when the view model is built. Application.FindResource throws if the key
        /// is missing, so construction fails in that case, unlike TryParseResource, which returns
        /// an empty string. The ModerationText setter discards every write.
        /// </summary>
        private string _moderationText = (string)System.Windows.Application.Current.FindResource("STATUS_MOD");

        // Connect Cancel
        private bool _isCancelConnect = false;

        /// <summary>
        /// Starts as the suspended image, matching the Unavailable starting value of _btnVCStatus,
        /// so the conferencing button looks consistent before the first status notice.
        /// </summary>
        private string _vcButtonImageSource = VCButtonSuspendedSource;
        private bool _is_model_201 = false;
        /// <summary>
        /// Guards Dispose(bool) so the detach from the client runs at most once, even when Dispose
        /// is called again or the finalizer runs later.
        /// </summary>
        private bool disposed = false;
        #endregion

        /// <summary>
        /// Conferencing state last reported by onVCStatusChange. That handler can override it to
        /// Expired when the capability date has passed. AppVC_Execute switches on it, and the
        /// settings-page message re-broadcasts the active state only while it is StreamStarted.
        /// </summary>
        public garvafen.Model.VCStatus btnVCStatus
        {
            get => _btnVCStatus;
            set
            {
                _btnVCStatus = value;
                OnPropertyChanged("btnVCStatus");
            }
        }
        #region Public properties

        // Connection Parameter
        public string IpAddrv4 { get; set; }
        public ushort Port { get; set; }
        public string MacAddr { get; set; }
        public string DevName { get; set; }
        public string DeviceNameIgnoreCase { get; set; }
        public bool IsDeviceVisible { get; set; }
        /// <summary>
        /// Number of views in the device layout, from the last OnStreamLayoutChanged. A value of 1
        /// makes every resume ask for full screen and disables the full-screen button. Values above
        /// 1 enable that button while a stream is started.
        /// </summary>
        public uint NumofView { get; set; }
        /// <summary>
        /// Device UID used to match UID-addressed notices and tray messages. OnDeviceUIDChanged
        /// replaces it and MacAddr with the same new value, and the bookmark entry is updated to
        /// match.
        /// </summary>
        public string ClientControlUID { get; set; }
        public string ModelName { get; set; }
        public string ProtoVer { get; set; }
        public bool ManualCreated { get; set; }
        /// <summary>
        /// Session id assigned by OnWillConnectTo and reset to 0 by OnDisconnected. Most notices
        /// are matched against it. A value of 0 means no session, which CloseandReleaseAllStream
        /// and OnSetPinCodeConfig check before acting.
        /// </summary>
        public uint ClientID { get; set; }
        /// <summary>
        /// Device state byte. OnWillConnectTo ignores a session id when this is past connecting,
        /// and OnConnected acts only while it is exactly connecting.
        /// </summary>
        public byte State { get; set; }
        /// <summary>
        /// Status keyword. Its upper-case form is also the resource key for StatusUpdate, e.g.
        /// Connecting looks up CONNECTING. The self-change handler copies non-empty values into the
        /// view's ClientStatus dependency property.
        /// </summary>
        public string ClientStatus
        {
            get => _clientStatus;
            set
            {
                _clientStatus = value;
                OnPropertyChanged("ClientStatus");
            }
        }
        public int IndexOfDev { get; set; }
        public bool IsModel201
        {
            get => _is_model_201;
            set
            {
                _is_model_201 = value;
                OnPropertyChanged("IsModel201");
            }
        }
        public bool RemovedLater { get; set; }
        /// <summary>
        /// Set at the start of a connect attempt and cleared by login, failure, kick, repeat and
        /// disconnect notices. ConnectManualDevice returns at once while it is set, and the
        /// RemoveHandler message reports a failed connect when the tile is removed while it is set.
        /// </summary>
        public InvertableBool IsConnecting
        {
            get => _is_connecting;
            set
            {
                _is_connecting = value;
                OnPropertyChanged("IsConnecting");
            }
        }

        /// <summary>
        /// Set by Start_Execute once the stream is created. It is cleared when the stream starts,
        /// pauses or fails, when the source-change flag drops, or by ChangeContentSource before it
        /// starts again. Start_Execute returns early while it is set.
        /// </summary>
        public InvertableBool IsStarting
        {
            get => _is_starting;
            set
            {
                _is_starting = value;
                OnPropertyChanged("IsStarting");
            }
        }

        /// <summary>
        /// Set by Stop_Execute. The IsStarted and IsPaused handlers clear it through the backing
        /// field, so no change is raised for the clear.
        /// </summary>
        public InvertableBool IsStopping
        {
            get => _is_stopping;
            set
            {
                _is_stopping = value;
                OnPropertyChanged("IsStopping");
            }
        }

        /// <summary>
        /// Set by FullScreen_Execute and cleared only by the Position change handler, so the device
        /// has to report a new layout before the full-screen button accepts another press.
        /// </summary>
        public InvertableBool IsFullScreening
        {
            get => _is_fullscreening;
            set
            {
                _is_fullscreening = value;
                OnPropertyChanged("IsFullScreening");
            }
        }

        /// <summary>
        /// Busy flag shared by stream creation, the window-picker dialog and remote view. While it
        /// is set, Start, FullScreen, AddFavorite, WindowCapture and RemoteView all return without
        /// acting.
        /// </summary>
        public InvertableBool IsCreating
        {
            get => _is_creating;
            set
            {
                _is_creating = value;
                OnPropertyChanged("IsCreating");
            }
        }

        // TabView: Device Name
        public string DeviceName
        {
            get { return _deviceName; }
            set
            {
                _deviceName = value;
                OnPropertyChanged("DeviceName");
            }
        }
        /// <summary>
        /// Device name shown by the remote-view window. It is set from DeviceName when an incoming
        /// stream opens.
        /// </summary>
        public string RVDeviceName
        {
            get { return _rvdevicename; }
            set
            {
                _rvdevicename = value;
                OnPropertyChanged("RVDeviceName");
            }
        }

        // TabView: Content Sharing and Status Info
        public string StatusUpdate
        {
            get { return _statusUpdate; }
            set
            {
                _statusUpdate = value;
                OnPropertyChanged("StatusUpdate");
            }
        }

        // ShowLoginCodeWindow Enable
        public bool IsLoginCodeWindowEnable
        {
            get => _is_logincodewindow_enable;
            set
            {
                _is_logincodewindow_enable = value;
                OnPropertyChanged("IsLoginCodeWindowEnable");
            }
        }

        // Window Handle
        private IntPtr _winhandle = Model.User32.GetDesktopWindow();
        /// <summary>
        /// Window being captured. The desktop handle stands for whole-screen sharing, and code
        /// throughout compares this value with GetDesktopWindow to choose between the screen path
        /// and the window path. It is reset to the desktop whenever the shared window disappears or
        /// a start fails.
        /// </summary>
        public IntPtr WinHandle
        {
            get { return _winhandle; }
            set
            {
                _winhandle = value;
                OnPropertyChanged("WinHandle");
            }
        }

        #region ContentID
        // Streaming Parameter
        private ManagedContentID _cid;
        /// <summary>
        /// Content id of the outgoing stream, set when OnStreamOpened reports the out direction.
        /// cid identifies the session and sid the stream. The Request handlers require both parts
        /// to match before they act.
        /// </summary>
        public ManagedContentID CID
        {
            get { return _cid; }
            set
            {
                _cid = value;
                OnPropertyChanged("CID");
            }
        }
        // remoteview Streaming Parameter
        private ManagedContentID _rvid;
        /// <summary>
        /// Content id of the incoming remote-view stream. It is mirrored in the app-wide
        /// RemoteViewContentID, and both are reset to cid 0 and sid 0, or to this session with sid
        /// 0, when the remote view closes.
        /// </summary>
        public ManagedContentID RVID
        {
            get { return _rvid; }
            set
            {
                _rvid = value;
                OnPropertyChanged("RVID");
            }
        }

        // Request Stream
        private ManagedContentID _request_cid;
        public ManagedContentID RequestCID
        {
            get { return _request_cid; }
            set
            {
                _request_cid = value;
                OnPropertyChanged("RequestCID");
            }
        }

        // Request Stream
        private ManagedPresentationPositon _position;
        /// <summary>
        /// Layout position of this tile's stream on the device. Setting it runs the Position
        /// handler, which swaps the full-screen button images and clears IsFullScreening.
        /// </summary>
        public ManagedPresentationPositon Position
        {
            get { return _position; }
            set
            {
                _position = value;
                OnPropertyChanged("Position");
            }
        }

        // Stream layout
        private ManagedStreamLayoutRect _layout_rect;
        public ManagedStreamLayoutRect LayoutRect
        {
            get { return _layout_rect; }
            set
            {
                _layout_rect = value;
                OnPropertyChanged("LayoutRect");
            }
        }
        #endregion

        /// <summary>
        /// Set when a disconnect begins and cleared by OnDisconnected. While it is set, a stopping
        /// stream shows Disconnecting, and the IsCreated false path waits for the disconnect and
        /// skips the usual cleanup. OnUpdateServerInformations also uses it to retry a failed
        /// disconnect.
        /// </summary>
        public bool Disconnecting
        {
            get => _disconnecting;
            set
            {
                _disconnecting = value;
                OnPropertyChanged("Disconnecting");
            }
        }

        /// <summary>
        /// While true, the self-change handler returns at once, so property sets made during
        /// shutdown run none of the chained follow-up steps.
        /// </summary>
        public bool IsClosing
        {
            get => _is_closing;
            set
            {
                _is_closing = value;
                OnPropertyChanged("IsClosing");
            }
        }

        // Connected Status
        public bool IsConnected
        {
            get => _is_connected;
            set
            {
                _is_connected = value;
                OnPropertyChanged("IsConnected");
            }
        }

        // Shrink Status
        public bool IsShrink
        {
            get => _is_shrink;
            set
            {
                _is_shrink = value;
                OnPropertyChanged("IsShrink");
            }
        }

        // TabView: ManagedConnect reason
        public ManagedResults FailReason
        {
            get => _fail_reason;
            set
            {
                // Raises the change with the old and new value so the FailReason handler can read
                // NewValue from the extended event args. Any value other than None sends the tile
                // back to Standby and closes the login-code dialog.
                ManagedResults oldValue = _fail_reason;
                _fail_reason = value;
                OnPropertyChangedExt(nameof(FailReason), oldValue, value);
            }
        }

        // Casting Status
        public bool IsStarted
        {
            get => _is_started;
            set
            {
                _is_started = value;
                OnPropertyChanged("IsStarted");
            }
        }

        // Casting Source Change Status
        public bool IsSourceChanged
        {
            get => _is_source_changed;
            set
            {
                _is_source_changed = value;
                OnPropertyChanged("IsSourceChanged");
            }
        }

        // Streaming Created Status
        public bool IsCreated
        {
            get => _is_created;
            set
            {
                _is_created = value;
                OnPropertyChanged("IsCreated");
            }
        }

        // Streaming Source Status
        private ManagedStreamSourceType _sharing_type = default(ManagedStreamSourceType);
        public ManagedStreamSourceType StreamSource
        {
            get => _sharing_type;
            set
            {
                // Raised with the old and new value in the same way as FailReason. The handler has
                // an empty case for it, so the change only reaches the bindings.
                ManagedStreamSourceType oldValue = _sharing_type;
                _sharing_type = value;
                OnPropertyChangedExt(nameof(StreamSource), oldValue, value);
            }
        }

        // Mute Audio Status
        private bool _is_muted = false;
        public bool IsMuted
        {
            get => _is_muted;
            set
            {
                _is_muted = value;
                OnPropertyChanged("IsMuted");

                // catchAPPVCMute is armed when conferencing streaming starts. The next IsMuted set
                // consumes it, and in moderator strict mode that set also sends a mute to the
                // device.
                if (catchAPPVCMute)
                {
                    catchAPPVCMute = false;
                    if (IsModerator && IsStrict)
                    {
                        mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_MUTE);
                        // The mute call runs synchronously; Task.FromResult only wraps its return
                        // code and is not awaited.
                        Task.FromResult(mybeamopclient.ManagedMuteStream(CID));
                    }
                }
            }
        }

        // Favorite Status
        public bool IsFavorite
        {
            get => _is_favorite;
            set
            {
                _is_favorite = value;
                OnPropertyChanged("IsFavorite");
            }
        }

        // Login Status
        public bool IsLoginCode
        {
            get => _is_logincode;
            set
            {
                _is_logincode = value;
                OnPropertyChanged("IsLoginCode");
            }
        }

        // Paused Status
        public bool IsPaused
        {
            get => _is_paused;
            set
            {
                _is_paused = value;
                OnPropertyChanged("IsPaused");
            }
        }

        // Hide Status
        public bool IsHide
        {
            get => _is_hide;
            set
            {
                _is_hide = value;
                OnPropertyChanged("IsHide");
            }
        }

        // Stream started from other side and locked in local for mirroring source.
        public bool IsLocked
        {
            get => _is_locked;
            set
            {
                _is_locked = value;
                OnPropertyChanged("IsLocked");
            }

        }

        // Is the device a moderator
        public bool IsModerator
        {
            get => _is_moderator;
            set
            {
                _is_moderator = value;
                OnPropertyChanged("IsModerator");
            }
        }

        // Is the device in strict mode
        public bool IsStrict
        {
            get => _is_strict;
            set
            {
                // Raises only on a real change, so repeated notices carrying the same value do not
                // re-run the strict-mode handler. That handler re-raises three computed properties
                // and may mute the stream.
                if (_is_strict != value)
                {
                    _is_strict = value;
                    OnPropertyChanged("IsStrict");
                }
            }
        }

        // Start Button Visibility
        public bool IsStartButtonVisible
        {
            get => _is_start_button_visible;
            set
            {
                _is_start_button_visible = value;
                OnPropertyChanged("IsStartButtonVisible");
            }
        }

        // Start Button Lock Status
        public InvertableBool IsStartButtonLocked
        {
            // Moderator strict mode overrides the stored value. For example, IsModerator true,
            // IsStrict true and a stored false still read as locked. Otherwise the stored flag is
            // returned.
            get
            {
                if (IsModerator && IsStrict)
                {
                    return true;
                }
                else
                {
                    return _is_start_button_locked;
                }
            }
            set
            {
                // Also raises IsBtnMuteEnabled, because that computed property reads the stored
                // lock field rather than this getter.
                _is_start_button_locked = value;
                OnPropertyChanged("IsStartButtonLocked");
                OnPropertyChanged("IsBtnMuteEnabled");
            }
        }

        // Does device have audio Status
        private bool _HasAudio = true;
        public bool HasAudio
        {
            get => _HasAudio;
            set
            {
                _HasAudio = value;
                OnPropertyChanged("HasAudio");
                OnPropertyChanged("IsBtnMuteEnabled");
            }
        }

        /// <summary>
        /// Computed only. The button is enabled when the device has audio and the stored lock is
        /// clear, and it is off whenever IsModerator and IsStrict are both true. Changes to
        /// HasAudio and IsStartButtonLocked raise it, and so do the IsModerator and IsStrict
        /// handlers.
        /// </summary>
        public bool IsBtnMuteEnabled
        {
            get
            {
                if (IsModerator && IsStrict)
                {
                    // All muted by strict mode (Moderator only)
                    return false;
                }
                return HasAudio && !_is_start_button_locked;
            }
        }

        // FullScreen Button Status
        public bool IsFullScreenEnabled
        {
            get
            {
                // In moderator strict mode full screen is reported off whatever was stored, so the
                // stored flag takes effect again once strict mode ends.
                if (IsModerator && IsStrict)
                {
                    // can't full screen in protector mode
                    return false;
                }
                else
                {
                    return _is_fullscreen_enabled;
                }
            }
            set
            {
                _is_fullscreen_enabled = value;
                OnPropertyChanged("IsFullScreenEnabled");
            }
        }

        // Login Code
        public string LoginCode { get; set; }

        // ManagedConnect reason Port
        public int ConnectResult
        {
            get { return _connect_result; }
            set
            {
                _connect_result = value;
                OnPropertyChanged("ConnectResult");
            }
        }

        // Remote View Enabled
        public bool IsRemoteViewEnabled
        {
            get { return _is_remote_view_enabled; }
            set
            {
                _is_remote_view_enabled = value;
                OnPropertyChanged("IsRemoteViewEnabled");
            }
        }

        /// <summary>
        /// Set together with IsRemoteViewEnabled from the remote-view notices. StopRVStream clears
        /// only this one.
        /// </summary>
        public bool IsRemoteViewVisible
        {
            get { return _is_remote_view_visible; }
            set
            {
                _is_remote_view_visible = value;
                OnPropertyChanged("IsRemoteViewVisible");
            }
        }

        /// <summary>
        /// Mirrors the app-wide blur state received through the BlurStatus message. FullScreen,
        /// AddFavorite and RemoteView do nothing while it is true. Several failure paths send an
        /// unblur only when it is set, so a stale value can leave the UI blurred or skip an unblur.
        /// </summary>
        public bool BlurStatus
        {
            get => _is_blur_enable;
            set
            {
                _is_blur_enable = value;
                OnPropertyChanged("BlurStatus");
            }
        }

        public bool IsLeftMenuShow
        {
            get => _is_left_menu_show;
            set
            {
                _is_left_menu_show = value;
                OnPropertyChanged("IsLeftMenuShow");
            }
        }

        /// <summary>
        /// Set when the device kicks this session or a disconnect is requested. The IsCreated false
        /// path skips its disconnect wait while it is set, and OnDisconnected clears it through the
        /// backing field.
        /// </summary>
        public bool IsKicked
        {
            get => _is_kicked;
            set
            {
                _is_kicked = value;
                OnPropertyChanged("IsKicked");
            }
        }

        /// <summary>
        /// Set by OnClientError. The change handler then disconnects and shows the error, and
        /// ShowAbnormalDisconnectMsg clears it at the end, so the next drop fires again.
        /// </summary>
        public bool IsAbnormalDisconnect
        {
            get => _is_abnormal_disconnect;
            set
            {
                _is_abnormal_disconnect = value;
                OnPropertyChanged("IsAbnormalDisconnect");
            }
        }

        /// <summary>
        /// Set by OnStartStreamFailed. While it is set, the IsCreated false path skips the
        /// disconnect wait and then clears it.
        /// </summary>
        public bool IsMaximumDeviceReached
        {
            get => _is_maximum_device_reached;
            set
            {
                _is_maximum_device_reached = value;
                OnPropertyChanged("IsMaximumDeviceReached");
            }
        }

        // LoginCodeDialog Result
        public bool LoginCodeDlgResult
        {
            get => _login_code_dlg_result;
            set
            {
                _login_code_dlg_result = value;
                OnPropertyChanged("LoginCodeDlgResult");
            }
        }

        // Button Images
        public string StopButtonActiveImageSource
        {
            get => _stopButtonActiveImageSource;
            set
            {
                _stopButtonActiveImageSource = value;
                OnPropertyChanged("StopButtonActiveImageSource");
            }
        }

        public string StopButtonClickImageSource
        {
            get => _stopButtonClickImageSource;
            set
            {
                _stopButtonClickImageSource = value;
                OnPropertyChanged("StopButtonClickImageSource");
            }
        }

        public string RViewButtonActiveImageSource
        {
            get => _rviewButtonActiveImageSource;
            set
            {
                _rviewButtonActiveImageSource = value;
                OnPropertyChanged("RViewButtonActiveImageSource");
            }
        }

        public string RViewButtonHoverImageSource
        {
            get => _rviewButtonHoverImageSource;
            set
            {
                _rviewButtonHoverImageSource = value;
                OnPropertyChanged("RViewButtonHoverImageSource");
            }
        }

        public string WinSharButtonActiveImageSource
        {
            get => _winSharButtonActiveImageSource;
            set
            {
                _winSharButtonActiveImageSource = value;
                OnPropertyChanged("WinSharButtonActiveImageSource");
            }
        }

        public string WinSharButtonClickImageSource
        {
            get => _winSharButtonClickImageSource;
            set
            {
                _winSharButtonClickImageSource = value;
                OnPropertyChanged("WinSharButtonClickImageSource");
            }
        }

        /// <summary>
        /// Start button images. Their active path doubles as the playing or paused state that
        /// Start_Execute reads to decide between pause and resume.
        /// </summary>
        public string StartButtonActiveImageSource
        {
            get => _startButtonActiveImageSource;
            set
            {
                _startButtonActiveImageSource = value;
                OnPropertyChanged("StartButtonActiveImageSource");
            }
        }

        public string StartButtonClickImageSource
        {
            get => _startButtonClickImageSource;
            set
            {
                _startButtonClickImageSource = value;
                OnPropertyChanged("StartButtonClickImageSource");
            }
        }

        public string FullScreenButtonActiveImageSource
        {
            get => _fullscreenButtonActiveImageSource;
            set
            {
                _fullscreenButtonActiveImageSource = value;
                OnPropertyChanged("FullScreenButtonActiveImageSource");
            }
        }

        public string FullScreenButtonClickImageSource
        {
            get => _fullscreenButtonClickImageSource;
            set
            {
                _fullscreenButtonClickImageSource = value;
                OnPropertyChanged("FullScreenButtonClickImageSource");
            }
        }

        public string MuteButtonActiveImageSource
        {
            get => _muteButtonActiveImageSource;
            set
            {
                _muteButtonActiveImageSource = value;
                OnPropertyChanged("MuteButtonActiveImageSource");
            }
        }

        public string MuteButtonClickImageSource
        {
            get => _muteButtonClickImagesource;
            set
            {
                _muteButtonClickImagesource = value;
                OnPropertyChanged("MuteButtonClickImageSource");
            }
        }

        public string ModerationText
        {
            get => _moderationText;
            set
            {
            }
        }
        #endregion

        #region Constructor/Destructor
        
        public ClientControlViewModel()
        {
            // Every tile shares the same client instance and subscribes to its PropertyChanged, so
            // every notice reaches every tile. Each handler case filters by this tile's ids.
            mybeamopclient = Model.MyBeamOpClient.Instance;

            mybeamopclient.PropertyChanged += new PropertyChangedEventHandler(OnBeamOpModelPropertyChanged);
            // Subscribed before any property is set, so the IsMuted assignment below already runs
            // the mute-image case of the self-change handler.
            this.PropertyChanged += new PropertyChangedEventHandler(OnClientControlViewModelPropertyChanged);

            // Load startup set of audio default status
            IsMuted = !Properties.Settings.Default.startup_audio_status;
            // Tray, picker and main-window messages arrive through the MVVM Light default
            // messenger and are dispatched by name in HandleMessage. The RemoveHandler message
            // unregisters this tile.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<Model.NotificationMessage>(this, HandleMessage);

            // Set image for start button.
            this.StartButtonActiveImageSource   = PlayButtonActiveSource;
            this.StartButtonClickImageSource    = PlayButtonClickSource;
            this.FullScreenButtonActiveImageSource = FScreenButtonActiveSource;
            this.FullScreenButtonClickImageSource  = FScreenButtonClickSource;

            // Each tick closes any login-code dialog, records the timeout and stops the timer, so
            // one start produces one tick.
            _LoginCodeTimeoutTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(93)
            };
            _LoginCodeTimeoutTimer.Tick += delegate (object sender, EventArgs args)
            {
                CloseLoginCodeWindow();
                _is_login_code_timeout = true;
                _LoginCodeTimeoutTimer.Stop();
            };

            _WindowHwndTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100) // 0.1s
            };
            _WindowHwndTimer.Tick += delegate (object sender, EventArgs args)
            {
                // BeginInvoke queues the check behind pending dispatcher work instead of running
                // it inside the tick.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    MonitorWindowHandle();
                }));
            };
            // Started at construction while WinHandle is the desktop, so its first tick finds
            // screen sharing and stops the timer until a window is shared.
            _WindowHwndTimer.Start();
            WinHandle = Model.User32.GetDesktopWindow();
            Model.AppTraceSources.Instance.AppSource.WriteLine("desktop handle {0}", WinHandle.ToInt64());

            // When the settings page opens during an active conferencing stream, the active state
            // is broadcast again so the page reflects it.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<Model.StateChangedMessage.SettingPageOpenMessage>(this, (msg) => {
                if (msg.Open && btnVCStatus == Model.VCStatus.StreamStarted)
                {
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new Model.StateChangedMessage.APPVCStateChangedMessage(true));
                }
            });
        }

        /// <summary>
        /// The finalizer passes false, so it only marks the object disposed and never touches the
        /// client or the timers.
        /// </summary>
        ~ClientControlViewModel()
        {
            Dispose(false);
        }
        #endregion

        #region Commands

        // Create commands
        public ICommand ClientControlClosing
        {
            // Each read of a command property builds a new command around the same Execute and
            // CanExecute methods. Every CanExecute here returns true, so buttons are enabled or
            // disabled through the bound flags and early returns instead.
            get
            {
                return new RelayCommand(ClientControlClosing_Execute, ClientControlClosing_CanExecute);
            }
        }

        public ICommand ShrinkConnectedDeviceUI
        {
            get
            {
                return new RelayCommand(ShrinkConnectedDeviceUI_Execute, ShrinkConnectedDeviceUI_CanExecute);
            }
        }

        public ICommand Connect
        {
            get
            {
                return new RelayCommand(Connect_Execute, Connect_CanExecute);
            }
        }

        public ICommand ShowHiddenMenuCmd
        {
            get
            {
                return new RelayCommand(ShowHiddenMenuCmd_Execute, ShowHiddenMenuCmd_CanExecute);
            }
        }

        /// <summary>
        /// Stream buttons use async commands so their awaited delays and follow-up calls run
        /// without blocking the dispatcher; the client calls themselves are synchronous.
        /// </summary>
        public IAsyncCommand Start
        {
            get
            {
                return new AsyncCommand(Start_Execute, Start_CanExecute);
            }
        }

        public IAsyncCommand Stop
        {
            get
            {
                return new AsyncCommand(Stop_Execute, Stop_CanExecute);
            }
        }

        public IAsyncCommand FullScreen
        {
            get
            {
                return new AsyncCommand(FullScreen_Execute, FullScreen_CanExecute);
            }
        }

        public IAsyncCommand Mute
        {
            get
            {
                return new AsyncCommand(Mute_Execute, Mute_CanExecute);
            }
        }

        public IAsyncCommand AddFavorite
        {
            get
            {
                return new AsyncCommand(AddFavoriteExecute, AddFavorite_CanExecute);
            }
        }

        public IAsyncCommand WindowCapture
        {
            get
            {
                return new AsyncCommand(WindowCapture_Execute, WindowCapture_CanExecute);
            }
        }

        public IAsyncCommand RemoteView
        {
            get
            {
                return new AsyncCommand(RemoteView_Execute, RemoteView_CanExecute);
            }
        }

        public IAsyncCommand AppVC
        {
            get
            {
                // The conferencing command is always executable; AppVC_Execute decides by
                // btnVCStatus what, if anything, a press does.
                return new AsyncCommand(AppVC_Execute, () => true);
            }
        }

        #endregion

        #region Custom Methods
        /// <summary>
        /// Blocks the caller until the modal login-code dialog closes. Dispatcher.Invoke runs the
        /// dialog on the UI thread, and result is copied out of the closure. OnSetPinCodeConfig
        /// calls it from a worker task, so the UI stays live while the worker waits.
        /// </summary>
        public bool ShowLoginCodeWindow(string strStatus, string devicename, uint timeout)
        {
            bool result = false;

            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (ThreadStart)delegate ()
            {
                // Move main window to top left instead of center screen
                MoveToView();

                // The main window, if any, becomes the dialog's owner; FirstOrDefault yields null
                // when none is open.
                System.Windows.Window win_main = Application.Current.Windows.Cast<System.Windows.Window>().FirstOrDefault(window => window is Views.MainWindow);

                // The dialog calls OnLoginCodeEntered with the typed code, and that method treats
                // the code @ as giving up. The stored status text and the device's timeout are
                // passed for display.
                Views.LoginCodeDialog win_login_code = new Views.LoginCodeDialog(OnLoginCodeEntered, strStatus, win_main, devicename, timeout);

                // This local shadows the field of the same name. Only a true dialog result counts
                // as success, so false and null both return false.
                Nullable<bool> dialogResult = win_login_code.ShowDialog();
                if (dialogResult is true)
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            });

            return result;
        }

        /// <summary>
        /// Sends the status text only when a login-code dialog is open; with no dialog the update
        /// is dropped.
        /// </summary>
        public void UpdateLoginCodeWindowStatus(string strStatus)
        {
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (ThreadStart)delegate ()
            {
                System.Windows.Window win_login_code = Application.Current.Windows.Cast<System.Windows.Window>().FirstOrDefault(window => window is Views.LoginCodeDialog);
                if (win_login_code != null)
                {
                    SendNotificationMessage(strStatus, "LoginCodeStatusUpdate", Model.NotificationMessage.eMsgType.eString);
                }
            });
        }
        
        /// <summary>
        /// Opens no window itself. It posts the type and text as a tuple under WarningBehavior, and
        /// a listener that handles that message shows the warning.
        /// </summary>
        public void ShowWarningWindow(Model.WarningMsgWinType type, string strMsg)
        {
            var tuple = new Tuple<Model.WarningMsgWinType, string>(type, strMsg);
            SendNotificationMessage(tuple, "WarningBehavior", Model.NotificationMessage.eMsgType.eTuple);
        }

        /// <summary>
        /// Shows the window-picker dialog modally on the UI thread. The chosen window comes back
        /// later through the UpdateCaptWinInfoToClientControl message, and the return value only
        /// reports whether the dialog closed with true.
        /// </summary>
        public bool ShowWindowCaptureWindow()
        {
            bool result = false;
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (ThreadStart)delegate ()
            {
                System.Windows.Window win_main = Application.Current.Windows.Cast<System.Windows.Window>().FirstOrDefault(window => window is Views.MainWindow);
                // WinHandle equal to the desktop opens page 0; any other handle opens page 1, so
                // the dialog starts on the kind of source already in use.
                int pageIndex = WinHandle == Model.User32.GetDesktopWindow() ? 0 : 1;
                var win_window_capture = new Views.WindowCaptureView(win_main, ClientID, this.ClientStatus);
                win_window_capture.SetValue(Views.WindowCaptureView.PageProperty, pageIndex);

                // Set banner background color
                SendNotificationMessage(TabColor, "BkgBrush", Model.NotificationMessage.eMsgType.eInt);

                // Update clientcontrol hwnd info to WindowCaptureView
                Tuple<uint, IntPtr> pWinInfo = new Tuple<uint, IntPtr>(ClientID, WinHandle);
                // Both messages go out before ShowDialog, so the dialog has its color and the
                // current handle when it appears.
                SendNotificationMessage(pWinInfo, "UpdateCaptureHwnd", Model.NotificationMessage.eMsgType.eTuple);

                // This local also shadows the field; a false or null result returns false.
                Nullable<bool> dialogResult = win_window_capture.ShowDialog();
                if (dialogResult is true)
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            });

            return result;
        }

        /// <summary>
        /// Restores a minimized window before focusing it, then stops and replays the capture
        /// source of the outgoing stream. This matches MonitorWindowHandle, which stops the source
        /// while the shared window is minimized.
        /// </summary>
        public void BringWindowToFront(IntPtr hwnd)
        {
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (ThreadStart)delegate ()
            {
                if (Model.User32.IsIconic(hwnd)) //This function determines whether the specified window is minimized (iconic).
                {
                    // SW_RESTORE un-minimizes asynchronously; the focus call and the replay follow
                    // immediately.
                    Model.User32.ShowWindowAsync(new System.Runtime.InteropServices.HandleRef(null, hwnd), Model.User32.SW_RESTORE);
                    Model.User32.SetForegroundWindow(hwnd);
                    // Runs inside Dispatcher.Invoke, so this sleep holds the UI thread for 20 ms
                    // before the source restarts.
                    System.Threading.Thread.Sleep(20);
                    mybeamopclient.ManagedStopSource(CID.sid);
                    mybeamopclient.ManagedPlaySource(CID.sid);
                }
                else
                {
                    Model.User32.SetForegroundWindow(hwnd);
                }
            });
        }
        /// <summary>
        /// Returns whether any open window is named WarningWin or WarningWinWithCancel. The
        /// delegate runs on the UI thread at normal priority, and its boxed bool is cast back here.
        /// </summary>
        public bool CheckWarningWindowOpen()
        {
            object result = null;
            result = Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                (MyDelegate)delegate()
                {
                    Task.Delay(250);
                    // Matches by window Name, so this works whatever class the warning windows
                    // use.
                    System.Windows.Window win_warning = Application.Current.Windows.Cast<System.Windows.Window>().FirstOrDefault(window => "WarningWin".Equals(window.Name) || "WarningWinWithCancel".Equals(window.Name));
                    if (win_warning == null)
                    {
                       return false;
                    }
                    else
                    {

                        return true;
                    }
                });
          
            return (bool)result;
        }
        /// <summary>
        /// Reuses the single remote-view window if one exists, otherwise builds one with a fresh
        /// view model. Either way it is retargeted to the given name and this ClientID and then
        /// shown.
        /// </summary>
        public void ShowRemoteViewWindow(string name)
        {
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (ThreadStart)delegate ()
            {
                Views.RemoteViewWindow win_remote = Application.Current.Windows.OfType<Views.RemoteViewWindow>().FirstOrDefault();
                if (win_remote == null)
                {
                    // If there's no remote view window exist, create it
                    RemoteViewWindowViewModel remoteview_vm = new RemoteViewWindowViewModel();
                    remoteview_vm.Initialize(name, 0, 0);
                    win_remote = new Views.RemoteViewWindow(remoteview_vm);
                }
                // Retargeting happens on every call, so showing the window for a second device
                // switches the existing window rather than opening another.
                win_remote.UpdateRVInfo(name, this.ClientID);
                win_remote.Show();
            });
        }

        /// <summary>
        /// True while any login-code dialog is open, whichever tile opened it.
        /// </summary>
        public bool FindLoginCodeWindow()
        {
            bool bRet = false;

            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (ThreadStart)delegate ()
            {
                System.Windows.Window win_login_code = Application.Current.Windows.Cast<System.Windows.Window>().FirstOrDefault(window => window is Views.LoginCodeDialog);
                if (win_login_code == null)
                {
                    bRet = false;
                }
                else
                {
                    bRet = true;
                }
            });

            return bRet;
        }

        /// <summary>
        /// True while any remote-view window is open, whichever device it shows.
        /// </summary>
        public bool FindRemoteViewWindow()
        {
            bool bRet = false;

            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (ThreadStart)delegate ()
            {
                System.Windows.Window win_rview = Application.Current.Windows.Cast<System.Windows.Window>().FirstOrDefault(window => window is Views.RemoteViewWindow);
                if (win_rview == null)
                {
                    bRet = false;
                }
                else
                {
                    bRet = true;
                }
            });

            return bRet;
        }

        /// <summary>
        /// Closes the window-picker dialog only when it was opened for this ClientID, so another
        /// tile's picker stays open.
        /// </summary>
        public void CloseContentSharingWindow()
        {
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (ThreadStart)delegate ()
            {
                System.Windows.Window win_window_capture = Application.Current.Windows.Cast<System.Windows.Window>().FirstOrDefault(window => window is Views.WindowCaptureView);
                if (win_window_capture != null)
                {
                    // The dialog's ClientID dependency property holds a uint; the cast unboxes it.
                    uint cid = (uint)win_window_capture.GetValue(Views.WindowCaptureView.ClientIDProperty);
                    if (cid == this.ClientID)
                    {
                        win_window_capture.Close();
                    }
                }
            });
        }

        /// <summary>
        /// Closes the first remote-view window found without checking its device;
        /// ShowAbnormalDisconnectMsg checks RemoteViewContentID before calling it.
        /// </summary>
        public void CloseRemoteViewWindow()
        {
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (ThreadStart)delegate ()
            {
                System.Windows.Window win_remote = Application.Current.Windows.Cast<System.Windows.Window>().FirstOrDefault(window => window is Views.RemoteViewWindow);
                if (win_remote != null)
                {
                    win_remote.Close();
                }
                
            });
        }

        /// <summary>
        /// Closes any open login-code dialog. The IsLoginCodeWindowEnable handler and the timeout
        /// timer call it.
        /// </summary>
        public void CloseLoginCodeWindow()
        {
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (ThreadStart)delegate ()
            {
                System.Windows.Window win_login_code = Application.Current.Windows.Cast<System.Windows.Window>().FirstOrDefault(window => window is Views.LoginCodeDialog);
                if (win_login_code != null)
                {
                    win_login_code.Close();
                }
            });
        }

        /// <summary>
        /// Connects to an address typed by the user. It refuses when the connect list is full;
        /// otherwise it resets the failure state, shows Connecting and asks the client to connect
        /// with the IP as both address and UID. The outcome arrives later through notices, which
        /// clear IsConnecting.
        /// </summary>
        public void ConnectManualDevice(string ip, ushort port, string macaddr)
        {
            // Connect to host and start presenting
            if (IsConnecting) return;
            // Set before the full-list check, so the early return below has to clear it again.
            IsConnecting = true;
            IsAbnormalDisconnect = false;
            // Blurs the UI for the whole attempt; each failure path here and the login notices
            // send the matching unblur.
            SendBlurMsg(true);

            if (!this.IsConnected)
            {
                // Checking the number of ConnectList
                if (Model.AppSettings.Instance.ConnectList.Count() == Model.AppSettings.MaxConnectCount)
                {
                    // A count equal to the maximum means no slot is free. The blur and the busy
                    // flag are undone before returning, so the tile stays usable.
                    this.ShowWarningWindow(Model.WarningMsgWinType.Warning, TryParseResource("ONE2MANY_MAXIMUM_ERROR", "ConnectManualDevice"));
                    if (this.BlurStatus)
                    {
                        this.SendBlurMsg(false);
                    }
                    IsConnecting = false;
                    return;
                }

                Disconnecting = false;
                IsShrink = false;

                // The host name shown on the device is the configured display name or, when that
                // is empty, the signed-in account name. Connect_Execute, OnLoginCodeEntered and
                // OnSetPinCodeConfig use the same rule.
                string hostname = Properties.Settings.Default.displayedname;
                if (string.IsNullOrEmpty(hostname))
                {
                    hostname = Model.GetAccountFullName.GetUserNameFromWTS();
                }

                // Cleared before connecting, so the FailReason handler and later checks see only
                // results from this attempt.
                FailReason = ManagedResults.eResult_None;
                _is_fail_reason_updated = false;
                ConnectResult = 0;
                ClientStatus = "Connecting";
                // Connecting upper-cased is the resource key CONNECTING. A missing key leaves
                // StatusUpdate empty and logs the lookup error.
                StatusUpdate = TryParseResource(this.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "ConnectManualDevice");

                if (mybeamopclient != null)
                {
                    // The operation log entry goes out before the connect call.
                    mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_CONNECT);
                    // ip address
                    mybeamopclient.ManagedConnect(ip, port, hostname, ip);
                }
            }
        }
        #endregion

        #region Support Methods
        /// <summary>
        /// Begins a disconnect when the device requests one. It hides the start button and shows
        /// Disconnecting, and it calls disconnect only when a session id exists and the tile is
        /// connected. Streams are cleaned up by the notices that follow.
        /// </summary>
        public void CloseandReleaseAllStream(bool iskicked = false)
        {
            if (mybeamopclient != null)
            {
                Disconnecting = true;
                IsStartButtonVisible = false;
                this.ClientStatus = "Disconnecting";
                this.StatusUpdate = TryParseResource(this.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "CloseandReleaseAllStream");
                // ClientID 0 means no session was assigned, so there is nothing to disconnect.
                if (this.ClientID != 0)
                {
                    if (this.IsConnected)
                    {
                        mybeamopclient.ManagedDisconnect(this.ClientControlUID, this.ClientID);
                    }
                }
            }
        }

        /// <summary>
        /// Closes the given remote-view stream through the client; RemoteViewContentID is left for
        /// the caller to reset.
        /// </summary>
        public void CloseRemoteViewStream(ManagedContentID rvid)
        {
            if (mybeamopclient != null)
            {
                mybeamopclient.ManagedCloseStream(rvid);
            }
        }
        /// <summary>
        /// Detaches this tile from the shared client and stops the window monitor. Setting
        /// mybeamopclient to null makes later notices and most commands return early. A second call
        /// finds the client null and does nothing.
        /// </summary>
        public void ClientControlClosing_Execute()
        {
            if (mybeamopclient != null)
            {
                // A new delegate for the same target and method compares equal to the one added in
                // the constructor, so this removes that handler.
                mybeamopclient.PropertyChanged -= new PropertyChangedEventHandler(OnBeamOpModelPropertyChanged);
                mybeamopclient = null;
                // Stopped here so MonitorWindowHandle, which calls the client, no longer ticks
                // after the detach.
                _WindowHwndTimer.Stop();

                // clear stream dictionary
                if (StreamMap != null)
                {
                    StreamMap.Clear();
                }
            }
        }

        public bool ClientControlClosing_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Toggles the compact view only while connected; when not connected it forces the full
        /// view.
        /// </summary>
        public void ShrinkConnectedDeviceUI_Execute()
        {
            if (IsConnected)
            {
                IsShrink = ! IsShrink;
            }
            else
            {
                IsShrink = false;
            }
        }

        public bool ShrinkConnectedDeviceUI_CanExecute()
        {
            return true;
        }
        public Model.ProtoVerCompare ComparewithDeviceProtoVer(string dll_ver_major)
        {
            // The pattern is anchored only at the end, so it checks that the version ends in four
            // numeric parts.
            Regex ver_reg = new Regex(@"(\d+)\.(\d+)\.(\d+)\.(\d+)$");
            Model.ProtoVerCompare ret = Model.ProtoVerCompare.INFO_MISSED;
            string remote_ver_major = string.Empty;
            if (ProtoVer == null)
            {
                return ret;
            }
            if (ver_reg.IsMatch(ProtoVer))
            {
                remote_ver_major = ProtoVer.Split('.')[0];
            }
            else 
            {
                return ret;
            }

            // Convert.ToInt32 throws FormatException for a non-numeric dll_ver_major.
            int num_remote = Convert.ToInt32(remote_ver_major);
            int num_dll = Convert.ToInt32(dll_ver_major);

            if (num_remote > num_dll)
            {
                ret = Model.ProtoVerCompare.UPDATE_APP;
            }
            else if (num_remote < num_dll)
            {
                ret = Model.ProtoVerCompare.UPDATE_WPS;
            }
            else if (num_remote == num_dll)
            {
                ret = Model.ProtoVerCompare.OK;
            }
            return ret;
        }

        // Message from connector buttom
        public void Connect_Execute()
        {
            // Connect button toggle. When not connected, it prepares and starts a connect the same
            // way ConnectManualDevice does. When connected, it closes this session's remote view,
            // points the source back at the desktop and disconnects on a worker task. The cancel
            // flag is cleared first, because OnClientError ignores errors while it is set.
            IsAbnormalDisconnect = false;
            _isCancelConnect = false;
            SendBlurMsg(true);

            if (!IsConnected)
            {
                IsConnecting = true;

                // A full connect list blocks the attempt; the blur and busy flag are undone so the
                // tile stays usable.
                if (Model.AppSettings.Instance.ConnectList.Count() == Model.AppSettings.MaxConnectCount)
                {
                    ShowWarningWindow(Model.WarningMsgWinType.Warning, TryParseResource("ONE2MANY_MAXIMUM_ERROR", "Connect_Execute"));
                    if (this.BlurStatus)
                    {
                        this.SendBlurMsg(false);
                    }
                    IsConnecting = false;
                    return;
                }

                string ip_addr = IpAddrv4;
                ushort port = Port;
                string macaddr = MacAddr;
                string ctrluid = ClientControlUID;

                // Flags from a previous session are reset so the IsCreated and IsStarted handlers
                // take the connecting paths.
                Disconnecting = false;
                IsShrink = false;
                _isCancelConnect = false;

                // Get user name from windows.
                string hostname = Properties.Settings.Default.displayedname;
                if (string.IsNullOrEmpty(hostname))
                {
                    hostname = Model.GetAccountFullName.GetUserNameFromWTS();
                }

                // Failure state is cleared so only this attempt's results are acted on.
                FailReason = ManagedResults.eResult_None;
                _is_fail_reason_updated = false;
                ConnectResult = 0;
                ClientStatus = "Connecting";
                StatusUpdate = TryParseResource(this.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "Connect_Execute");

                if (mybeamopclient != null)
                {
                    mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_CONNECT);
                    // ip address
                    if (ManualCreated && macaddr =="")
                    {
                        // A manually added device without a MAC uses its IP as the UID. All others
                        // pass ClientControlUID, which later UID-addressed notices are matched
                        // against.
                        mybeamopclient.ManagedConnect(ip_addr, port, hostname, ip_addr);
                    }
                    else
                    {
                        mybeamopclient.ManagedConnect(ip_addr, port, hostname, ctrluid);
                    }
                }
            }
            else
            {
                // Operation is required to disconnect from the device.
                Disconnecting = true;
                // Hidden at once so the user cannot start the stream while the disconnect is in
                // flight.
                IsStartButtonVisible = false;
                this.ClientStatus = "Disconnecting";
                this.StatusUpdate = TryParseResource(this.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "Connect_Execute");
                FailReason = ManagedResults.eResult_None;

                // Disconnect to close paired stream in advance
                if (Model.AppSettings.Instance.RemoteViewContentID.cid == this.ClientID)
                {
                    // This session's remote-view stream is closed before the disconnect, and an
                    // open remote-view window is told the stream stopped.
                    CloseRemoteViewStream(Model.AppSettings.Instance.RemoteViewContentID);

                    if (FindRemoteViewWindow())
                    {
                        SendNotificationMessage(true, "StopRVStreamUnexpected",
                            Model.NotificationMessage.eMsgType.eBoolean);
                    }
                }

                // The source is stopped and retargeted to the desktop, so a reconnect starts from
                // screen sharing rather than the last window.
                mybeamopclient.ManagedStopSource(CID.sid);
                WinHandle = Model.User32.GetDesktopWindow();
                mybeamopclient.ManagedChangeTargetWindow(WinHandle, CID.sid);
                // Setting it raises the extended change with old and new values.
                StreamSource = ManagedStreamSourceType.Screen_Sharing;

                // Reset before the worker runs. A nonzero disconnect result sets it, and
                // OnUpdateServerInformations then retries the disconnect while Disconnecting is
                // still set.
                _disconnecting_fail = false;
                mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_DISCONNECT);
                // The disconnect runs off the calling thread. The task is not awaited, so the
                // method returns while the call is in flight, and OnDisconnected finishes the
                // state reset.
                Task task = Task.Factory.StartNew(() =>
                {
                    int ret = mybeamopclient.ManagedDisconnect(this.ClientControlUID, this.ClientID);
                    if (ret != 0)
                    {
                        _disconnecting_fail = true;
                    }
                });
            }
        }

        public bool Connect_CanExecute()
        {
            return true;
        }

        public void ShowHiddenMenuCmd_Execute()
        {
            IsLeftMenuShow = !IsLeftMenuShow;
        }

        public bool ShowHiddenMenuCmd_CanExecute()
        {
            return true;
        }

        // wait stream created in Start()
        public async Task WaitStreamIsCreated()
        {
            // Polls IsCreated every 50 ms up to 20 times, so it waits at most about one second. It
            // returns quietly when the stream is still not created, and the caller then reads
            // IsCreated.
            int timeout = 20;
            while (!IsCreated && timeout > 0)
            {
                await Task.Delay(50);
                if (IsCreated)
                {
                    break;
                }
                timeout--;
            }
        }

        /// <summary>
        /// Start button handler with four cases. If needed it creates the stream and then starts
        /// it. After a source change it resumes and restores the layout. On a started stream it
        /// toggles pause and resume, reading the state from the button image. A resume asks for
        /// full screen when the layout has one view or the stream is already full screen; otherwise
        /// the device chooses the layout.
        /// </summary>
        public async Task Start_Execute()
        {
            // Presses are ignored while a create or start is already in flight.
            if (IsCreating || IsStarting)
            {
                return;
            }

            if (mybeamopclient != null)
            {
                if (!IsCreated)
                {
                    // Screen sharing first requests source metadata for the desktop. A nonzero
                    // code is shown in START_STREAM_FAILED and no stream is created.
                    if (WinHandle.ToInt64() == Model.User32.GetDesktopWindow().ToInt64())
                    {
                        int ret = WaitGetMetadata(WinHandle);
                        if (ret != 0)
                        {
                            ShowWarningWindow(Model.WarningMsgWinType.Warning, string.Format(TryParseResource("START_STREAM_FAILED", "Start_Execute"), ret));
                            IsStarting = false;
                            IsCreating = false;
                            return;
                        }
                    }
                    // DefaultCaptureCmd is async void and returns at its first await, so the wait
                    // below polls for OnStreamOpened to set IsCreated.
                    DefaultCaptureCmd();
                    await WaitStreamIsCreated();
                }

                // Nothing starts while the stream is still not created, so a later press may try again.
                IsStarting = IsCreated;

                // First start. A minimized shared window is restored and a vanished one falls back
                // to the desktop; then the source is retargeted and the stream started. IsStarted
                // is set later by OnStreamStarted, not here.
                if (!IsStarted && IsCreated) 
                {
                    if (WinHandle.ToInt64() != Model.User32.GetDesktopWindow().ToInt64())
                    {
                        if (Model.User32.IsIconic(WinHandle))
                        {
                            BringWindowToFront(WinHandle);
                        }
                    }

                    // IsWindow false means the handle was destroyed, so capture falls back to the
                    // whole desktop.
                    if (!Model.User32.IsWindow(WinHandle))
                    {
                        WinHandle = Model.User32.GetDesktopWindow();
                    }
                    Model.User32.SetForegroundWindow(WinHandle);              
                    // The source is stopped before retargeting and is started again by the stream
                    // start.
                    mybeamopclient.ManagedStopSource(CID.sid);
                    mybeamopclient.ManagedChangeTargetWindow(WinHandle, CID.sid);
                    mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_PLAY);
                    // The client call is synchronous; Task.FromResult only wraps its return code,
                    // so this await completes at once.
                    await Task.FromResult(mybeamopclient.ManagedStartStream(1, CID));
                }
                else if (IsStarted && IsSourceChanged)
                {
                    // After a source change on a running stream, a paused stream is resumed and a
                    // hidden layout is reset to auto; then the change flag is cleared, which also
                    // clears IsStarting.
                    if (IsPaused)
                    {

                        // NumofView 1 or a full-screen position resumes in full screen. For
                        // example, two views in auto layout resume with no position, so the device
                        // keeps its own layout.
                        if (NumofView == 1 || Position == ManagedPresentationPositon.eStreamLayoutPositionFullScreen)
                        {
                            // resume action from full screen to full screen
                            mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_RESUME);
                            await Task.FromResult(mybeamopclient.ManagedResumeStream(CID, (int)ManagedStreamLayoutPosition.eStreamLayoutPositionFullScreen));
                        }
                        else
                        {
                            mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_RESUME);
                            await Task.FromResult(mybeamopclient.ManagedResumeStream(CID, null));
                        }
                    }

                    // In a hidden layout the capture source was paused by the layout handler;
                    // asking for auto layout brings the menu back.
                    if (IsHide)
                    {
                        // Menu set to not show, reset to show all menu back
                        mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_AUTO_LAYOUT);
                        await Task.FromResult(mybeamopclient.ManagedSetStreamAutoLayout(CID.cid, CID.sid));
                    }
                    // Clearing the flag runs the IsSourceChanged handler, which clears IsStarting.
                    IsSourceChanged = false;

                }
                else if (IsStarted)
                {
                    // On a running stream the active image holds the state. The pause image means
                    // playing, so a press pauses; the play image means paused, so a press resumes.
                    // The IsStarted and IsPaused handlers keep the image in step with the device.
                    if (StartButtonActiveImageSource == PauseButtonActiveSource)
                    {
                        // Pause Stream
                        mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_PAUSE);
                        await Task.FromResult(mybeamopclient.ManagedPauseStream(CID));                       
                    }
                    else if (StartButtonActiveImageSource == PlayButtonActiveSource)
                    {
                        // Move on recover, no source changing
                        if (!IsSourceChanged)
                        {
                            // Resume Stream
                            if (NumofView == 1 || Position == ManagedPresentationPositon.eStreamLayoutPositionFullScreen)
                            {
                                mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_RESUME);
                                await Task.FromResult(mybeamopclient.ManagedResumeStream(CID, (int)ManagedStreamLayoutPosition.eStreamLayoutPositionFullScreen));
                            }
                            else
                            {
                                mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_RESUME);
                                await Task.FromResult(mybeamopclient.ManagedResumeStream(CID, null));
                            }
                        }
                        else
                        {
                            // When the source changed to a window, replaying the source is enough.
                            // If that fails, the stream is stopped, the busy flags cleared and the
                            // handle reset to the desktop before the warning.
                            if (WinHandle != Model.User32.GetDesktopWindow() && IsSourceChanged)
                            {
                                // change to window sharing or switch window sharing window
                                int iRet = mybeamopclient.ManagedPlaySource(CID.sid);
                                if (iRet != 0)
                                {
                                    mybeamopclient.ManagedStopStream(CID);
                                    IsCreating = false;
                                    IsStarting = false;
                                    WinHandle = Model.User32.GetDesktopWindow();
                                    // The warning is posted from a separate task, and the failure
                                    // path returns without a resume.
                                    await Task.Factory.StartNew(() => {
                                        ShowWarningWindow(Model.WarningMsgWinType.Warning, string.Format(TryParseResource("START_STREAM_FAILED", "Start_Execute"), iRet));
                                    });
                                    return;
                                }
                            }
                            else
                            {
                                if (NumofView == 1 || Position == ManagedPresentationPositon.eStreamLayoutPositionFullScreen)
                                {
                                    // resume action from full screen to full screen
                                    mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_RESUME);
                                    await Task.FromResult(mybeamopclient.ManagedResumeStream(CID, (int)ManagedStreamLayoutPosition.eStreamLayoutPositionFullScreen));
                                }
                                else
                                {
                                    mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_RESUME);
                                    await Task.FromResult(mybeamopclient.ManagedResumeStream(CID, null));
                                }
                            }
                        }                       
                    }
                }
            }
        }

        public bool Start_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Stops a started stream and resets a hidden layout. IsStarted clears only when
        /// OnStreamStopped arrives. The window monitor stops when a window was shared.
        /// </summary>
        public async Task Stop_Execute()
        {
            IsStopping = true;

            if (mybeamopclient != null)
            {
                // Only a started stream is stopped; otherwise the press only sets IsStopping.
                if (IsStarted)
                {
                    {
                        mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_STOP);
                        await Task.FromResult(mybeamopclient.ManagedStopStream(CID));

                        if (IsHide)
                        {
                            // Menu was set to not show, reset to show all menu back
                            mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_AUTO_LAYOUT);
                            await Task.FromResult(mybeamopclient.ManagedSetStreamAutoLayout(ClientID, CID.sid));
                        }

                        //  if screen capture, don't need to create new stream
                        if (WinHandle != Model.User32.GetDesktopWindow())
                        {
                            // With a window source the monitor is stopped, since nothing is
                            // streamed until the next start restarts it through OnStreamStarted.
                            if (_WindowHwndTimer.IsEnabled)
                            {
                                _WindowHwndTimer.Stop();
                            }
                        }

                    }
                }
            }
        }

        public bool Stop_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Toggles the device layout: a stream not in full screen asks for full screen, a
        /// full-screen one asks for auto layout. The busy flag clears in the Position handler when
        /// the device reports the new layout.
        /// </summary>
        public async Task FullScreen_Execute()
        {
            // Ignored while a create or a previous toggle is in flight, or while the UI is
            // blurred.
            if (IsCreating || IsFullScreening || BlurStatus == true)
            {
                return;
            }

            IsFullScreening = true;

            if (mybeamopclient != null)
            {
                if (IsStarted)
                {
                    // The choice is made from the last reported Position, not from the button
                    // image.
                    if (Position != ManagedPresentationPositon.eStreamLayoutPositionFullScreen)
                    {
                        mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_FULLSCREEN);
                        await Task.FromResult(mybeamopclient.ManagedSetStreamFullScreen(CID.cid, CID.sid));
                    }
                    else
                    {
                        mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_AUTO_LAYOUT);
                        await Task.FromResult(mybeamopclient.ManagedSetStreamAutoLayout(CID.cid, CID.sid));
                    }
                }
            }
        }

        public bool FullScreen_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Sends the opposite of the current mute flag. IsMuted flips only when OnStreamMuted or
        /// OnStreamUnmuted arrives, so the button always shows the device's reported state. The
        /// tray mute and unmute items both call this toggle.
        /// </summary>
        public async Task Mute_Execute()
        {
            if (IsMuted)
            {
                mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_UNMUTE);
                await Task.FromResult(mybeamopclient.ManagedUnmuteStream(CID));
            }
            else
            {
                mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_MUTE);
                await Task.FromResult(mybeamopclient.ManagedMuteStream(CID));
            }
        }

        public bool Mute_CanExecute()
        {
            return true;
        }

        // TabView: Favorite
        public async Task AddFavoriteExecute()
        {
            // Toggles the bookmark for this MAC. An existing entry is removed; otherwise a new
            // entry with MAC, IP and name is added. The list is written back through the Bookmark
            // property, the device list is asked to re-sort and the device is told. An
            // unbookmarked device that is offline and not in the connect list is removed from the
            // list.
            if (IsCreating || BlurStatus == true)
            {
                return;
            }
            List<string> connectlist = Model.AppSettings.Instance.ConnectList;

            // FindIndex returns -1 when the MAC is not bookmarked, which selects the add branch.
            int index = mybeamopclient.Bookmark.BookmarkList.FindIndex(item => item.MAC == this.MacAddr);
            if (index != -1)
            {
                this.IsFavorite = false;
                Model.Bookmark bookmark = mybeamopclient.Bookmark;
                bookmark.BookmarkList.RemoveAt(index);
                // The changed list is assigned back through the singleton's Bookmark property, so
                // its setter sees the change rather than only the mutated list.
                Model.MyBeamOpClient.Instance.Bookmark = bookmark;
                await Task.Run(async () =>
                {
                    await Task.Delay(10);

                    // The short delay lets the bookmark assignment finish before the sort request
                    // is sent from the pool thread.
                    SendNotificationMessage(true, "SortDeviceList", Model.NotificationMessage.eMsgType.eBoolean);
                });
                if (mybeamopclient != null)
                {
                    mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_DEVICE_UNBOOKMARK);
                    await Task.Factory.StartNew(() => mybeamopclient.ManagedUnBookmark(this.ClientControlUID));
                }

                // Only a device that is neither in the connect list nor online is dropped, e.g. an
                // offline entry kept only as a bookmark.
                if (!connectlist.Exists(x => x == this.MacAddr))
                {
                    if (ClientStatus == "Offline")
                    {
                        SendNotificationMessage(this.ClientControlUID, "RemoveDeviceByUID", Model.NotificationMessage.eMsgType.eString);
                    }
                }
            }
            else
            {
                this.IsFavorite = true;
                // The new entry takes the current IP and display name, so later renames reach it
                // only through OnDeviceUIDChanged or a new bookmark.
                Model.DeviceInfo info = new Model.DeviceInfo { MAC = this.MacAddr, IP = this.IpAddrv4, NAME = this.DeviceName };
                Model.Bookmark bookmark = mybeamopclient.Bookmark;
                bookmark.BookmarkList.Add(info);
                Model.MyBeamOpClient.Instance.Bookmark = bookmark;
                await Task.Run(() =>
                {
                    Task.Delay(10);
                    SendNotificationMessage(true, "SortDeviceList", Model.NotificationMessage.eMsgType.eBoolean);
                });

                if (mybeamopclient != null)
                {
                    mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_DEVICE_BOOKMARK);
                    await Task.Factory.StartNew(() => mybeamopclient.ManagedBookmark(this.ClientControlUID));
                }
            }
        }

        public bool AddFavorite_CanExecute()
        {
            return true;
        }

        // TabView: Content Sharing
        public async void DefaultCaptureCmd()
        {
            // Creates the outgoing stream once connected. The desktop handle gets metadata and
            // then a SCREEN stream. Any other handle gets its capture properties and a WINDOW
            // stream of that size, or switches to the desktop through ChangeContentSource when the
            // window cannot be captured. Callers cannot await it; completion shows up as
            // OnStreamOpened setting IsCreated.
            if (mybeamopclient != null)
            {
                if (IsConnected && !IsCreated)
                {
                    await Task.Run(async () =>
                    {
                        // Runs on a pool thread through Task.Run, so the client calls here do not
                        // block the UI.
                        if (WinHandle.ToInt64() == Model.User32.GetDesktopWindow().ToInt64())
                        {
                            Model.AppTraceSources.Instance.AppSource.WriteLine(" Command: ScreenCapture, screen");
                            int iRet = WaitGetMetadata(WinHandle);
                            if (iRet != 0)
                            {
                                await Task.Factory.StartNew(() => {
                                    ShowWarningWindow(Model.WarningMsgWinType.Warning, string.Format(TryParseResource("START_STREAM_FAILED", "DefaultCaptureCmd"), iRet));
                                    IsCreated = false;
                                });
                            }
                            else
                            {
                                StreamSource = ManagedStreamSourceType.Screen_Sharing;
                                CreateStream("SCREEN", true);
                            }
                        }
                        else
                        {
                            // StreamSource is set before the capture check, so a failed check
                            // still reports window sharing until ChangeContentSource changes it.
                            StreamSource = ManagedStreamSourceType.Window_Sharing;
                            WindowCaptureProperty winprop = new WindowCaptureProperty();
                            winprop.hwnd = WinHandle;
                            WindowCaptureProperty captureProp = new WindowCaptureProperty();
                            captureProp.hwnd = WinHandle;

                            // CreateWindowSharingStream later reads the window's pixel size from
                            // winprop.
                            bool bRet = mybeamopclient.ManagedGetCaptureWindowProperty(WinHandle, winprop, captureProp);
                            if (bRet)
                            {
                                await Task.FromResult(CreateWindowSharingStream("WINDOW", winprop, false));
                            }
                            else
                            {
                                // An uncapturable window falls back to the desktop, and
                                // ChangeContentSource then creates a screen stream and runs
                                // Start_Execute.
                                await ChangeContentSource(Model.User32.GetDesktopWindow());
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Opens the window picker from a worker task, which blocks on the modal dialog through
        /// Dispatcher.Invoke. IsCreating stays set until the dialog closes, so the other stream
        /// buttons stay inert meanwhile.
        /// </summary>
        public async Task WindowCapture_Execute()
        {
            if (IsCreating)
            {
                return;
            }
            IsCreating = true;

            if (mybeamopclient != null)
            {
                mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_SHARE_WINDOW_SHOW);
                // Awaiting the task keeps the busy flag set for the dialog's lifetime.
                await Task.Factory.StartNew(() => this.ShowWindowCaptureWindow());
            }

            IsCreating = false;
        }

        public bool WindowCapture_CanExecute()
        {
            return true;
        }

        // Remote View
        public async Task RemoteView_Execute()
        {
            // The press is logged before any guard, so ignored presses are logged too.
            if (mybeamopclient != null)
            {
                mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_REMOTE_VIEW);
            }

            if ((IsCreating || BlurStatus == true))
                return;

            if (_is_remote_view_button_pressed)
            {
                return;
            }

            // A one-second timer clears the press flag, so only the first press within that second
            // proceeds. A new timer is built for each accepted press.
            DispatcherTimer _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += delegate (object sender, EventArgs args)
            {
                _is_remote_view_button_pressed = false;
                _timer.Stop();
            };
            _timer.Start();

            _is_remote_view_button_pressed = true;

            IsCreating = true;
            // A remote view of this session with a live stream and an open window is left as it
            // is.
            if (Model.AppSettings.Instance.RemoteViewContentID.cid == ClientID && Model.AppSettings.Instance.RemoteViewContentID.sid != 0 && FindRemoteViewWindow())
            {
                IsCreating = false;
                return;
            }

            if (mybeamopclient != null)
            {
                // Other device has remoteview open and server closed it, but didnt close streams on this device
                if (Model.AppSettings.Instance.RemoteViewContentID.cid != 0 || Model.AppSettings.Instance.RemoteViewContentID.sid != 0)
                {
                    // A remote view of another session still recorded app-wide is announced as
                    // taken over and its stream closed before this one is requested.
                    SendNotificationMessage(true, "StartRVStreambyServer",
                        Model.NotificationMessage.eMsgType.eBoolean);
                    await Task.Factory.StartNew(() => CloseRemoteViewStream(Model.AppSettings.Instance.RemoteViewContentID));
                }

                // Requests an incoming 1920 by 1080 stream. OnStreamOpened with the in direction
                // later records RVID and starts it.
                await Task.FromResult(ManagedCreateRemoteStream("RemoteView"));
                ShowRemoteViewWindow(DeviceName);
            }

            IsCreating = false;
        }

        public bool RemoteView_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Handles StartRVStream for this session only. It shows the window and sends the device
        /// name both through the client's notice property and through the messenger.
        /// </summary>
        public void StartRemoteView(uint clientid)
        {
            if (ClientID != clientid)
                return;

            IsCreating = true;

            if (mybeamopclient != null)
            {
                // Shows or reuses the remote-view window before the name updates, so both updates
                // reach an existing window.
                ShowRemoteViewWindow(DeviceName);
                Model.BeamOpProperty tmp = new Model.BeamOpProperty()
                {
                    PropertyName = "UpdateRVDeviceName",
                    DeviceName = this.DeviceName
                };

                // Posting through the client's notice property makes every subscriber see
                // UpdateRVDeviceName; tiles have no case for it and ignore it.
                mybeamopclient.NotifyBeamOpPropertyChange = tmp;

                // Update device name for remote view
                SendNotificationMessage(this.DeviceName, "UpdateRVDeviceName", Model.NotificationMessage.eMsgType.eString);
            }
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// disposing true comes from Dispose() and detaches from the client; the finalizer path
        /// passes false and only marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    ClientControlClosing_Execute();
                }
                this.disposed = true;
            }
        }

        #region Private methods

        // random number
        private static Random rand = new Random();

        private static uint rnd16()
        {
            return (uint)((rand.Next(0x4000) << 2) | rand.Next(4));
        }

        private static uint getTimeStamp()
        {
            return Convert.ToUInt32(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
        }

        /// <summary>
        /// Callback from the login-code dialog. The code @ means giving up: the tile returns to
        /// Standby and the session is disconnected. Any other code is sent as the login with its
        /// length, and OnLoggedIn or OnLoginFailed reports the outcome.
        /// </summary>
        private void OnLoginCodeEntered(string logincode)
        {
            LoginCode = logincode;

            // Every login-related flag is reset before the disconnect, so a later attempt starts
            // clean.
            if (LoginCode == "@")
            {
                this.ClientStatus = "Standby";
                this.StatusUpdate = TryParseResource(this.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "OnLoginCodeEntered");

                this.ConnectResult = 0;
                this.IsConnecting = false;
                this.IsLoginCodeWindowEnable = false;
                _loginCodeWinStatus = string.Empty;
                _is_fail_reason_updated = false;
                this.IsStartButtonVisible = false;
                FailReason = ManagedResults.eResult_None;

                if (mybeamopclient != null)
                {
                    Disconnecting = true;

                    mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_DISCONNECT);
                    mybeamopclient.ManagedDisconnect(this.ClientControlUID, this.ClientID);
                }
            }
            else
            {
                if (mybeamopclient != null)
                {
                    // Same host name rule as the connect paths.
                    string hostname = Properties.Settings.Default.displayedname;
                    if (string.IsNullOrEmpty(hostname))
                    {
                        hostname = Model.GetAccountFullName.GetUserNameFromWTS();
                    }

                    mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_LOGIN);
                    // The code length is passed as a ushort.
                    mybeamopclient.ManagedLogIn(this.ClientControlUID, hostname, logincode, (ushort)logincode.Length);
                }
            }
        }

        /// <summary>
        /// Stores the mute flag in the view's IsMute dependency property, always on the UI thread
        /// because the call goes through Dispatcher.Invoke.
        /// </summary>
        private void SaveMuteStatus(bool bMute)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                SetValue(Views.ClientControl.IsMuteProperty, bMute);
            }));
        }

        /// <summary>
        /// Asks listeners to show this tile; IsConnected true calls it once and sets
        /// IsDeviceVisible so it is not repeated.
        /// </summary>
        private void SetDeviceVisible()
        {
            SendNotificationMessage(true, "SetDeviceVisible", Model.NotificationMessage.eMsgType.eBoolean);
        }

        private void SetDeviceInVisible()
        {
            SendNotificationMessage(true, "SetDeviceInVisible", Model.NotificationMessage.eMsgType.eBoolean);
        }

        /// <summary>
        /// Tells listeners which session id belongs to this UID; it is sent when the id is assigned
        /// and again with 0 after disconnect.
        /// </summary>
        private void SetClientID(uint cid)
        {
            Tuple<string, uint> tuple = new Tuple<string, uint>(this.ClientControlUID, cid);
            SendNotificationMessage(tuple, "SetClientID", Model.NotificationMessage.eMsgType.eTuple);
        }

        private void RestoreMuteStatus()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                IsMuted = (bool)GetValue(Views.ClientControl.IsMuteProperty);
            }));
        }

        /// <summary>
        /// Fills the KICK_OUT format with this device's name. A missing resource gives an empty
        /// format and an empty warning.
        /// </summary>
        private void ShowKickMsg()
        {
            string kickOutFormat = TryParseResource("KICK_OUT", "ShowKickMsg");
            var kickOutMsg = string.Format(kickOutFormat, this.DeviceName);
            ShowWarningWindow(Model.WarningMsgWinType.Warning, kickOutMsg);
        }

        /// <summary>
        /// Handles an unexpected drop after the disconnect call. It shows Standby and alerts an
        /// open remote view of this session. On a worker it clears IsStarted, waits three seconds,
        /// closes the remote-view window and drops the stream from StreamMap, while the error
        /// warning goes out at once. Clearing the flag at the end lets the next drop fire again.
        /// </summary>
        private void ShowAbnormalDisconnectMsg()
        {
            // Change the button status (no device streams)
            this.ClientStatus = "Standby";
            this.StatusUpdate = TryParseResource(this.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "ShowAbnormalDisconnectMsg");
           
            // Only a remote view of this session is told the stream stopped.
            if (Model.AppSettings.Instance.RemoteViewContentID.cid == this.ClientID)
            {
                if (FindRemoteViewWindow())
                {
                    SendNotificationMessage(true, "StopRVStreamUnexpected",
                        Model.NotificationMessage.eMsgType.eBoolean);
                }
            }

            // The cleanup runs in a separate task, so the error warning below does not wait for
            // the three-second pause.
            Task.Factory.StartNew(() =>
            {
                this.IsStarted = false;
                System.Threading.Thread.Sleep(3000);
                if ((Model.AppSettings.Instance.RemoteViewContentID.cid == this.ClientID))
                {
                    CloseRemoteViewWindow();
                }

                if (StreamMap != null)
                {
                    if (StreamMap.ContainsKey(CID.sid))
                    {
                        StreamMap.Remove(CID.sid);
                    }
                }
            });

            // The warning goes out before the cleanup task finishes.
            ShowWarningWindow(Model.WarningMsgWinType.Error, TryParseResource("DEVICE_DISCONNECTED_UNEXPECTEDLY", "ShowAbnormalDisconnectMsg"));
            IsAbnormalDisconnect = false;
        }
        /// <summary>
        /// Reacts to this object's own property changes and chains the connect, create, start and
        /// disconnect steps. The new value is read from the sender by reflection, so every raised
        /// name must be a public readable property. Because this is async void, awaited branches
        /// finish after the setter that raised them has returned.
        /// </summary>
        private async void OnClientControlViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Tiles that are closing ignore every change.
            if (IsClosing)
                return;

            // Read once before the switch; by the time awaited work resumes, the live property may
            // already hold another value.
            object propertyValue = sender.GetType().GetProperty(e.PropertyName).GetValue(sender);

            switch (e.PropertyName)
            {
                case "StreamSource":
                    break;
                case "ClientStatus":
                    // Empty or null statuses are skipped, so the view keeps its last non-empty
                    // status.
                    if (!String.IsNullOrEmpty((string)propertyValue))
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            SetValue(Views.ClientControl.ClientStatusProperty, (string)propertyValue);
                        }));
                    }
                    break;
                case "IsFavorite":
                    // Mirrors the favorite flag into the view's dependency property on the UI
                    // thread.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        SetValue(Views.ClientControl.IsFavoriteProperty, (bool)propertyValue);
                    }));
                    break;
                case "IsMuted":
                    // True shows the mute images and false the unmute images, so the button
                    // reflects the current state.
                    if ((bool)propertyValue == true)
                    {
                        // set mute button
                        MuteButtonActiveImageSource = MuteButtonActiveSource;
                        MuteButtonClickImageSource = MuteButtonClickSource;
                    }
                    else
                    {
                        // set unmute button
                        MuteButtonActiveImageSource = UnMuteButtonActiveSource;
                        MuteButtonClickImageSource = UnMuteButtonClickSource;
                    }

                    // Any exception from the UI update is written to the console and otherwise
                    // ignored.
                    try
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            SetValue(Views.ClientControl.IsMuteProperty, (bool)propertyValue);
                        }));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("case IsMuted:\n{0}", ex.Message);
                    }

                    break;
                case "DeviceName":
                    if (String.IsNullOrEmpty((string)propertyValue))
                    {
                        break;
                    }

                    // A device found in the bookmarks by MAC is marked favorite through the field,
                    // so no IsFavorite change is raised and the view's property is not updated
                    // here.
                    foreach (Model.DeviceInfo device in mybeamopclient.Bookmark.BookmarkList)
                    {
                        if (device.MAC == this.MacAddr)
                        {
                            this._is_favorite = true;
                            break;
                        }
                    }
                    break;
                case "IsLoginCode":
                    // When the login-code flag turns true, the dialog flag is set as well, and the
                    // dialog opens from OnSetPinCodeConfig.
                    if ((bool)propertyValue == true)
                    {
                        // When IsLoginCode turns true, the LoginCodeWindow or IncorrectLoginCodeWindow shows.
                        IsLoginCodeWindowEnable = true;
                    }
                    break;
                case "IsLoginCodeWindowEnable":
                    // Turning the dialog flag off closes any open login-code dialog, which is how
                    // failures and timeouts dismiss it.
                    if ((bool)propertyValue == false)
                    {
                        // When IsLoginCode is set to false, the LoginCodeWindow should be close
                        CloseLoginCodeWindow();
                    }
                    break;
                case "IsCreated":
                    // The stream now exists. The tile shows Connected, offers the start button
                    // and, with auto-project on and the tile not in moderator strict mode, starts
                    // at once; a pending source change also starts it.
                    if ((bool)propertyValue == true)
                    {
                        ClientStatus = "Connected";
                        StatusUpdate = TryParseResource(ClientStatus.ToUpper(CultureInfo.InvariantCulture), "OnClientControlViewModelPropertyChanged");

                        // Offer start button visible
                        IsStartButtonVisible = true;
                        IsCreating = false;
                        SetButtonsImageResource(IsLocked);

                        // e.g. auto-project on with moderator on and strict off starts; moderator
                        // and strict both on does not, because only the device may start then.
                        if (Properties.Settings.Default.autoproject && (!IsModerator || (IsModerator && !IsStrict)))
                        {
                            await Start_Execute();
                        }
                        else if (IsSourceChanged)
                        {
                            await Start_Execute();
                        }

                        // The connect blur ends once the stream is created.
                        if (this.BlurStatus)
                        {
                            // Close blur window when connected
                            this.SendBlurMsg(false);
                        }
                    }
                    else
                    {
                        // IsCreated false. A started stream, or a drop not begun by the user,
                        // waits for the disconnect unless the tile was kicked or hit the device
                        // limit. A user disconnect waits and then returns, skipping the cleanup
                        // below.
                        if (IsStarted || !Disconnecting)
                        {
                            if (mybeamopclient != null && !IsKicked && IsMaximumDeviceReached == false)
                            {
                                // turn on streaming(capture) from any side will cause that don't close device control window.
                                // wait confirm
                                await WaitManagedDisconnect();
                                // Cleared through the field so no IsStarted change runs after the
                                // disconnect.
                                _is_started = false;
                            }
                        }
                        else
                        {
                            if (mybeamopclient != null && Disconnecting)
                            {
                                await WaitManagedDisconnect();
                                return;
                            }
                        }
                        
                        // The source type returns to its default once no stream exists.
                        StreamSource = default(ManagedStreamSourceType);

                        if (IsMaximumDeviceReached)
                        {
                            IsMaximumDeviceReached = false;
                        }

                    }
                    // Unblurs only when auto-project is off and no connect is running, because
                    // otherwise a following step still owns the blur.
                    if (this.BlurStatus && !Properties.Settings.Default.autoproject && !IsConnecting)
                    {
                        // Close blur window when connected
                        this.SendBlurMsg(false);
                    }
                    break;
                case "IsAbnormalDisconnect":
                    // Set by OnClientError. The source goes back to the desktop, the session is
                    // disconnected and the error is shown. A false value does nothing here.
                    if ((bool)propertyValue)
                    {
                        WinHandle = Model.User32.GetDesktopWindow();
                        mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_DISCONNECT);
                        mybeamopclient.ManagedDisconnect(this.ClientControlUID, this.ClientID);
                        ShowAbnormalDisconnectMsg();
                    }
                    break;
                case "IsConnected":
                    // Once logged in, the tile shows Connected and clears its busy flags through
                    // the fields. It makes itself visible once and starts creating the outgoing
                    // stream.
                    if ((bool)propertyValue ==  true)
                    {
                        this.ClientStatus = "Connected";
                        StatusUpdate = TryParseResource(this.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "OnClientControlViewModelPropertyChanged");
                        _is_connecting = false;
                        _disconnecting = false;
                        IsShrink = false;
                        IsStarting = false;

                        // IsDeviceVisible keeps the visible message from being sent on every
                        // reconnect.
                        if (!IsDeviceVisible)
                        {
                            SetDeviceVisible();
                            this.IsDeviceVisible = true;
                        }
                        // DefaultCaptureCmd returns at its first await; the stream is created in
                        // the background.
                        DefaultCaptureCmd();
                    }
              
                    break;
                case "IsStarted":
                    // Playing. The start button shows pause and is unlocked. For the outgoing
                    // stream, whose sid differs from the remote view's, the status becomes
                    // Projecting. With a hidden layout the source is paused and the handler
                    // returns early, skipping the unblur and the front-bring below.
                    if ((bool)propertyValue == true)
                    {
                        IsPaused = false;
                        StartButtonActiveImageSource = PauseButtonActiveSource;
                        StartButtonClickImageSource = PauseButtonClickSource;
                        SetButtonsImageResource(IsLocked);

                        IsStartButtonVisible = true;
                        IsStartButtonLocked = false;

                        // local non-screen remote view strem function
                        if (CID.sid != RVID.sid)
                        {
                            // Projecting applies only to the outgoing stream; starting the remote
                            // view leaves the status as it was.
                            ClientStatus = "Projecting";
                            StatusUpdate = TryParseResource(this.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "OnClientControlViewModelPropertyChanged");
                            _is_stopping = false;
                            _is_starting = false;

                            if (mybeamopclient != null)
                            {
                                // Capture works with hide menu, need pause first
                                if (IsHide)
                                {
                                    // The source is paused so that nothing is captured while the
                                    // device hides the menu; leaving Hide resumes it.
                                    if (mybeamopclient != null)
                                    {
                                        mybeamopclient.ManagedPauseSource(CID.sid);
                                    }
                                    return;
                                }
                            }
                        }

                        // The start ends any blur left from connecting or a source change.
                        SendBlurMsg(false);

                        // After a source change the new window is brought to front once the stream
                        // runs, and the flag is cleared.
                        if (IsSourceChanged)
                        {
                            BringWindowToFront(WinHandle);
                            IsSourceChanged = false;
                        }
                    }
                    else
                    {
                        // Stopped. Layout and images return to auto and play, and the status is
                        // chosen by the disconnect state. The mute flag is saved to the view.
                        // During a disconnect while the stream is still created, the stream is
                        // released.
                        Position = ManagedPresentationPositon.eStreamLayoutPositionAuto;
                        StartButtonActiveImageSource = PlayButtonActiveSource;
                        StartButtonClickImageSource = PlayButtonClickSource;
                        FullScreenButtonActiveImageSource = FScreenButtonActiveSource;
                        FullScreenButtonClickImageSource = FScreenButtonClickSource;
                        
                        SetButtonsImageResource(IsLocked);
                        // isStarted = false happens with two cases
                        // user click stop to stop the Source/Stream happens while isCreated is true, and keeps on streaming
                        // the stream record will not be removed
                        // user cliks disconnect to release the isCreated status while isStarted is true, disconnect the device 
                        // the stream record will be removed.
                        if (Disconnecting)
                        {
                            // For example, a user disconnect shows Disconnecting, an unexpected
                            // drop shows Standby and a plain stop shows Connected.
                            ClientStatus = "Disconnecting";
                        }
                        else if (IsAbnormalDisconnect)
                        {
                            ClientStatus = "Standby";
                        }
                        else
                        {
                            ClientStatus = "Connected";
                        }
                        StatusUpdate = TryParseResource(this.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "OnClientControlViewModelPropertyChanged");
                        _is_starting = false;
                        _is_stopping = false;
                        // The saved flag lets the view keep the mute state across a stop.
                        SaveMuteStatus(IsMuted);

                        // A stream still created during a disconnect is released here, so the
                        // session can close.
                        if (Disconnecting && IsCreated)
                        {
                            if (mybeamopclient != null)
                            {
                                await WaitManagedReleaseStream(CID);
                            }
                        }

                    }

                    // Full screen is offered only on a started stream with more than one view,
                    // e.g. started with NumofView 2 enables it and any stop disables it.
                    if (IsStarted == false)
                    {
                        // optional, since full screen control buttion is out of user (phone/pad devices now)
                        IsFullScreenEnabled = false;
                    }
                    else
                    {
                        if (NumofView > 1 && IsStarted == true)
                        {
                            IsFullScreenEnabled = true;
                        }
                    }
                    break;
                case "FailReason":
                    // The extended args carry the new value. A value other than None returns the
                    // tile to Standby and closes the login-code dialog. The updated flag is set
                    // even for None.
                    PropertyChangedExtendedEventArgs tmp = e as PropertyChangedExtendedEventArgs;
                    _is_fail_reason_updated = true;
                    if (tmp.NewValue != null)
                    {
                        if ((ManagedResults)tmp.NewValue != ManagedResults.eResult_None)
                        {
                            ClientStatus = "Standby";
                            StatusUpdate = TryParseResource(this.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "OnClientControlViewModelPropertyChanged");
                            _is_connecting = false;
                            IsLoginCodeWindowEnable = false;
                        }
                    }
                    break;
                case "IsLocked":
                    // A lock change unlocks the start button and offers full screen again on a
                    // started multi-view stream.
                    IsStartButtonLocked = false;

                    // only need to check if stream is already started because FScreen checking is in Start
                    if (NumofView > 1 && IsStarted)
                    {
                        IsFullScreenEnabled = true;
                    }
                    SetButtonsImageResource(IsLocked);
                    break;
                case "IsPaused":
                    // Paused shows play and Paused; resumed shows pause and Projecting. Both clear
                    // the start and stop busy fields without raising changes.
                    if ((bool)propertyValue == true)
                    {
                        StartButtonActiveImageSource = PlayButtonActiveSource;
                        StartButtonClickImageSource = PlayButtonClickSource;
                        SetButtonsImageResource(IsLocked);
                        ClientStatus = "Paused";
                        _is_starting = false;
                        _is_stopping = false;
                    }
                    else
                    {
                        StartButtonActiveImageSource = PauseButtonActiveSource;
                        StartButtonClickImageSource = PauseButtonClickSource;
                        SetButtonsImageResource(IsLocked);
                        ClientStatus = "Projecting";
                        _is_starting = false;
                        _is_stopping = false;
                    }
                    StatusUpdate = TryParseResource(this.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "OnClientControlViewModelPropertyChanged");
                    break;
                case "Position":
                    {
                        // Full screen shows the leave-full-screen images and any other position
                        // the enter ones. Clearing IsFullScreening ends the busy state begun by
                        // FullScreen_Execute.
                        ManagedPresentationPositon pos = (ManagedPresentationPositon)propertyValue;
                        if (pos == ManagedPresentationPositon.eStreamLayoutPositionFullScreen)
                        {
                            FullScreenButtonActiveImageSource = UFScreenButtonActiveSource;
                            FullScreenButtonClickImageSource  = UFScreenButtonClickSource;
                        }
                        else
                        {
                            FullScreenButtonActiveImageSource = FScreenButtonActiveSource;
                            FullScreenButtonClickImageSource = FScreenButtonClickSource;
                        }

                        IsFullScreening = false;
                        SetButtonsImageResource(IsLocked);
                    }
                    break;
                case "IsStartButtonLocked":
                    // The click images are refreshed to match the active images after the lock
                    // change.
                    SetButtonsImageResource(false);
                    break;
                case "IsFullScreenEnabled":
                    break;
                case "IsSourceChanged":
                    // Dropping the source-change flag ends a start that was waiting on it.
                    if ((bool)propertyValue == false)
                    {
                        IsStarting = false;
                    }
                    break;
                case "HasAudio":
                    // Copies the audio flag to the view on the UI thread.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        SetValue(Views.ClientControl.HasAudioProperty, (bool)propertyValue);
                    }));
                    break;
                case "IsModerator":
                    // Both flags feed the computed IsStartButtonLocked, IsBtnMuteEnabled and
                    // IsFullScreenEnabled, so those are raised again for the bindings.
                    OnPropertyChanged("IsStartButtonLocked");
                    OnPropertyChanged("IsBtnMuteEnabled");
                    OnPropertyChanged("IsFullScreenEnabled");
                    break;
                case "IsStrict":
                    OnPropertyChanged("IsStartButtonLocked");
                    OnPropertyChanged("IsBtnMuteEnabled");
                    OnPropertyChanged("IsFullScreenEnabled");

                    // Mute all audio
                    if (IsModerator && IsStrict && !IsMuted)
                    {
                        // A moderator entering strict mode mutes a stream that is not already
                        // muted; IsMuted follows once the device confirms.
                        mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_MUTE);
                        await Task.FromResult(mybeamopclient.ManagedMuteStream(CID));
                    }
                    break;
            }
        }

        private void ShowModeratorMsg()
        {
            Task.Factory.StartNew(() =>
            {
                Process currentprocess = Process.GetCurrentProcess();
                Process[] pros = Process.GetProcessesByName(currentprocess.ProcessName);
                foreach (Process p in pros)
                {
                    IntPtr mainHandle = p.MainWindowHandle;
                    BringWindowToFront(mainHandle);
                    break;
                }
                ShowWarningWindow(Model.WarningMsgWinType.Warning, TryParseResource("MODERATOR_MODE_WARNING", "ShowModeratorMsg"));
            });
        }

        /// <summary>
        /// Makes each click image match its active image: play with play, pause with pause, and the
        /// full-screen pair likewise. The mute pair follows IsMuted, and stop and window sharing
        /// are reset to their fixed pair. An active image that matches no known value leaves its
        /// click image unchanged.
        /// </summary>
        private void SetButtonsImageResource(bool bLock)
        {
            if (StartButtonActiveImageSource == PlayButtonActiveSource)
            {
                StartButtonClickImageSource = PlayButtonClickSource;
            }
            else if (StartButtonActiveImageSource == PauseButtonActiveSource)
            {
                StartButtonClickImageSource = PauseButtonClickSource;
            }

            // Always Enable
            StopButtonActiveImageSource = StopButtonActiveSource;
            StopButtonClickImageSource  = StopButtonClickSource;

            // Always Enable
            WinSharButtonActiveImageSource = WinSharButtonActiveSource;
            WinSharButtonClickImageSource = WinSharButtonClickSource;

            if (FullScreenButtonActiveImageSource == FScreenButtonActiveSource)
            {
                FullScreenButtonClickImageSource = FScreenButtonClickSource;
            }
            else if (FullScreenButtonActiveImageSource == UFScreenButtonActiveSource)
            {
                FullScreenButtonClickImageSource = UFScreenButtonClickSource;
            }

            if (IsMuted == true)
            {
                MuteButtonActiveImageSource = MuteButtonActiveSource;
                MuteButtonClickImageSource  = MuteButtonClickSource;
            }
            else
            {
                MuteButtonActiveImageSource = UnMuteButtonActiveSource;
                MuteButtonClickImageSource = UnMuteButtonClickSource;
            }
        }

        /// <summary>
        /// Requests an outgoing stream for WinHandle at the pixel size read from prop. The stream
        /// is reported later by OnStreamOpened; the return value is only the client's immediate
        /// code.
        /// </summary>
        private int CreateWindowSharingStream(string name, WindowCaptureProperty prop, bool IsScreen)
        {
            return mybeamopclient.ManagedCreateStream(ClientID, name, ManagedStreamDirection.eDirection_Out, WinHandle, prop.widthInPixels, prop.heightInPixels);
        }

        /// <summary>
        /// Requests an outgoing stream for WinHandle with width and height left null.
        /// </summary>
        private int CreateStream(string name, bool IsScreen)
        {
            ManagedStreamDirection direction = ManagedStreamDirection.eDirection_Out;
            if (IsScreen)
            {
                direction = ManagedStreamDirection.eDirection_Out;
            }

            return mybeamopclient.ManagedCreateStream(ClientID, name, direction, WinHandle, null, null);
        }

        /// <summary>
        /// Requests an incoming stream with a zero window handle and a fixed 1920 by 1080 size;
        /// OnStreamOpened then records it as the remote-view id.
        /// </summary>
        private int ManagedCreateRemoteStream(string name)
        {
            IntPtr hwnd = new IntPtr(0);
            return mybeamopclient.ManagedCreateStream(ClientID, name, ManagedStreamDirection.eDirection_In, hwnd, 1920, 1080);
        }

        private async Task<int> WaitManagedCreateRemoteStream(string name)
        {
            IntPtr hwnd = new IntPtr(0);

            return await Task.FromResult((mybeamopclient.ManagedCreateStream(ClientID, name, ManagedStreamDirection.eDirection_In, hwnd, null, null)));
        }

        private async Task<int> WaitManagedConnect(string ip, ushort port, string macaddr)
        {
            string hostname = Properties.Settings.Default.displayedname;
            if (string.IsNullOrEmpty(hostname))
            {
                hostname = Model.GetAccountFullName.GetUserNameFromWTS();
            }
            return await Task.FromResult(mybeamopclient.ManagedConnect(ip, port, hostname, macaddr, Boolean.FalseString));
        }

        /// <summary>
        /// Sends a disconnect by session id, then polls every 20 ms and returns only after
        /// OnDisconnected has set IsConnected to false. It returns the client's code from the
        /// disconnect call.
        /// </summary>
        private async Task<int> WaitManagedDisconnect()
        {
            await Task.Delay(5);
            // The disconnect call is synchronous; its code is returned once the loop ends.
            int rtn = await Task.FromResult(mybeamopclient.ManagedDisconnect(ClientID));
            bool succeeded = false;
            // Each pass yields for 20 ms so the notice that clears IsConnected can run.
            while (succeeded == false)
            {
                if (!IsConnected || _isCancelDisconnect)
                    succeeded = true;
                else
                {
                    await Task.Delay(20);
                }
            }

            if (_isCancelDisconnect && Disconnecting)
            {
                IsConnected = false;
            }
            return rtn;
        }

        /// <summary>
        /// Releases the stream and waits 5 ms before returning the client's code.
        /// </summary>
        private async Task<int> WaitManagedReleaseStream(ManagedContentID cid)
        {
            int rtn = await Task.FromResult(mybeamopclient.ManagedReleaseStream(cid));
            await Task.Delay(5);
            return rtn;
        }

        private async Task<int> WaitManagedStartStream(ManagedContentID cid)
        {
            await Task.Delay(5);
            return await Task.FromResult(mybeamopclient.ManagedStartStream(1, cid));
        }

        private async Task<int> WaitLoginCodeWindowEnable()
        {
            bool succeeded = false;
            while (succeeded == false)
            {
                if (IsLoginCodeWindowEnable || IsConnected || (FailReason != ManagedResults.eResult_None))
                    succeeded = true;
                else
                    await Task.Delay(20);
            }

            return 0;
        }

        private async Task WaitFailReasonUpdated()
        {
           await Task.Run(async () =>
               {
                   while (true)
                   {
                       await Task.Delay(200);
                       if (_is_fail_reason_updated || IsConnected || LoginCode == "@"|| _isCancelConnect)
                       {
                           break;
                       }
                   }
               });
        }

        /// <summary>
        /// Timer tick for window sharing. With the desktop shared it stops the timer. Otherwise it
        /// redirects capture to an exclusive full-screen window when one appears and back when it
        /// goes away. It falls back to the desktop when the shared window is destroyed, and stops
        /// the source while the window is minimized, replaying it on restore. A failed replay stops
        /// the stream, resets to the desktop and warns.
        /// </summary>
        private void MonitorWindowHandle()
        {
            long hwnd = WinHandle.ToInt64();
            if (hwnd == Model.User32.GetDesktopWindow().ToInt64())
            {
                _WindowHwndTimer.Stop();
            }
            else
            {
                // gfullScrnHandle of zero means capture is not redirected yet; it is set after the
                // first switch, so later ticks of the same full-screen session do nothing.
                if (Model.User32.IsForegroundFullScreen())
                {
                    // The helper returns the full-screen window that belongs to the shared window
                    // in newHwnd.
                    bool bRet = Model.User32.GetFullScreenHandle(WinHandle, out IntPtr newHwnd);
                    if (bRet && gfullScrnHandle == IntPtr.Zero && mybeamopclient != null)
                    {
                        Model.AppTraceSources.Instance.AppSource.WriteLine(
                            "MonitorWindowHandle, Exclusive Full Screen detect, org handle {0}, full handle {1}",
                            WinHandle, newHwnd);
                        mybeamopclient.ManagedStopSource(CID.sid);
                        mybeamopclient.ManagedChangeTargetWindow(newHwnd, CID.sid);

                        int ret = mybeamopclient.ManagedPlaySource(CID.sid);
                        // A failed replay stops the source and any started stream and resets to
                        // the desktop; gfullScrnHandle is still recorded below.
                        if (ret != 0)
                        {
                            // if previous hronDlg is closed unexpectedly. 
                            mybeamopclient.ManagedStopSource(CID.sid);

                            if (IsStarted)
                            {
                                mybeamopclient.ManagedStopStream(CID);
                            }

                            _isWindowIconic = false;
                            WinHandle = Model.User32.GetDesktopWindow();

                            Task.Factory.StartNew(() =>
                            {
                                ShowWarningWindow(Model.WarningMsgWinType.Warning,
                                    string.Format(TryParseResource("START_STREAM_FAILED", "MonitorWindowHandle"), ret));
                            });
                        }

                        // Recorded so that the switch-back branch can tell when the full-screen
                        // window has closed.
                        gfullScrnHandle = newHwnd;

                    }
                }
                else
                {
                    // The full-screen window has closed. If the original window becomes minimized
                    // during up to three 10 ms checks, the redirect is only cleared; otherwise
                    // capture switches back to the original handle.
                    if (gfullScrnHandle != IntPtr.Zero && !Model.User32.IsWindow(gfullScrnHandle))
                    {
                        Model.AppTraceSources.Instance.AppSource.WriteLine(
                            "MonitorWindowHandle, switchback , org handle {0}, full handle {1}",
                            WinHandle, gfullScrnHandle);
                        // switch back
                        int trytime = 2;
                        // trytime starts at 2 and the loop runs while it is at least 0 after the
                        // decrement, so the check runs three times.
                        do
                        {
                            trytime--;
                            Thread.Sleep(10);
                            if (Model.User32.IsIconic(WinHandle))
                            {
                                // for demo, when From screen mode to game mode (sc2), maximum the game window.
                                gfullScrnHandle = IntPtr.Zero;
                                return;
                            }
                        } while (trytime >= 0);
              
                        mybeamopclient.ManagedStopSource(CID.sid);
                        mybeamopclient.ManagedChangeTargetWindow(WinHandle, CID.sid);
                        int ret = mybeamopclient.ManagedPlaySource(CID.sid);
                        // A not-initialized result is treated as success; any other nonzero code
                        // stops the stream and resets to the desktop.
                        if (ret != 0 && ret != (int)ManagedSourceErrorCode.iErrorCodeContentSharingNotInitialized)
                        {
                            //if previous bronDlg is closed unexpectedly. 
                            mybeamopclient.ManagedStopSource(CID.sid);
                            mybeamopclient.ManagedStopStream(CID);
                            _isWindowIconic = false;
                            WinHandle = Model.User32.GetDesktopWindow();
                            gfullScrnHandle = IntPtr.Zero;
                            Task.Factory.StartNew(() =>
                            {
                                ShowWarningWindow(Model.WarningMsgWinType.Warning,
                                    string.Format(TryParseResource("START_STREAM_FAILED", "MonitorWindowHandle"), ret));
                            });
                        }
                        gfullScrnHandle = IntPtr.Zero;
                    }
                }                

                // A destroyed window sends capture back to the desktop and stops a started stream;
                // the next tick then stops the timer.
                if (!Model.User32.IsWindow(WinHandle))
                {
                    Model.AppTraceSources.Instance.AppSource.WriteLine("MonitorWindowHandle, hwnd {0} destory !", WinHandle);
                    WinHandle = Model.User32.GetDesktopWindow();
                    mybeamopclient.ManagedStopSource(CID.sid);

                    mybeamopclient.ManagedChangeTargetWindow(WinHandle, CID.sid);
                    if (IsStarted)
                    {
                        mybeamopclient.ManagedStopStream(CID);
                    }

                    _isWindowIconic = false;

                }
                else
                {
                    // _isWindowIconic records that the source is already stopped, so minimizing
                    // and restoring each act once rather than on every tick.
                    if (Model.User32.IsIconic(WinHandle))
                    {
                        if (_isWindowIconic)
                        {
                            return;
                        }
                        Model.AppTraceSources.Instance.AppSource.WriteLine("MonitorWindowHandle, hwnd {0} to Icon !", WinHandle);
                        if (mybeamopclient != null)
                        {
                            mybeamopclient.ManagedStopSource(CID.sid);
                        }
                        _isWindowIconic = true;
                    }
                    else if (!Model.User32.IsIconic(WinHandle))
                    {
                        if (!_isWindowIconic)
                        {
                            return;
                        }

                        Model.AppTraceSources.Instance.AppSource.WriteLine("MonitorWindowHandle, hwnd {0} back to normal !", WinHandle);
                        if (mybeamopclient != null)
                        {
                            try
                            {
                                // The restored window is moved fully onto its screen and brought
                                // to front before replay; any exception from that step is ignored.
                                this.CheckWindowPos(WinHandle);
                            }
                            catch(Exception)
                            {
                            }
                            // Not-initialized again counts as success, as in the switch-back path.
                            int playResult = mybeamopclient.ManagedPlaySource(CID.sid);

                            Task.Delay(30);
                            if (playResult != 0 && playResult != (int)ManagedSourceErrorCode.iErrorCodeContentSharingNotInitialized)
                            {
                                //if previous bronDlg is closed unexpectedly. 
                                mybeamopclient.ManagedStopSource(CID.sid);

                                if (IsStarted)
                                {
                                    mybeamopclient.ManagedStopStream(CID);
                                }

                                _isWindowIconic = false;
                                WinHandle = Model.User32.GetDesktopWindow();
                                gfullScrnHandle = IntPtr.Zero;
                                Task.Factory.StartNew(() =>
                                {
                                    ShowWarningWindow(Model.WarningMsgWinType.Warning,  string.Format(TryParseResource("START_STREAM_FAILED", "MonitorWindowHandle"), playResult));
                                });
                            }

                        }

                        _isWindowIconic = false;
                    }
                    else
                    {
                        if (!Model.User32.IsWindowVisible(WinHandle))
                        {
                            return;
                        }
                        if (Model.User32.IsHungAppWindow(WinHandle))
                        {
                            return;
                        }
                        if (Model.User32.IsInvisibleWin10BackgroundAppWindow(WinHandle))
                        {
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles a disconnect request for this session. It starts the disconnect and marks the
        /// tile kicked, which makes the IsCreated false path skip its disconnect wait.
        /// </summary>
        private void RequestDisconnect(UInt64 cid)
        {
            if (this.CID.cid == cid || this.ClientID == cid)
            {
                CloseandReleaseAllStream(true);
                IsKicked = true;
            }
        }

        /// <summary>
        /// Each Request method acts only when both cid and sid match the outgoing stream, so
        /// requests for other streams, such as the remote view, are ignored.
        /// </summary>
        private void RequestStart(ManagedContentID cid)
        {
            if (this.CID.cid == cid.cid && this.CID.sid == cid.sid)
            {
                PerformStart(true);
            }
        }

        private void RequestStop(ManagedContentID cid)
        {
            if (this.CID.cid == cid.cid && this.CID.sid == cid.sid)
            {
                PerformStart(false);
            }
        }

        private void RequestMute(ManagedContentID cid)
        {
            if (this.CID.cid == cid.cid && this.CID.sid == cid.sid)
            {
                PerformMute(true);
            }
        }

        private void RequestUnmute(ManagedContentID cid)
        {
            if (this.CID.cid == cid.cid && this.CID.sid == cid.sid)
            {
                PerformMute(false);
            }
        }

        private void RequestPause(ManagedContentID cid)
        {
            if (this.CID.cid == cid.cid && this.CID.sid == cid.sid)
            {
                PerformPause(true,true);
            }
        }

        private void RequestResume(ManagedContentID cid)
        {
            if (this.CID.cid == cid.cid && this.CID.sid == cid.sid)
            {
                PerformPause(false,true );
            }
        }

        /// <summary>
        /// Ignored unless started. It sends pause or resume, resume with no position, and when
        /// bUIChange is true sets IsPaused at once rather than waiting for the notice.
        /// </summary>
        private void PerformPause(bool bEnable, bool bUIChange = true)
        {
            if (!IsStarted)
                return;

            if (mybeamopclient != null)
            {
                if (!bEnable)
                {
                    mybeamopclient.ManagedResumeStream(CID, null);
                    if (bUIChange)
                    {
                        IsPaused = false;
                    }
                }
                else
                {
                    mybeamopclient.ManagedPauseStream(CID);
                    if (bUIChange)
                    {
                        IsPaused = true;
                    }
                }
            }
        }

        private async void PerformDisconnect(ulong cid)
        {
            if (IsConnected)
            {
                if (mybeamopclient != null)
                {
                    Disconnecting = true;
                    IsStartButtonVisible = false;
                    this.ClientStatus = "Disconnecting";
                    this.StatusUpdate = TryParseResource(this.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "PerformDisconnect");
                    if (!IsStarted && IsCreated)
                    {
                        await WaitManagedReleaseStream(CID);
                    }
                    else if (IsStarted)
                    {
                        mybeamopclient.ManagedStopStream(CID);
                    }
                    else
                    {
                        await WaitManagedDisconnect();
                    }
                }
            }
        }

        /// <summary>
        /// Sets IsStarted from a device request with no client call: true only for a created stream
        /// not yet started, and false in every case where bEnable is false. The IsStarted handler
        /// then updates the UI.
        /// </summary>
        private void PerformStart(bool bEnable)
        {
            if (mybeamopclient != null)
            {
                if (!IsStarted && IsCreated && bEnable)
                {
                    Model.AppTraceSources.Instance.AppSource.WriteLine(" PerformStart");
                    IsStarted = true;
                }
                else if (!bEnable)
                {
                    IsStarted = false;
                }
            }
        }

        /// <summary>
        /// Sends mute or unmute; IsMuted follows from the device's notice.
        /// </summary>
        private void PerformMute(bool bEnable)
        {
            if (mybeamopclient != null)
            {
                if (!bEnable)
                {
                    mybeamopclient.ManagedUnmuteStream(CID);
                }
                else
                {
                    mybeamopclient.ManagedMuteStream(CID);
                }
            }
        }

        /// <summary>
        /// Requests source-engine metadata for hwnd, treating a zero handle as the desktop. Callers
        /// report a nonzero code through START_STREAM_FAILED.
        /// </summary>
        private int WaitGetMetadata(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
            {
                hwnd = Model.User32.GetDesktopWindow();
            }
            return mybeamopclient.ManagedRequestSourceEngineMetaData(hwnd);
        }

        private void WaitReleaseClientResource()
        {
            if (mybeamopclient != null)
            {
                mybeamopclient.ManagedReleaseClientResource(ClientID);
            }
        }

        // Import Model's routed events
        private void OnBeamOpModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Dispatches every notice from the shared client. Each case first checks that the
            // notice is for this tile by UID, ClientID or content id and breaks otherwise, since
            // every tile receives every notice.
            if (mybeamopclient == null)
            {
                return;
            }
            // The value is read from the client by reflection, so every name it raises must be a
            // readable property there.
            object propertyValue = sender.GetType().GetProperty(e.PropertyName).GetValue(sender);
            if (e.PropertyName == "NotifyBeamOpPropertyChange")
            {
                // Comment: 
                // 1. ClientUID is MAC address; ClientID is unsigned integer
                // 2. ClientUID has no action. Setting ClientID and CID is important.

                var tmp = propertyValue as Model.BeamOpProperty;
                string NotifyName = tmp.PropertyName;

                switch (NotifyName)
                {
                    /* General Event Actions */
                    case "OnDeviceRepeated":
                        // The device reports this UID in use elsewhere. The attempt is cancelled,
                        // the tile returns to Standby, and the repeat is remembered so the next
                        // pin-code setup disconnects and removes the device.
                        if (tmp.ClientUID != this.ClientControlUID)
                        {
                            break;
                        }

                        if (BlurStatus)
                        {
                            SendBlurMsg(false);
                        }

                        this._isCancelConnect = true;
                        this.ConnectResult = 0;
                        this.IsConnecting = false;
                        this.IsLoginCodeWindowEnable = false;
                        this.ClientStatus = "Standby";
                        this.StatusUpdate = TryParseResource(this.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "OnBeamOpModelPropertyChanged"); _loginCodeWinStatus = string.Empty;
                        _is_fail_reason_updated = false;
                        _is_repeated = true;
                        _repeated_uid = tmp.ReplaceString;
                        break;
                    case "OnLoginFailed":
                        // Login failure for this session, by error code. End of stream cancels and
                        // shows a connect error. Invalid stores the wrong-code text for the next
                        // dialog. Timeout cancels only while connecting. Exist cancels, warns and
                        // disconnects. Any other code only unblurs.
                        if (tmp.ClientID != this.ClientID)
                        {
                            break;
                        }

                        // Unblurs first for every error code.
                        SendBlurMsg(false);
                        if (tmp.ErrorCode == (int)ManagedErrorCode.eErrorCodeEof)
                        {
                            if (this.BlurStatus)
                            {
                                this.SendBlurMsg(false);
                            }

                            this._isCancelConnect = true;
                            this.ConnectResult = 0;
                            this.IsConnecting = false;
                            this.IsLoginCodeWindowEnable = false;
                            this.ClientStatus = "Standby";
                            this.StatusUpdate = TryParseResource(this.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "OnBeamOpModelPropertyChanged"); _loginCodeWinStatus = string.Empty;
                            _is_fail_reason_updated = false;
                            Properties.Settings.Default.Save();
                            ShowWarningWindow(Model.WarningMsgWinType.Error, TryParseResource("CONNECT_TO_DEVICE_FAILED", "OnBeamOpModelPropertyChanged"));
                        }
                        else if (tmp.ErrorCode == (int)ManagedErrorCode.eErrorCodeInvalid)
                        {
                            // correct login, continue connecting, incorrect login code window for remains?????
                            _loginCodeWinStatus = TryParseResource("WRONG_LOGIN_CODE", "OnBeamOpModelPropertyChanged");
                        }
                        else if (tmp.ErrorCode == (int)ManagedErrorCode.eErrorCodeTimeout)
                        {
                            if (this.IsConnecting)
                            {
                                this._isCancelConnect = true;
                                this.ConnectResult = 0;
                                this.IsConnecting = false;
                                this.IsLoginCodeWindowEnable = false;
                                this.ClientStatus = "Standby";
                                this.StatusUpdate = TryParseResource(this.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "OnBeamOpModelPropertyChanged"); _loginCodeWinStatus = string.Empty;
                                _is_fail_reason_updated = false;

                                // for generic on device case
                                switch (tmp.PinCodeConfig.pinCodeType)
                                {
                                    // Both branches show the same timeout warning; only the
                                    // console text differs by pin-code type.
                                    case ManagedPinCodeType.ePinCodeTypeNumeric:
                                    case ManagedPinCodeType.ePinCodeTypeAlphabet:
                                    case ManagedPinCodeType.ePinCodeTypeNumericAndAlphabet:
                                        {
                                            Console.WriteLine(string.Format("OnLoginFailed ErrorCode = eErrorCodeTimeout(-992) type is ({0})",tmp.PinCodeConfig.pinCodeType));
                                            ShowWarningWindow(Model.WarningMsgWinType.Error, TryParseResource("LOGIN_TIMEOUT", "OnBeamOpModelPropertyChanged"));
                                        }
                                        break;
                                    default:
                                        {
                                            Console.WriteLine(string.Format("OnLoginFailed ErrorCode = eErrorCodeTimeout(-992) but type is{0}", tmp.PinCodeConfig.pinCodeType));
                                            ShowWarningWindow(Model.WarningMsgWinType.Error, TryParseResource("LOGIN_TIMEOUT", "OnBeamOpModelPropertyChanged"));
                                        }
                                        break;

                                }
                            }
                        }
                        else if (tmp.ErrorCode == (int)ManagedErrorCode.eErrorCodeExist)
                        {
                            // Another login procedure is already creating session, re-login to get session status
                            this._isCancelConnect = true;
                            this.ConnectResult = 0;
                            this.IsConnecting = false;
                            this.IsLoginCodeWindowEnable = false;
                            this.ClientStatus = "Standby";
                            this.StatusUpdate = TryParseResource(this.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "OnBeamOpModelPropertyChanged"); _loginCodeWinStatus = string.Empty;
                            _is_fail_reason_updated = false;

                            ShowWarningWindow(Model.WarningMsgWinType.Warning, TryParseResource("ALREADY_CONNECTED_ERROR", "OnBeamOpModelPropertyChanged"));
                            // Disconnects with the session id's decimal text passed as the UID
                            // argument.
                            mybeamopclient.ManagedDisconnect(this.ClientID.ToString(), this.ClientID);
                        }                        
                        break;
                    case "OnLoggedIn":
                        // Login accepted. Setting IsConnected starts stream creation through the
                        // self-change handler, and the MAC joins the app-wide connect list.
                        if (tmp.ClientID != this.ClientID)
                        {
                            break;
                        }
                        this.IsConnected = true;

                        // The connect list is what the full-list check in Connect_Execute and
                        // ConnectManualDevice counts.
                        SendNotificationMessage(this.MacAddr, "ConnectListAddOne", Model.NotificationMessage.eMsgType.eString);

                        IsConnecting = false;
                        SendBlurMsg(false);

                        break;
                    case "OnWillConnectTo":
                        // Matched by IP, because the session id is not known yet; this is where
                        // ClientID is assigned and published.
                        if (tmp.IpAddress != this.IpAddrv4)
                        {
                            break;
                        }

                        // A device already past the connecting state keeps its current id and the
                        // case is logged as an error.
                        if (this.State > (byte)ManagedDeviceState.eDeviceStateConnecting)
                        {
                            mybeamopclient.ManagedLog(Model.LogMsgHandler.Error, "OnWillConnectTo: State > eDeviceStateConnecting");
                            break;
                        }

                        // From here on, notices for this session are matched by this id.
                        this.ClientID = tmp.ClientID;
                        SetClientID(this.ClientID);
                        break;
                    case "OnConnectionFailed":
                        // While connecting, a failure warns and returns to Standby. A manual
                        // device (UID equal to IP) or a bookmarked one is also removed from the
                        // list. StreamMap is cleared either way.
                        if (tmp.ClientUID != this.ClientControlUID)
                        {
                            break;
                        }
                        if (this.IsConnecting)
                        {
                            SendBlurMsg(false);
                            ShowWarningWindow(Model.WarningMsgWinType.Error, TryParseResource("CONNECT_TO_DEVICE_FAILED", "OnBeamOpModelPropertyChanged"));


                            // For example, a device added by IP has UID equal to IpAddrv4 and is
                            // removed after a failed connect.
                            if (this.ClientControlUID == this.IpAddrv4 || this.IsFavorite == true)
                            {
                                SendNotificationMessage(this.ClientControlUID, "RemoveDeviceByUID", Model.NotificationMessage.eMsgType.eString);
                                
                            }

                            this.ConnectResult = 0;
                            this.IsConnecting = false;
                            this.IsLoginCodeWindowEnable = false;
                            this.ClientStatus = "Standby";
                            this.StatusUpdate = TryParseResource(this.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "OnBeamOpModelPropertyChanged"); _loginCodeWinStatus = string.Empty;
                            _is_fail_reason_updated = false;
                            this._isCancelConnect = false;


                        }

                        // Clearing the map drops any direction record left from this session.
                        if (StreamMap != null)
                        {
                            StreamMap.Clear();
                        }
                        break;
                    case "OnConnected":
                        // Accepted only in the connecting state. IsLocked is raised again for the
                        // bindings, StreamMap is created or emptied, and full screen stays off
                        // until a layout arrives.
                        if (tmp.ClientUID != this.ClientControlUID)
                        {
                            break;
                        }

                        if (State != (byte)ManagedDeviceState.eDeviceStateConnecting)
                        {
                            break;
                        }

                        // Raising IsLocked runs its handler, which unlocks the start button and
                        // refreshes the images.
                        OnPropertyChanged("IsLocked");

                        // StreamMap is created here or by the UpdateConnected message. Until then
                        // stream notices skip the map, so OnStreamStarted cannot set IsStarted.
                        if (StreamMap == null)
                        {
                            StreamMap = new Dictionary<uint, ManagedStreamDirection>();
                        }

                        if (StreamMap != null)
                        {
                            StreamMap.Clear();
                        }

                        IsFullScreenEnabled = false;
                        break;
                    case "OnWillDisconnect":
                        if (tmp.ClientUID != this.ClientControlUID)
                        {
                            break;
                        }

                        break;
                    case "OnDisconnected":
                        // Matched by UID or session id. Resets every connection state: the map is
                        // cleared, ClientID 0 published, the tile returned to Standby, the startup
                        // mute setting reapplied and IsCreated cleared through its field so no
                        // create handler runs. This session's remote view is closed as well.
                        if (tmp.ClientUID != this.ClientControlUID && tmp.ClientID != this.ClientID)
                        {
                            break;
                        }
                        IsConnected = false;

                        if (Disconnecting)
                        {
                            Disconnecting = false;
                            IsShrink = false;
                            IsLeftMenuShow = false;
                        }

                        // The connect-list message carries UID, IP and the abnormal flag as text,
                        // e.g. True after an unexpected drop.
                        List<string> connectlist = new List<string> { this.ClientControlUID, this.IpAddrv4, this.IsAbnormalDisconnect.ToString() };
                        SendNotificationMessage(connectlist, "ConnectListRemoveOne", Model.NotificationMessage.eMsgType.eString);

                        if (StreamMap != null)
                        {
                            StreamMap.Clear();
                        }

                        // The old id is kept so the remote view can still be matched after
                        // ClientID is zeroed.
                        uint cid = this.ClientID;
                        this.ClientID = 0;
                        SetClientID(this.ClientID);
                        ClientStatus = "Standby";
                        IsConnecting = false;
                        StatusUpdate = TryParseResource(this.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "OnBeamOpModelPropertyChanged");
                        _isCancelConnect = false;
                        // The startup audio setting decides the mute flag for the next session.
                        IsMuted = !Properties.Settings.Default.startup_audio_status;
                        SaveMuteStatus(IsMuted);

                        IsFullScreenEnabled = false;

                        // Cleared through the field so the IsCreated handler does not run its
                        // disconnect wait again.
                        _is_created = false;

                        StreamSource = default(ManagedStreamSourceType);

                        // Both branches close this session's remote view in the same way; the kick
                        // flag is cleared through its field.
                        if (IsKicked)
                        {
                            _is_kicked = false;
                            /// close remote view 
                            if (Model.AppSettings.Instance.RemoteViewContentID.cid == cid)
                            {
                                CloseRemoteViewStream(Model.AppSettings.Instance.RemoteViewContentID);

                                if (FindRemoteViewWindow())
                                {
                                    SendNotificationMessage(true, "StopRVStreamUnexpected",
                                        Model.NotificationMessage.eMsgType.eBoolean);
                                    RVID = Model.AppSettings.Instance.RemoteViewContentID = new ManagedContentID() {cid = 0, sid = 0};
                                }
                            }
                        }
                        else
                        {
                            if (Model.AppSettings.Instance.RemoteViewContentID.cid == cid)
                            {
                                CloseRemoteViewStream(Model.AppSettings.Instance.RemoteViewContentID);

                                if (FindRemoteViewWindow())
                                {
                                    SendNotificationMessage(true, "StopRVStreamUnexpected",
                                        Model.NotificationMessage.eMsgType.eBoolean);
                                    RVID = Model.AppSettings.Instance.RemoteViewContentID = new ManagedContentID() {cid = 0, sid = 0};
                                }
                            }
                        }

                        SetDeviceVisible();

                        if (this.BlurStatus)
                        {
                            // Close blur window when connected
                            this.SendBlurMsg(false);
                        }
                        break;
                    case "OnSetCapabilities":
                        // the feature can be used to set model 201 flag
                        if (tmp.ClientUID != this.ClientControlUID)
                        {
                            break;
                        }

                        // Expiry is reset before parsing, so a parse failure leaves conferencing
                        // marked as not expired; errors only go to the console.
                        try
                        {
                            IsVCExpired = false;

                            // The options are parsed as a flat map of string to string; a nested
                            // value makes the parse throw.
                            Dictionary<string, string> jObject = JsonConvert.DeserializeObject<Dictionary<string, string>>(tmp.ServerCapOpt);
                            if (jObject.ContainsKey("APP_VC_END") && jObject["APP_VC_END"] != "0")
                            {
                                // APP_VC_END, when present and not 0, is a date, and expiry comes
                                // one day after it. For example, an end date D counts as expired
                                // once local time passes the start of the day after D.
                                DateTime expireTime = DateTime.Parse(jObject["APP_VC_END"], CultureInfo.InvariantCulture, DateTimeStyles.None).AddDays(1);
                                IsVCExpired = DateTime.Now > expireTime;
                                mybeamopclient.ManagedLog(Model.LogMsgHandler.Command, string.Format("3 Now:{0}\tExpire:{1}",
                                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                                    expireTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
                                Console.WriteLine("3. Now:{0}\tExpire:{1}",
                                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                                    expireTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("OnSetCapabilities:\n{0}", ex.Message);
                        }
                        
                        // Bit 0 of the server feature mask marks model 201, e.g. features 5 sets
                        // the flag and 4 clears it.
                        this.IsModel201 = (tmp.ServerCap.features & 1) != 0;
                        break;

                    #region "LoginCode Procedure"
                    case "OnSetPinCodeConfig":
                        // Runs only for an assigned, matching session. A remembered repeat
                        // disconnects and removes the device. With no pin code the login is sent
                        // at once with an empty code. Otherwise the UI is blurred and the dialog
                        // opens on a worker task that blocks until it closes.
                        if (this.ClientID == 0)
                        {
                            break;
                        }
                        if (tmp.ClientID != this.ClientID)
                        {
                            break;
                        }
                        // Set by OnDeviceRepeated for this UID; the warning tells the user the
                        // device is already connected.
                        if (this._is_repeated)
                        {
                            mybeamopclient.ManagedLog(Model.LogMsgHandler.Error, "OnSetPinCodeConfig: _is_repeated");
                            mybeamopclient.ManagedDisconnect(this.ClientID);

                            mybeamopclient.ManagedRemoveDevice(this.DeviceName, this.IpAddrv4, "", this.ClientControlUID);
                            ShowWarningWindow(Model.WarningMsgWinType.Warning, TryParseResource("ALREADY_CONNECTED_ERROR", "OnBeamOpModelPropertyChanged"));
                            break;
                        }

                        // No pin code: the login goes out at once with an empty code and length 0.
                        if (tmp.PinCodeConfig.pinCodeType == ManagedPinCodeType.ePinCodeTypeNone)
                        {
                            string hostname = Properties.Settings.Default.displayedname;
                            if (string.IsNullOrEmpty(hostname))
                            {
                                hostname = Model.GetAccountFullName.GetUserNameFromWTS();
                            }
                        
                            mybeamopclient.ManagedLogIn(this.ClientControlUID, hostname, string.Empty, 0);
                        }
                        else
                        {
                            SendBlurMsg(true);
                            // ui need to interactive
                            Task.Factory.StartNew(() => {
                                // PropertyValueUint is passed as the dialog timeout. The stored
                                // status text, such as the wrong-code message, is shown once and
                                // then cleared.
                                dialogResult = ShowLoginCodeWindow(_loginCodeWinStatus, this.DeviceName, tmp.PropertyValueUint);
                                IsLoginCodeWindowEnable = false;
                                _loginCodeWinStatus = string.Empty;
                            });

                        }

                        break;
                    #endregion

                    case "OnRemoteViewEnabled":
                        {
                            // If this tile's remote view is the app-wide one and the device
                            // disables it, the stream is closed and both ids are reset to this
                            // session with sid 0. The enabled and visible flags are then set from
                            // a worker task.
                            if (tmp.ClientID != this.ClientID)
                            {
                                break;
                            }

                            // Both cid and sid must match, so a remote view belonging to another
                            // device is left alone.
                            if (this.RVID.cid == Model.AppSettings.Instance.RemoteViewContentID.cid && this.RVID.sid == Model.AppSettings.Instance.RemoteViewContentID.sid)
                            {
                                if (tmp.PropertyValue == false)
                                {
                                    SendNotificationMessage(true, "StopRVStreambyServer", Model.NotificationMessage.eMsgType.eBoolean);
                                    mybeamopclient.ManagedCloseStream(RVID);
                                    Model.AppSettings.Instance.RemoteViewContentID = RVID = new ManagedContentID() { cid = this.ClientID, sid = 0 };

                                }
                            }

                            // Both flags take the device's value together.
                            Task.Factory.StartNew(() => {
                                IsRemoteViewEnabled = IsRemoteViewVisible = tmp.PropertyValue;
                            });
                        }
                        break;
                    case "OnDeviceRemoteViewChanged":
                        {
                            // Same handling as OnRemoteViewEnabled, matched by UID instead of
                            // session id.
                            if (tmp.ClientUID != this.ClientControlUID)
                            {
                                break;
                            }

                            if (this.RVID.cid == Model.AppSettings.Instance.RemoteViewContentID.cid && this.RVID.sid == Model.AppSettings.Instance.RemoteViewContentID.sid)
                            {
                                if (tmp.PropertyValue == false)
                                {
                                    SendNotificationMessage(true, "StopRVStreambyServer", Model.NotificationMessage.eMsgType.eBoolean);
                                    mybeamopclient.ManagedCloseStream(RVID);
                                    Model.AppSettings.Instance.RemoteViewContentID = RVID = new ManagedContentID() { cid = this.ClientID, sid = 0 };
                                }
                            }                    

                            Task.Factory.StartNew(() => {
                                IsRemoteViewEnabled = IsRemoteViewVisible = tmp.PropertyValue;                             
                            });
                        }
                        break;
                    case "OnDeviceNameChanged":

                        // The new name replaces DeviceName; the DeviceName handler then rechecks
                        // the bookmark.
                        if (this.ClientControlUID == tmp.ClientUID)
                        {
                            DeviceName = tmp.ReplaceString;
                        }
                        break;
                    case "OnLocked":
                    case "OnUnlocked":
                        // Locked and unlocked share one case; PropertyValue carries the new state.
                        if (tmp.ClientID != this.ClientID)
                        {
                            break;
                        }
                        IsLocked = tmp.PropertyValue;
                        break;
                    case "OnKickOut":
                        // Three reasons. Maximum connections returns the tile to Standby and
                        // disconnects. A resource kick closes the picker and calls
                        // Connect_Execute, which disconnects while connected, then shows the kick
                        // message. Any other reason closes the picker and shows the message. The
                        // last two mark the tile kicked.
                        if (tmp.ClientID != this.ClientID)
                        {
                            break;
                        }

                        /// 1: others, 2: maximum connection
                        if (tmp.Reason == (int)ManagedReasons.eReasonReachMaximumConnections)
                        {
                            if (this.BlurStatus)
                            {
                                this.SendBlurMsg(false);
                            }

                            this.ConnectResult = 0;
                            this.IsConnecting = false;
                            this.IsLoginCodeWindowEnable = false;
                            this.ClientStatus = "Standby";
                            this.StatusUpdate = TryParseResource(this.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "OnBeamOpModelPropertyChanged"); _loginCodeWinStatus = string.Empty;
                            _is_fail_reason_updated = false;
                            this._isCancelConnect = false;
                            if (mybeamopclient != null)
                            {
                                mybeamopclient.ManagedDisconnect(this.ClientControlUID, this.ClientID);
                            }
                            ShowWarningWindow(Model.WarningMsgWinType.Warning, TryParseResource("MAXIMUM_CONNECTION_REACHED", "OnBeamOpModelPropertyChanged"));
                        }
                        else if (tmp.Reason == (int)ManagedReasons.eReasonKickOut) // Kick from resource
                        {
                            // The picker close, disconnect and message run on a worker task, so
                            // the kick flag below is set first.
                            Task.Factory.StartNew(() =>
                            {
                                CloseContentSharingWindow();
                                Connect_Execute();
                                ShowKickMsg();
                            });
                            IsKicked = true;
                           
                        }
                        else
                        {
                            Task.Factory.StartNew(() =>
                            {
                                // Close content sharing window
                                CloseContentSharingWindow();
                                ShowKickMsg();
                                
                            });
                            IsKicked = true;

                        }
                        break;
                    case "OnStreamOpened":
                        if (tmp.ClientID != this.ClientID)
                        {
                            break;
                        }

                        // Outgoing stream opened. It is ignored unless the status is Connected.
                        // CID is recorded and IsCreated set, which may auto-start. Mute is then
                        // applied: a moderator in strict mode always mutes, otherwise the startup
                        // audio setting decides.
                        if (tmp.StreamDir == ManagedStreamDirection.eDirection_Out)
                        {
                            // device stream
                            if (ClientStatus != "Connected")
                            {
                                //  Sometimes it becomes connected after disconnected once.
                                break;
                            }
                                
                            // CID must be set before IsCreated, because the IsCreated handler may
                            // start the stream using it.
                            CID = tmp.ContentID;
                            IsCreated = true;

                            // e.g. moderator with strict on mutes; with startup audio true and no
                            // strict mode the stream is unmuted.
                            if (this.IsModerator && this.IsStrict)
                            {
                                mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_MUTE);
                                mybeamopclient.ManagedMuteStream(CID);
                            }
                            else
                            {
                                // Set default mute status and set persist mute status
                                if (Properties.Settings.Default.startup_audio_status)
                                {
                                    mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_UNMUTE);
                                    mybeamopclient.ManagedUnmuteStream(CID);
                                }
                                else
                                {
                                    mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_MUTE);
                                    mybeamopclient.ManagedMuteStream(CID);
                                }
                            }
                        }
                        else if (tmp.StreamDir == ManagedStreamDirection.eDirection_In)
                        {
                            // Incoming remote view: recorded as RVID and app-wide, labelled with
                            // this device's name and started at once.
                            RVID = tmp.ContentID;
                            Model.AppSettings.Instance.RemoteViewContentID = RVID;
                            RVDeviceName = DeviceName;
                            mybeamopclient.ManagedStartStream(1, RVID);
                        }

                        // The direction is stored per stream id, so later started, stopped and
                        // closed notices know which kind of stream they concern.
                        if (StreamMap != null)
                        {
                            if (StreamMap.ContainsKey(tmp.ContentID.sid))
                            {
                                StreamMap[tmp.ContentID.sid] = tmp.StreamDir;
                            }
                            else
                            {
                                StreamMap.Add(tmp.ContentID.sid, tmp.StreamDir);
                            }
                        }
                        break;
                    case "OnStreamStarted":
                        {
                            // Starts the window monitor when a window is shared. A started
                            // outgoing stream sets IsStarted and re-sends the current mute state
                            // so the device matches the tile. A stream missing from StreamMap is
                            // ignored.
                            if (this.ClientID != tmp.ContentID.cid)
                            {
                                break;
                            }

                            IntPtr hwnd = WinHandle;
                            // Only window sharing needs the monitor; for the desktop the timer
                            // stays stopped.
                            if (hwnd.ToInt64() != Model.User32.GetDesktopWindow().ToInt64())
                            {
                                if (!_WindowHwndTimer.IsEnabled)
                                {
                                    _WindowHwndTimer.Start();
                                }
                            }
                            // Without a map entry the direction is unknown, so nothing is set.
                            if (StreamMap != null)
                            {
                                if (StreamMap.ContainsKey(tmp.ContentID.sid))
                                {
                                    ManagedStreamDirection dir = StreamMap[tmp.ContentID.sid];
                                    if (dir == ManagedStreamDirection.eDirection_In)
                                    {
                                        Model.AppSettings.Instance.RemoteViewContentID = tmp.ContentID;
                                        RVID = tmp.ContentID;
                                    }
                                    else if (dir == ManagedStreamDirection.eDirection_Out)
                                    {
                                        IsStarted = true;
                                        if (IsMuted)
                                        {
                                            mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_MUTE);
                                            mybeamopclient.ManagedMuteStream(CID);
                                        }
                                        else
                                        {
                                            mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_UNMUTE);
                                            mybeamopclient.ManagedUnmuteStream(CID);
                                        }
                                    }

                                }
                            }
                        }

                    break;
                    case "OnStreamStopped":
                        {
                            // An incoming stream that stops with no remote-view window open is
                            // closed and the app-wide id reset. An outgoing one clears IsStarted.
                            if (this.ClientID != tmp.ContentID.cid)
                            {
                                break;
                            }

                            if (StreamMap != null)
                            {
                                if (StreamMap.ContainsKey(tmp.ContentID.sid))
                                {
                                    ManagedStreamDirection dir = StreamMap[tmp.ContentID.sid];
                                    // With a remote-view window open, the incoming stream is left
                                    // for that window to handle.
                                    if (dir == ManagedStreamDirection.eDirection_In)
                                    {
                                        if (mybeamopclient != null)
                                        {
                                            if (!FindRemoteViewWindow())
                                            {
                                                mybeamopclient.ManagedCloseStream(tmp.ContentID);
                                                Model.AppSettings.Instance.RemoteViewContentID =
                                                    new ManagedContentID() {cid = 0, sid = 0};
                                            }
                                        }
                                    }
                                    else if (dir == ManagedStreamDirection.eDirection_Out)
                                    {
                                        IsStarted = false;
                                    }
                                }
                            }
                        }

                        break;
                    case "OnStreamPaused":
                        // Pause notices set IsPaused, whose handler flips the images and shows
                        // Paused.
                        if (this.ClientID != tmp.ContentID.cid)
                        {
                            break;
                        }
                        IsPaused = true;
                        break;
                    case "OnStreamResumed":
                        // Resume sets IsPaused false and re-sends the mute state so the device
                        // matches the tile.
                        if (this.ClientID != tmp.ContentID.cid)
                        {
                            break;
                        }
                        IsPaused = false;
                        // The mute call goes out after IsPaused has been updated.
                        if (IsMuted)
                        {
                            mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_MUTE);
                            mybeamopclient.ManagedMuteStream(CID);
                        }
                        else
                        {
                            mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_UNMUTE);
                            mybeamopclient.ManagedUnmuteStream(CID);
                        }
                        break;
                    case "OnStreamMuted":
                        // Mute notices are what flip IsMuted; Mute_Execute only sends requests.
                        if (this.ClientID != tmp.ContentID.cid)
                        {
                            break;
                        }
                        IsMuted = true;
                        break;
                    case "OnStreamUnmuted":
                        if (this.ClientID != tmp.ContentID.cid)
                        {
                            break;
                        }
                        IsMuted = false;
                        break;
                    /* TabView: Favorite */
                    case "OnBookmark":
                        // Bookmark notices need no action here; AddFavoriteExecute already changed
                        // the local list.
                        break;
                    case "OnUnbookmark":
                        break;
                    /* TabView: Source Change */
                    case "OnStreamLayoutChanged":
                        // Only the outgoing stream's layout counts. A single view that is not
                        // hidden is treated as Auto, so the leave-full-screen images do not show
                        // for a lone view. Full screen is allowed only with several views on a
                        // started stream.
                        if ((this.ClientID != tmp.ContentID.cid) || ((this.CID.sid != tmp.ContentID.sid)))
                        {
                            break;
                        }
                        
                        // Number, Position are enum
                        uint numofview = tmp.ReturnNumofView;  // view size
                        BeamOp.ManagedPresentationPositon p = tmp.ReturnPosition;  // view index
                        // e.g. one view at the full-screen position becomes Auto, while one hidden
                        // view keeps Hide.
                        if (numofview == 1 && p != ManagedPresentationPositon.eStreamLayoutPositionHide)
                        {
                            Position = ManagedPresentationPositon.eStreamLayoutPositionAuto;
                        }
                        else
                        {
                            Position = tmp.ReturnPosition;
                        }
                        
                        // Stored before the button check below, so Start_Execute's resume logic
                        // sees the new count.
                        NumofView = tmp.ReturnNumofView;
                        LayoutRect = tmp.LayoutRect;
                        // One view turns full screen off; several views turn it on only while
                        // started.
                        if (NumofView == 1)
                        {
                            this.IsFullScreenEnabled = false;
                        }
                        else if (IsStarted == true)
                        {
                            this.IsFullScreenEnabled = true;
                        }

                        // Close menu button, and the content sharing is displayed across the entire screen area.
                        if (Position == ManagedPresentationPositon.eStreamLayoutPositionHide)
                        {
                            // Hide pauses the capture source and sets IsHide. Leaving Hide resumes
                            // the source unless the stream is paused, so a pause survives the
                            // layout change.
                            mybeamopclient.ManagedPauseSource(CID.sid);
                            IsHide = true;
                        }
                        else
                        {
                            // e.g. hidden and playing resumes the source; hidden and paused stays
                            // paused.
                            if (IsHide && !IsPaused)
                            {
                                mybeamopclient.ManagedResumeSource(CID.sid);
                            }
                            IsHide = false;
                        }

                        // The view count also goes to the tile list.
                        SendNotificationMessage(tmp.ReturnNumofView, "SetNumofView", Model.NotificationMessage.eMsgType.eInt);
                        break;
                    case "OnUpdateServerInformations":
                        // Logged before matching, so notices for every session appear in the
                        // trace.
                        Model.AppTraceSources.Instance.AppSource.WriteLine(" OnUpdateServerInformations 0, ClientID {0}, tmp.ClientID {1}", this.ClientID, tmp.ClientID);
                        if (this.ClientID != tmp.ClientID)
                        {
                            break;
                        }
                        // Retries a disconnect whose first call failed, using the notice's MAC
                        // address as the UID; the flag is cleared so the retry runs once.
                        if (Disconnecting && _disconnecting_fail)
                        {
                            mybeamopclient.ManagedDisconnect(tmp.MacAddress, this.ClientID);
                            _disconnecting_fail = false;
                        }
                        break;
                    case "OnDeviceUIDChanged":
                        // 1. ClientUID is MAC address; ClientID is unsigned integer.
                        // 2. ClientUID has action to update bookmark list.
                        if (this.ClientControlUID != tmp.ClientUID)
                        {
                            break;
                        }

                        // The bookmark under the old UID moves to the new one and is written back.
                        // The tile then takes the new UID as both ClientControlUID and MacAddr and
                        // republishes its model flag under it.
                        Model.Bookmark bookmark = mybeamopclient.Bookmark;
                        var device = bookmark.BookmarkList.Find(device1 => device1.MAC == this.ClientControlUID);
                        if (device != null)
                        {
                            device.MAC = tmp.ReplaceString;
                            Model.MyBeamOpClient.Instance.Bookmark = bookmark;
                        }

                        // Both fields take the new value, so UID and MAC matching keep working
                        // after the change.
                        this.ClientControlUID = tmp.ReplaceString;
                        this.MacAddr = tmp.ReplaceString;

                        Tuple<string, bool> tuple = new Tuple<string, bool>(MacAddr, IsModel201);
                        SendNotificationMessage(tuple, "OnIsModel201Changed", Model.NotificationMessage.eMsgType.eTuple);

                        break;
                    case "OnStreamClosed":
                        // Closing an outgoing stream clears IsStarted; the map entry is removed
                        // for either direction.
                        if (this.ClientID != tmp.ContentID.cid)
                        {
                            break;
                        }

                        if (StreamMap != null)
                        {
                            if (StreamMap.ContainsKey(tmp.ContentID.sid))
                            {
                                ManagedStreamDirection dir = StreamMap[tmp.ContentID.sid];
                                if (dir == ManagedStreamDirection.eDirection_Out)
                                {
                                    IsStarted = false;
                                }
                                StreamMap.Remove(tmp.ContentID.sid);
                            }
                        }
                        break;
                    case "OnClientError":
                        // Ignored during a cancelled attempt or in Standby. Otherwise the picker
                        // is closed, the cancel flag suppresses further errors, and
                        // IsAbnormalDisconnect starts the disconnect and the error message.
                        if (tmp.ClientUID != this.ClientControlUID)
                        {
                            break;
                        }
                        if (_isCancelConnect)
                        {
                            return;
                        }
                        if (ClientStatus == "Standby")
                        {
                            return;
                        }

                        // Only this tile's picker is closed.
                        CloseContentSharingWindow();

                        _isCancelConnect = true;
                        Disconnecting = true;
                        IsAbnormalDisconnect = true;
                        break;
                    case "OnSourceError":
                        if (tmp.ClientID != this.ClientID)
                        {
                            break;
                        }
                        // Source errors are posted from worker tasks as plain text with the code.
                        Task.Factory.StartNew(() => { ShowWarningWindow(Model.WarningMsgWinType.Warning, string.Format("Source Error {0}", tmp.ErrorCode)); });
                        break;
                    case "OnSourcePlayError":
                        if (tmp.ClientID != this.ClientID)
                        {
                            break;
                        }
                        Task.Factory.StartNew(() => { ShowWarningWindow(Model.WarningMsgWinType.Warning, string.Format("Source Play Error {0}", tmp.ErrorCode)); });
                        break;
                    case "OnSourceStopError":
                        if (tmp.ClientID != this.ClientID)
                        {
                            break;
                        }
                        Task.Factory.StartNew(() => { ShowWarningWindow(Model.WarningMsgWinType.Warning, string.Format("Source Stop Error {0}", tmp.ErrorCode)); });
                        break;
                    case "OnStartStreamFailed":
                        {
                            // Only for the current outgoing stream. No-resources and full show a
                            // message and keep the stream created; any other code also closes the
                            // stream and clears IsCreated. Every busy flag is cleared and
                            // IsMaximumDeviceReached is set, so the IsCreated false path skips its
                            // disconnect wait.
                            if (this.ClientID != tmp.ContentID.cid)
                            {
                                break;
                            }

                            if (CID.sid != tmp.ContentID.sid)
                            {
                                break;
                            }
                            // Set for every error code, not only when the device is full.
                            IsMaximumDeviceReached = true;
                            string strError = string.Empty;
                            bool close_stream = false;
                            // e.g. the no-resources code shows its message and keeps the stream,
                            // while an unlisted code closes the stream silently.
                            if (tmp.ErrorCode == (int)ManagedErrorCode.eErrorCodeNoResources)
                            {
                                strError = TryParseResource("AIRPLAY_IS_STREAMING", "OnBeamOpModelPropertyChanged");
                            }
                            else if (tmp.ErrorCode == (int)ManagedErrorCode.eErrorCodeIsFull)
                            {
                                strError = TryParseResource("MAXIMUM_PROJECTION_REACHED", "OnBeamOpModelPropertyChanged");
                            }
                            else
                            {
                                close_stream = true;
                            }
                            IsStarted = false;
                            IsStarting = false;
                            IsCreating = false;
                            IsSourceChanged = false;
                            
                            // The stop and close run on a worker task after the flags are cleared.
                            Task.Factory.StartNew(() =>
                            {                              
                                mybeamopclient.ManagedStopStream(CID);
                                if (close_stream)
                                {
                                    mybeamopclient.ManagedCloseStream(CID);
                                    IsCreated = false;
                                }

                                if (!string.IsNullOrEmpty(strError))
                                {
                                    ShowWarningWindow(Model.WarningMsgWinType.Warning, strError);
                                }

                            });
                        }
                        break;
                    case "onModeratorEnabled":
                        // Moderator flags come from the device; their handlers re-raise the
                        // computed button states.
                        if (tmp.ClientID != this.ClientID)
                        {
                            break;
                        }
                        IsModerator = tmp.PropertyValue;
                        break;
                    case "onModeratorStrictEnabled":
                        if (tmp.ClientID != this.ClientID)
                        {
                            break;
                        }
                        IsStrict = tmp.PropertyValue;
                        break;
                    case "onVCStatusChange":
                        // The device reports a conferencing status. Visibility is set, hidden only
                        // when unsupported, and btnVCStatus is updated before the image is chosen.
                        // Available and Locked show as Expired when the capability date has
                        // passed. StreamStarted arms catchAPPVCMute, while any other status tells
                        // listeners conferencing stopped. The UI is unblurred unless a disconnect
                        // is running.
                        if (tmp.ClientID != this.ClientID)
                        {
                            break;
                        }

                        // The raw value is cast straight to VCStatus, so an unknown number takes
                        // the default case below.
                        IsAppVcVisible = tmp.PropertyValueUint != (uint)Model.VCStatus.UnSupportVC;
                        btnVCStatus = (Model.VCStatus)tmp.PropertyValueUint;

                        // Sent before the switch, so listeners learn conferencing stopped even
                        // when the status is later changed to Expired.
                        if (btnVCStatus != Model.VCStatus.StreamStarted)
                        {
                            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new Model.StateChangedMessage.APPVCStateChangedMessage(false));
                        }

                        switch (this.btnVCStatus)
                        {
                            case Model.VCStatus.Unavailable:
                                VCButtonImageSource = VCButtonSuspendedSource;
                                break;
                            case Model.VCStatus.Available:
                                // e.g. an Available status with an expired date shows as Expired,
                                // and AppVC_Execute then warns instead of starting.
                                if (IsVCExpired)
                                {
                                    btnVCStatus = Model.VCStatus.Expired;
                                    VCButtonImageSource = VCButtonExpiredSource;
                                }
                                else
                                {
                                    btnVCStatus = Model.VCStatus.Available;
                                    VCButtonImageSource = VCButtonInActiveSource;
                                }
                                break;
                            case Model.VCStatus.UnSupportVC:
                                {
                                    IsAppVcVisible = false;
                                }
                                break;
                            case Model.VCStatus.StreamStarted:
                                {
                                    // iphone file share in progress
                                    VCButtonImageSource = VCButtonActiveSource;             // set appvc button as activeted state
                                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new Model.StateChangedMessage.APPVCStateChangedMessage(true));
                                    // The next IsMuted set consumes this flag and, in moderator
                                    // strict mode, mutes the device.
                                    catchAPPVCMute = true;
                                }
                                break;
                            case Model.VCStatus.StreamStopped:
                                break;
                            case Model.VCStatus.Expired:
                                btnVCStatus = Model.VCStatus.Expired;
                                VCButtonImageSource = VCButtonExpiredSource;
                                break;
                            case Model.VCStatus.Locked:
                                {
                                    if (IsVCExpired)
                                    {
                                        btnVCStatus = Model.VCStatus.Expired;
                                        VCButtonImageSource = VCButtonExpiredSource;
                                    }
                                    else
                                    {
                                        VCButtonImageSource = VCButtonLockedSource;
                                    }
                                }
                                break;
                            default:
                                VCButtonImageSource = VCButtonExpiredSource;
                                break;
                        }
                        // Ends the blur sent by AppVC_Execute once the device answers.
                        if (!Disconnecting)
                        {
                            SendBlurMsg(false);
                        }
                        break;
                }
            }
            else if (e.PropertyName == "NotifyRViewWidthHeight")
            {
                // The remote-view size is forwarded to the window through the messenger.
                Tuple<int, int> tmp = (Tuple<int, int>)propertyValue;
                propertyValue = null;
                SendNotificationMessage(tmp, "UpdateRViewWidthHeight", Model.NotificationMessage.eMsgType.eTuple);

            }
            else
            {
                // Request notices carry a content id or session id; each Request method filters by
                // it.
                switch (e.PropertyName)
                {
                    case "NotifyRequestStart":
                        RequestStart((ManagedContentID)propertyValue);
                        break;
                    case "NotifyRequestStop":
                        RequestStop((ManagedContentID)propertyValue);
                        break;
                    case "NotifyRequestPause":
                        RequestPause((ManagedContentID)propertyValue);
                        break;
                    case "NotifyRequestResume":
                        RequestResume((ManagedContentID)propertyValue);
                        break;
                    case "NotifyRequestMute":
                        RequestMute((ManagedContentID)propertyValue);
                        break;
                    case "NotifyRequestUnmute":
                        RequestUnmute((ManagedContentID)propertyValue);
                        break;
                    case "NotifyRequestDisconnect":
                        // The value is unboxed as ulong, so the client must raise this notice with
                        // a ulong.
                        if (this.ClientID == (ulong)propertyValue)
                        {
                            RequestDisconnect((ulong)propertyValue);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Switches capture to HWND, a window or the desktop. A window has to report capture
        /// properties, or the previous handle is restored. A started stream retargets and replays
        /// the source. An idle created stream retargets, and on the desktop path also replays.
        /// Without a stream one is created. Failures stop the stream and warn. It ends by clearing
        /// busy flags and calling Start_Execute, which then resumes or starts with the new source.
        /// </summary>
        private async Task ChangeContentSource(IntPtr HWND)
        {
            // The previous handle is kept for the same-handle checks and for rolling back an
            // uncapturable window.
            IntPtr previousHwnd = WinHandle;
            // Any handle other than the desktop takes the window path.
            if (HWND.ToInt64() != Model.User32.GetDesktopWindow().ToInt64())
            {
                BringWindowToFront(HWND);
                WindowCaptureProperty winprop = new WindowCaptureProperty();
                winprop.hwnd = HWND;
                WindowCaptureProperty captureProp = new WindowCaptureProperty();
                captureProp.hwnd = HWND;

                // CreateWindowSharingStream reads the pixel size from winprop.
                bool bRet = mybeamopclient.ManagedGetCaptureWindowProperty(HWND, winprop, captureProp);
                if (bRet)
                {
                    // Selecting the same handle again on a started stream changes nothing except
                    // the flags below.
                    if (IsStarted)
                    {
                        if (HWND != previousHwnd)
                        {
                            if (mybeamopclient != null)
                            {
                                //if previous source is fullscreen/desktop or window capture is different.
                                mybeamopclient.ManagedStopSource(CID.sid);
                                int iRet = mybeamopclient.ManagedChangeTargetWindow(HWND, CID.sid);
                                mybeamopclient.ManagedLog(Model.LogMsgHandler.Command,
                                    string.Format("ManagedChangeTargetWindow ({0}, {1}) : {2}", HWND.ToInt64(),
                                        CID.sid, iRet));
                                iRet = mybeamopclient.ManagedPlaySource(CID.sid);
                                mybeamopclient.ManagedLog(Model.LogMsgHandler.Command,
                                    string.Format("ManagedPlaySource ({0}) : {1}", CID.sid, iRet));
                                if (iRet != 0)
                                {
                                    //if previous source is fullscreen/desktop or window capture is different, but replayed failed
                                    mybeamopclient.ManagedStopSource(CID.sid);
                                    mybeamopclient.ManagedStopStream(CID);
                                    IsCreating = false;
                                    IsStarting = false;
                                    await Task.Factory.StartNew(() =>
                                    {
                                        ShowWarningWindow(Model.WarningMsgWinType.Warning,
                                            string.Format(TryParseResource("START_STREAM_FAILED", "ChangeContentSource"),
                                                iRet));
                                    });
                                }
                                else
                                {
                                    IsSourceChanged = true;
                                }
                            }
                        }
                    }
                    else if (!IsStarted && IsCreated)
                    {
                        // A created stream that is not playing only retargets; Start_Execute plays
                        // it afterwards.
                        if (HWND != previousHwnd)
                        {
                            if (mybeamopclient != null)
                            {
                                mybeamopclient.ManagedStopSource(CID.sid);
                                int iRet = mybeamopclient.ManagedChangeTargetWindow(HWND, CID.sid);
                                mybeamopclient.ManagedLog(Model.LogMsgHandler.Command, string.Format("ManagedChangeTargetWindow ({0}, {1}) : {2}", HWND.ToInt64(), CID.sid, iRet));
                                if (iRet != 0)
                                {
                                    //if previous source is fullscreen/desktop or window capture is different, but replayed failed
                                    mybeamopclient.ManagedStopSource(CID.sid);
                                    mybeamopclient.ManagedStopStream(CID);
                                    IsCreating = false;
                                    IsStarting = false;
                                    await Task.Factory.StartNew(() =>
                                    {
                                        ShowWarningWindow(Model.WarningMsgWinType.Warning,
                                            string.Format(TryParseResource("START_STREAM_FAILED", "ChangeContentSource"),
                                                iRet));
                                    });
                                }
                            }
                        }
                    }
                    else if (!IsCreated)
                    {
                        /// is window capture, simple scan way
                        StreamSource = ManagedStreamSourceType.Screen_Sharing;
                        WinHandle = HWND;
                        // The create result is left to OnStreamOpened.
                        CreateWindowSharingStream("WINDOW", winprop, false);

                    }
                    // Every capturable-window path ends here: window sharing is recorded, the
                    // handle stored, the change flagged and the monitor started.
                    StreamSource = ManagedStreamSourceType.Window_Sharing;
                    WinHandle = HWND;
                    IsSourceChanged = true;
                    if (IsStarted)
                    {
                        BringWindowToFront(WinHandle);
                    }
                    // The monitor follows the new window for minimize, full screen and
                    // destruction.
                    _WindowHwndTimer.Start();
                }
                else
                {
                    //unsupported/not capturable window capture, roll back
                    WinHandle = previousHwnd;
                    // An uncapturable window restores the previous handle and targets it again.
                    IsSourceChanged = true;
                    mybeamopclient.ManagedChangeTargetWindow(WinHandle, CID.sid);
                }
            }
            else
            {

                // Desktop path. A started stream retargets and replays, and WinHandle changes only
                // if the replay succeeds.
                if (IsStarted)
                {
                    if (HWND != previousHwnd)
                    {
                        if (mybeamopclient != null)
                        {
                            //if previous source is fullscreen/desktop or window capture is different.
                            mybeamopclient.ManagedStopSource(CID.sid);
                            int iRet = mybeamopclient.ManagedChangeTargetWindow(HWND, CID.sid);
                            mybeamopclient.ManagedLog(Model.LogMsgHandler.Command, string.Format("ManagedChangeTargetWindow ({0}, {1}) : {2}", HWND.ToInt64(), CID.sid, iRet));
                            iRet = mybeamopclient.ManagedPlaySource(CID.sid);
                            mybeamopclient.ManagedLog(Model.LogMsgHandler.Command, string.Format("ManagedPlaySource ({0}) : {1}", CID.sid, iRet));
                            if (iRet != 0)
                            {
                                //if previous source is fullscreen/desktop or window capture is different, but replayed failed
                                mybeamopclient.ManagedStopSource(CID.sid);
                                mybeamopclient.ManagedStopStream(CID);
                                IsCreating = false;
                                IsStarting = false;
                                await Task.Factory.StartNew(() =>
                                {
                                    ShowWarningWindow(Model.WarningMsgWinType.Warning,
                                        string.Format(TryParseResource("START_STREAM_FAILED", "ChangeContentSource"),
                                            iRet));
                                });
                            }
                            else
                            {
                                WinHandle = HWND;
                                IsSourceChanged = true;

                            }
                        }
                    }
                }
                else if (!IsStarted && IsCreated)
                {
                    // A created stream that is not playing is retargeted and replayed on the
                    // desktop.
                    if (HWND != previousHwnd)
                    {
                        if (mybeamopclient != null)
                        {
                            mybeamopclient.ManagedStopSource(CID.sid);
                            int iRet = mybeamopclient.ManagedChangeTargetWindow(HWND, CID.sid);
                            mybeamopclient.ManagedLog(Model.LogMsgHandler.Command,
                                string.Format("ManagedChangeTargetWindow ({0}, {1}) : {2}", HWND.ToInt64(), CID.sid,
                                    iRet));
                            iRet = mybeamopclient.ManagedPlaySource(CID.sid);
                            mybeamopclient.ManagedLog(Model.LogMsgHandler.Command,
                                string.Format("ManagedPlaySource ({0}) : {1}", CID.sid, iRet));
                            if (iRet != 0)
                            {
                                //if previous source is fullscreen/desktop or window capture is different, but replayed failed
                                mybeamopclient.ManagedStopSource(CID.sid);
                                mybeamopclient.ManagedStopStream(CID);
                                IsCreating = false;
                                IsStarting = false;
                                await Task.Factory.StartNew(() =>
                                {
                                    ShowWarningWindow(Model.WarningMsgWinType.Warning,
                                        string.Format(TryParseResource("START_STREAM_FAILED", "ChangeContentSource"),
                                            iRet));
                                });
                            }
                            else
                            {
                                WinHandle = HWND;
                                IsSourceChanged = true;
                            }
                        }
                    }
                }
                else if (!IsCreated)
                {
                    /// screen capture, simple scan way
                    StreamSource = ManagedStreamSourceType.Screen_Sharing;
                    WinHandle = HWND;
                    // No stream exists yet, so a SCREEN stream is requested.
                    CreateStream("SCREEN", true);
                }

                // normally execute here.
                StreamSource = ManagedStreamSourceType.Screen_Sharing;
                // WinHandle becomes the desktop whatever happened above, so the next monitor tick
                // stops the timer.
                WinHandle = HWND;
                IsSourceChanged = true;
            }

            // The busy flags are cleared so the guard in Start_Execute lets the follow-up start,
            // resume or pause run.
            IsCreating = false;
            IsStarting = false;

            // Start_Execute sees IsSourceChanged set and takes its source-change path.
            await Start_Execute();
        }

        // Message from mainwindow the registed function
        private async void HandleMessage(Model.NotificationMessage msgobj)
        {
            // Every message content is a GCHandle pointer whose Target holds the payload.
            // SendNotificationMessage disposes the handle right after Send returns, so each case
            // reads its payload before awaiting. Most cases compare the payload with this tile's
            // UID or id first.
            GCHandle handle = (GCHandle)msgobj.MsgContent;
            switch (msgobj.MsgName)
            {
                case "TrayPlay":
                    // Tray messages carry the UID of the tile they are for.
                    if (this.ClientControlUID != (string)handle.Target)
                    {
                        break;
                    }
                    mybeamopclient.ManagedStartStream(1, CID);
                    break;
                case "TrayPause":
                    if (this.ClientControlUID != (string)handle.Target)
                    {
                        break;
                    }
                    // Waits half a second before pausing, after the UID check.
                    await Task.Delay(500);
                    mybeamopclient.ManagedPauseStream(CID);
                    break;
                case "TrayResume":
                    if (this.ClientControlUID != (string)handle.Target)
                    {
                        break;
                    }
                    // Resume follows the same full-screen rule as Start_Execute: one view or full
                    // screen resumes in full screen.
                    if (NumofView == 1 || Position == ManagedPresentationPositon.eStreamLayoutPositionFullScreen)
                    {
                        // resume action from full screen to full screen
                        mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_RESUME);
                        await Task.FromResult(mybeamopclient.ManagedResumeStream(CID, (int)ManagedStreamLayoutPosition.eStreamLayoutPositionFullScreen));
                    }
                    else
                    {
                        mybeamopclient.ManagedLogOp(Model.LogMsgHandler.OP_STREAM_RESUME);
                        await Task.FromResult(mybeamopclient.ManagedResumeStream(CID, null));
                    }
                    break;
                case "TrayStop":
                    if (this.ClientControlUID != (string)handle.Target)
                    {
                        break;
                    }
                    mybeamopclient.ManagedStopStream(CID);
                    break;
                case "TrayUnmute":
                // The mute and unmute tray items both toggle through Mute_Execute.
                case "TrayMute":
                    if (this.ClientControlUID != (string)handle.Target)
                    {
                        break;
                    }
                    await Mute_Execute();
                    break;
                case "TrayFScreen":
                    if (this.ClientControlUID != (string)handle.Target)
                    {
                        break;
                    }
                    // Full-screen and leave-full-screen requests from the tray skip the busy flag
                    // used by FullScreen_Execute.
                    await Task.FromResult(mybeamopclient.ManagedSetStreamFullScreen(CID.cid, CID.sid));
                    break;
                case "TrayUFScreen":
                    if (this.ClientControlUID != (string)handle.Target)
                    {
                        break;
                    }
                    await Task.FromResult(mybeamopclient.ManagedSetStreamAutoLayout(CID.cid, CID.sid));
                    break;
                case "UpdateConnected":
                    if (this.ClientControlUID != (string)handle.Target)
                    {

                        break;
                    }

                    // Same reset as OnConnected, triggered by a message instead of a client
                    // notice.
                    OnPropertyChanged("IsLocked");

                    if (StreamMap == null)
                    {
                        StreamMap = new Dictionary<uint, ManagedStreamDirection>();
                    }

                    if (StreamMap != null)
                    {
                        StreamMap.Clear();
                    }
                    IsFullScreenEnabled = false;
                    break;
                case "RestartSourceEngine":
                    // A zero handle skips the restart; otherwise the source of every outgoing
                    // stream is paused and resumed.
                    if (WinHandle == IntPtr.Zero)
                        break;
                    
                    if (StreamMap != null)
                    {
                        // The loop walks a copy of the keys, so the map is not iterated directly.
                        List<uint> StreamIdList = new List<uint>(StreamMap.Keys);
                        foreach (uint id in StreamIdList)
                        {
                            ManagedStreamDirection dir = StreamMap[id];
                            if (dir == ManagedStreamDirection.eDirection_Out)
                            {
                                mybeamopclient.ManagedPauseSource(id);
                                mybeamopclient.ManagedResumeSource(id);
                            }
                        }
                    }
                    break;
                case "RemoveHandler":
                    {
                        if (this.ClientControlUID != (string)handle.Target)
                        {
                            break;
                        }

                        // A tile removed while connecting reports the connect as failed and clears
                        // its stream records.
                        if (IsConnecting)
                        {
                            SendBlurMsg(false);
                            ShowWarningWindow(Model.WarningMsgWinType.Error, TryParseResource("CONNECT_TO_DEVICE_FAILED", "HandleMessage"));

                            if (StreamMap != null)
                            {
                                StreamMap.Clear();
                            }
                        }

                        DispatcherTimer _timer = new DispatcherTimer
                        {
                            Interval = TimeSpan.FromMilliseconds(500) /* Needs to wait sub-thread closing streams*/
                        };
                        // After 500 ms the client handler and all messenger registrations are
                        // dropped, leaving time for streams to close. The timer stops itself after
                        // one tick.
                        _timer.Tick += delegate (object sender, EventArgs args)
                        {
                            mybeamopclient.PropertyChanged -= new PropertyChangedEventHandler(OnBeamOpModelPropertyChanged);
                            GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister(this);
                            _timer.Stop();
                        };
                        _timer.Start();
                    }
                    break;
                case "ForceStopConnect":
                    // Matched by IP; the cancel flag makes OnClientError ignore later errors.
                    if (this.IpAddrv4 != (string)handle.Target)
                    {
                        break;
                    }
                    _isCancelConnect = true;
                    break;
                case "GetWindowListDone":
                    // The picker has listed windows for this session, so the blur ends.
                    uint cid = (uint)handle.Target;

                    if (cid != this.ClientID)
                    {
                        break;
                    }
                    SendBlurMsg(false);
                    break;
                case "UpdateCaptWinInfoToClientControl":
                    // The handle the picker chose for this session. The window is moved onto its
                    // screen, then ChangeContentSource switches capture to it.
                    Tuple<uint, IntPtr> pWinInfo = (Tuple<uint, IntPtr>)handle.Target;

                    if (pWinInfo.Item1 != this.ClientID)
                    {
                        break;
                    }
                    if (mybeamopclient != null)
                    {
                        IntPtr HWND = pWinInfo.Item2;
                        try
                        {
                            this.CheckWindowPos(HWND);
                        }
                        catch(Exception)
                        {
                        } 
                        // Awaited so the switch and the follow-up start finish before the handler
                        // ends.
                        await ChangeContentSource(HWND);
                    }
                    break;
                case "StopRVStream":
                    // Stops only a remote view that belongs to this session.
                    if (Model.AppSettings.Instance.RemoteViewContentID.cid == this.ClientID)
                    {
                        IsRemoteViewVisible = false;
                        CloseRemoteViewStream(Model.AppSettings.Instance.RemoteViewContentID);
                        SendNotificationMessage(true, "StopRVStreambyServer", Model.NotificationMessage.eMsgType.eBoolean);
                    }
                    break;
                case "StartRVStream":
                    if (Model.AppSettings.Instance.RemoteViewContentID.cid == this.ClientID)
                    {
                        uint uid = (uint)handle.Target;
                        // StartRemoteView runs on a worker task and shows the window through the
                        // dispatcher.
                        await Task.Factory.StartNew(() => StartRemoteView(uid));
                    }
                    break;
                case "BlurStatus":
                    // Keeps this tile's blur flag in step with the app-wide state.
                    this.BlurStatus = (bool)handle.Target;
                    break;
                case "LoginCodeDlgResult":
                    this.LoginCodeDlgResult = (bool)handle.Target;
                    break;
                case "LoginCode":
                    this.LoginCode = handle.Target as String;
                    break;
                case "CloseRVWindow":
                    // Closes this session's remote-view stream and resets both ids to cid 0, sid
                    // 0.
                    if (Model.AppSettings.Instance.RemoteViewContentID.cid == this.ClientID)
                    {
                        CloseRemoteViewStream(Model.AppSettings.Instance.RemoteViewContentID);
                        this.RVID = Model.AppSettings.Instance.RemoteViewContentID = new ManagedContentID() { cid = 0, sid = 0 };
                    }
                    break;
                case "CloseMainWindow":
                    break;
                case "ConnectSelectedDevice":
                    // The payload is name then UID, or IP then MAC for manual devices, and either
                    // match connects a tile that is not connected. A payload with fewer than two
                    // items throws ArgumentOutOfRangeException.
                    List<string> deviceinfo = handle.Target as List<string>;
                    if (!IsConnected && deviceinfo[0] == DeviceName && deviceinfo[1] == ClientControlUID)
                    {
                        Connect_Execute();
                    }
                    else if (!IsConnected && deviceinfo[0] == IpAddrv4 && deviceinfo[1] == MacAddr)
                    {
                        Connect_Execute();
                    }
                    break;
                case "UpdateManualDeviceConnecting":
                    {
                        string uid = (string)handle.Target;
                        if (this.ClientControlUID != uid)
                        {
                            break;
                        }
                    }
                    // Reached only when the UID matches; the inner break leaves the switch for
                    // other tiles.
                    IsConnecting = true;
                    break;
                case "Startup_Audio_Status":
                    // A changed startup setting applies only while disconnected, so a live session
                    // keeps its mute state.
                    if (!IsConnected)
                    {
                        IsMuted = !Properties.Settings.Default.startup_audio_status;
                    }
                    break;
                case "OnIsModel201Changed":
                    // Another tile's UID change republishes the model flag; this tile takes it
                    // when the MAC matches.
                    var propertyValue = (Tuple<string, bool>) handle.Target;
                    if (propertyValue.Item1 != this.MacAddr)
                    {
                        break;
                    }
                    this.IsModel201 = propertyValue.Item2;
                    break;
                case "HasAudio":
                    HasAudio = (bool)handle.Target;
                    OnPropertyChanged("HasAudio");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The blur is requested through the client's notice property, so it reaches the blur
        /// listener and every tile's notice handler, which has no case for BlurEffect.
        /// </summary>
        private void SendBlurMsg(bool bEnable)
        {
            Model.BeamOpProperty BlurMsg = new Model.BeamOpProperty() { PropertyName = "BlurEffect", PropertyValue = bEnable };
            mybeamopclient.NotifyBeamOpPropertyChange = BlurMsg;
        }

        private void StartSourceEngine(IntPtr hwnd, bool bEnable)
        {
        }

        private void PauseSourceEngine()
        {
        }

        private void ResumeSourceEngine()
        {
        }

        #region AppVC
        /// <summary>
        /// Conferencing state. catchAPPVCMute is armed by StreamStarted and consumed by the next
        /// IsMuted set.
        /// </summary>
        private Model.VCStatus _btnVCStatus = Model.VCStatus.Unavailable;
        private bool _is_app_vc_visible = false;
        private bool _is_vc_expired = false;
        /// <summary>
        /// Only the IsMuted setter reads and clears it.
        /// </summary>
        private bool catchAPPVCMute = false;
        public string VCButtonImageSource
        {
            get => _vcButtonImageSource;
            set
            {
                _vcButtonImageSource = value;
                OnPropertyChanged("VCButtonImageSource");
            }
        }

        public bool IsAppVcVisible
        {
            get => _is_app_vc_visible;
            set
            {
                _is_app_vc_visible = value;
                OnPropertyChanged("IsAppVcVisible");
            }
        }

        public bool IsVCExpired
        {
            get => _is_vc_expired;
            set
            {
                _is_vc_expired = value;
                OnPropertyChanged("IsVCExpired");
            }
        }

        /// <summary>
        /// Unavailable opens settings on the Conferencing page for this session. Available and
        /// StreamStarted blur the UI and start or stop the conferencing stream, and the answer
        /// comes back as onVCStatusChange, which unblurs. Expired shows a warning, and the other
        /// listed states do nothing.
        /// </summary>
        public async Task AppVC_Execute()
        {
            switch (btnVCStatus)
            {
                case Model.VCStatus.Unavailable:
                    // Open Setting window for user to connect to App_Conf
                    await Task.Run(() =>
                    {
                        Task.Delay(10);
                        Tuple<uint, string> tuple = new Tuple<uint, string>(ClientID, "Conferencing");
                        SendNotificationMessage(tuple, "OpenSettings", Model.NotificationMessage.eMsgType.eTuple);
                    });
                    break;
                case Model.VCStatus.Available:
                    // Start receiving content from device and announce that the files are ready for OOB conference
                    SendBlurMsg(true);                                       // Blur all ui
                    // The blur stays until onVCStatusChange arrives.
                    mybeamopclient.ManagedStartVCStream(CID);
                    break;
                case Model.VCStatus.StreamStarted:
                    // Stop file receiving mode and close announcement
                    SendBlurMsg(true);                                       // Blur all ui
                    mybeamopclient.ManagedStopVCStream(CID);
                    break;
                case Model.VCStatus.Expired:
                    ShowWarningWindow(Model.WarningMsgWinType.Warning, TryParseResource("BYOM_TRIAL_EXPIRED", "AppVC_Execute"));
                    break;
                case Model.VCStatus.UnSupportVC:
                    break;
                case Model.VCStatus.StreamStopped:
                    break;
                case Model.VCStatus.Locked:
                    break;
                default:
                    VCButtonImageSource = VCButtonExpiredSource;
                    break;
            }
        }

        #endregion

        //-----------------------------------------------------------------------------------------------------
        // Support Methods
        //-----------------------------------------------------------------------------------------------------
        public void CheckWindowPos(IntPtr hwnd)
        {
            Model.User32.RECT fullRect = new Model.User32.RECT();
            Model.User32.GetWindowRect(Model.User32.GetDesktopWindow(), ref fullRect);
            Model.User32.RECT targetRect = new Model.User32.RECT();
            Model.User32.GetWindowRect(hwnd, ref targetRect);

            // The screen holding the window defines the bounds. A window not fully inside is moved
            // by the smallest shift that keeps its size, then brought to front.
            System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.FromHandle(hwnd);
            System.Drawing.Rectangle resolution = screen.Bounds;

            if (!(targetRect.left >= resolution.Left &&
                targetRect.top >= resolution.Top &&
                targetRect.right <= resolution.Right &&
                targetRect.bottom <= resolution.Bottom))
            {
                // The new left is the old left clamped to screen left through screen right minus
                // width. For example, an 800-wide window at left 1500 on a 0 to 1920 screen moves
                // to 1120, and a window wider than the screen is pinned to the left edge.
                int x = Math.Max(resolution.Left, Math.Min(targetRect.left,
                    resolution.Right - (targetRect.right - targetRect.left)));
                int y = Math.Max(resolution.Top, Math.Min(targetRect.top,
                    resolution.Bottom - (targetRect.bottom - targetRect.top)));
                Model.User32.MoveWindow(hwnd, x, y, (targetRect.right - targetRect.left),
                    (targetRect.bottom - targetRect.top), true);
            }

            // Always called, so the window is focused and a minimized one restored even when no
            // move was needed.
            BringWindowToFront(hwnd);
        }

        private System.Drawing.Rectangle GetAllScreensBounds()
        {
            System.Drawing.Rectangle bounds = System.Windows.Forms.Screen.AllScreens[0].Bounds;
            foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens)
            {
                bounds = System.Drawing.Rectangle.Union(bounds, screen.Bounds);
            }
            return bounds;
        }
        /// <summary>
        /// Returns true when the named value exists under HKEY_LOCAL_MACHINE and is a string.
        /// Errors are printed and give false.
        /// </summary>
        public bool CheckRegedit(string keyPathSub, string keyName)
        {
            bool bRet_value = false;

            try
            {
                string keypath = @"SOFTWARE\" + keyPathSub;

                // On 64-bit systems the path goes through WOW6432Node in the 64-bit view, which
                // reaches the 32-bit area of the registry.
                if (Environment.Is64BitOperatingSystem)
                {
                    keypath = @"SOFTWARE\WOW6432Node\" + keyPathSub;
                }
                else
                {
                    keypath = @"SOFTWARE\" + keyPathSub;
                }

                // The 64-bit view is requested in both cases; on a 32-bit system it falls back to
                // the only view.
                Microsoft.Win32.RegistryKey rk1 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);

                using (Microsoft.Win32.RegistryKey rk = rk1.OpenSubKey(keypath))
                {
                    if (rk != null)
                    {
                        object obj = rk.GetValue(keyName);
                        if (obj is string)
                            bRet_value = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }

            return bRet_value;
        }

        /// <summary>
        /// Chooses the path the same way as CheckRegedit. It returns the string value, null for a
        /// missing or non-string value, or empty when the key is absent or reading fails.
        /// </summary>
        public string GetRegedit(string keyPathSub, string keyName)
        {
            string str_value = string.Empty;

            try
            {
                string keypath = @"SOFTWARE\WOW6432Node\" + keyPathSub;

                if (Environment.Is64BitOperatingSystem)
                {
                    keypath = @"SOFTWARE\WOW6432Node\" + keyPathSub;
                }
                else
                {
                    keypath = @"SOFTWARE\" + keyPathSub;
                }

                Microsoft.Win32.RegistryKey rk1 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);

                using (Microsoft.Win32.RegistryKey rk = rk1.OpenSubKey(keypath))
                {
                    if (rk != null)
                    {
                        object obj = rk.GetValue(keyName);
                        // as string gives null when the value is missing or has another type.
                        str_value = obj as string;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }

            return str_value;
        }

        /// <summary>
        /// Keeps the main window on the desktop area before the login dialog opens. Each coordinate
        /// outside 0 through desktop size in DIPs minus window size is clamped, using the DPI
        /// factors to turn pixels into DIPs. For example, at 150% a 2880-pixel-wide desktop is 1920
        /// DIPs, so a 400-wide window at left 1700 moves to 1520.
        /// </summary>
        private void MoveToView()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (ThreadStart)delegate ()
            {
                Views.MainWindow win_main = Application.Current.Windows.OfType<Views.MainWindow>().FirstOrDefault();
                if (win_main != null)
                {
                    PresentationSource source = PresentationSource.FromVisual(win_main);
                    if (source != null)
                    {
                        // M11 and M22 of the device transform are the horizontal and vertical DPI
                        // scale, e.g. 1.5 at 150%.
                        double dpiFactorW = source.CompositionTarget.TransformToDevice.M11;
                        double dpiFactorH = source.CompositionTarget.TransformToDevice.M22;

                        Point relativePoint = win_main.PointToScreen(new Point(0, 0));
                        Rect realWinSize = new Rect(new Point(relativePoint.X * dpiFactorW, relativePoint.Y * dpiFactorH), new Size(win_main.Width * dpiFactorW, win_main.Height * dpiFactorH));

                        Model.User32.RECT screenSize = new Model.User32.RECT();
                        Model.User32.GetWindowRect(Model.User32.GetDesktopWindow(), ref screenSize);

                        // Only coordinates outside the allowed range are changed, so a window
                        // already on screen stays where it is.
                        if (win_main.Left < 0 || win_main.Left > (screenSize.right / dpiFactorW) - win_main.Width)
                        {
                            win_main.Left = Math.Max(0, Math.Min(screenSize.right / dpiFactorW - win_main.Width, realWinSize.Left / dpiFactorW));
                        }
                        if (win_main.Top < 0 || win_main.Top > (screenSize.bottom / dpiFactorH) - win_main.Height)
                        {
                            win_main.Top = Math.Max(0, Math.Min(screenSize.bottom / dpiFactorH - win_main.Height, realWinSize.Top / dpiFactorH));
                        }
                    }
                }
            });
        }

 #endregion
    /// <summary>
    /// Wraps the payload in a GCHandle provider and posts its pointer under msgName through the
    /// MVVM Light messenger. Send delivers synchronously, so the handle is disposed in finally
    /// right after it returns, and recipients have to read the payload before returning or
    /// awaiting. Exceptions are printed and swallowed.
    /// </summary>
    private void SendNotificationMessage(object target, string msgName, Model.NotificationMessage.eMsgType msgType = Model.NotificationMessage.eMsgType.eObject)
        {
            Model.GCHandleProvider handle = null;
           
            try
            {
                handle = new Model.GCHandleProvider(target);
                Model.NotificationMessage msgobj = new Model.NotificationMessage()
                {
                    MsgName = msgName,
                    MsgType = msgType,
                    MsgContent = handle.Pointer
                };

                // Every registered recipient of this message type receives it, including this
                // tile's own HandleMessage.
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(msgobj);
            }
            catch (Exception ex)
            {
                Console.WriteLine("SendNotificationMessage exception:" + ex.Message);
            }
            finally
            {
                // Disposed even when Send throws, so a failed send does not keep the handle.
                if (handle != null)
                {
                    handle.Dispose();
                }
            }
        }
        /// <summary>
        /// Looks up a string resource and returns empty when it is missing or the lookup throws,
        /// logging the error tagged with the calling method named in sClass.
        /// </summary>
        private string TryParseResource(string resourceName, string sClass)
        {
            string rscString = string.Empty;
            try
            {
                rscString = (string)System.Windows.Application.Current.FindResource(resourceName);
            }
            catch (System.Exception e)
            {
                mybeamopclient.ManagedLog(Model.LogMsgHandler.Error, "[" + sClass + "][TryParseResource]" + e.Message + "\r\n" + e.StackTrace);
            }
            return rscString;
        }

        /// <summary>
        /// Parameterless delegate returning object, so Dispatcher.Invoke in CheckWarningWindowOpen
        /// can hand back the bool result.
        /// </summary>
        public delegate object MyDelegate();

    }
}
