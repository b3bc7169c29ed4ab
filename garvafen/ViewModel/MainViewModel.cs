using System;
using System.Net;
using System.Xml;
using System.Linq;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using garvafen.Views;
using garvafen.Model;
using Messenger = GalaSoft.MvvmLight.Messaging.Messenger;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml.Serialization;
using Bluegrams.Application;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using BeamOp;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using static garvafen.Model.Kernel32;
using Newtonsoft.Json;
using static garvafen.Model.AppSettings;
using static garvafen.Model.MyBeamOpClient;
using System.Collections.Specialized;
using System.Threading;
using System.Globalization;
using System.Text;
using System.Windows.Documents;
using Microsoft.Win32;

namespace garvafen.ViewModel
{
    /// <summary>
    /// Holds all main-window state; ViewModelBase supplies OnPropertyChanged and
    /// OnPropertyChangedExt. OnMainViewModelPropertyChanged looks up every name raised through them
    /// by reflection, so each raised name must match a public property of this class exactly or
    /// that lookup throws.
    /// </summary>
    class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Static, so every instance shares it. It is taken around each bulk read or rewrite of
        /// DiscoveryUserControl and ConnectedDeviceUserControl, including inside Filter. Monitor
        /// locks are re-entrant, so Filter can take it again when SortDeviceList calls Refresh
        /// while already holding it on the same thread.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Pack URIs for the settings button. OnMainViewModelPropertyChanged switches between the
        /// plain pair and the update pair whenever IsUpdateAvailAble changes; the two bound image
        /// properties start with the plain pair.
        /// </summary>
        private static readonly string SettingButtonActiveSource = "/BELVEFEN App;component/Resources/button_setting_active.png";
        private static readonly string SettingButtonClickSource = "/BELVEFEN App;component/Resources/button_setting_click.png";
        private static readonly string SettingButtonUpdateActiveSource = "/BELVEFEN App;component/Resources/button_setting_update_active.png";
        private static readonly string SettingButtonUpdateClickSource = "/BELVEFEN App;component/Resources/button_setting_update_click.png";

        /// <summary>
        /// Public backing fields for IsMainUIEnable and IsSearchFocused. Writing a field directly
        /// raises no change notification, so bindings only follow writes made through the
        /// properties.
        /// </summary>
        public bool _isMainUIEnable;
        public bool _isSearchFocused;
        /// <summary>
        /// Static flag that remembers the display was reported off. With it, the display-on branch
        /// of ProcessMessage sends RestartSourceEngine once per off-to-on transition rather than on
        /// every on or dimmed report.
        /// </summary>
        private static bool _isOffScreen = false;

        /// <summary>
        /// Loading animation image, created once at construction from a relative pack URI inside
        /// the application assembly.
        /// </summary>
        public ImageSource loadingAnimUriSource = new BitmapImage(new Uri("/BELVEFEN App;component/Resources/loading_animation.gif", UriKind.Relative));
        /// <summary>
        /// Resolved once in the field initializer. FindResource throws when the key is absent, and
        /// that exception would fail construction before the constructor body runs.
        /// </summary>
        private readonly string _searchTitleName = (string)Application.Current.FindResource("NEARBY_BELVEFEN");

        /// <summary>
        /// Legacy settings file name. The constructor copies this file to the new name only when
        /// the new file is missing, and it is never written again by this class.
        /// </summary>
        private readonly string strOldSysCfgName = "portable.config";
        /// <summary>
        /// Current settings file name. It is set on PortableSettingsProvider before ApplyProvider,
        /// and RestoreBookmark later reads the same file for legacy bookmark nodes.
        /// </summary>
        private readonly string strNewSysCfgName = "setting.config";
        /// <summary>
        /// Bookmark JSON file name. Combined with the per-user settings folder, it becomes
        /// MyBeamOpClient.Instance.BookmarkListFileFullName.
        /// </summary>
        private readonly string strBookmarkListFullName = "FavoriteList.json";

        /// <summary>
        /// Named manual-reset event used as the single-instance marker. It is held in a static
        /// field so the handle stays open for the life of the process, and any later process
        /// opening the same name gets createdNew false.
        /// </summary>
        private static EventWaitHandle s_event;
        private readonly IntPtr _monitor_window_handle = User32.GetDesktopWindow();

        /// <summary>
        /// Window whose WndProcCalled event feeds ProcessMessage. Its Handle is also the target of
        /// the display power registration, so it must exist before registerMonitorNotification
        /// runs.
        /// </summary>
        private readonly SpongeWindow _sponge;
        /// <summary>
        /// Built once in the constructor and returned by ClosingCommand. It passes the window's
        /// CancelEventArgs to OnClosingCommand so the close can be cancelled.
        /// </summary>
        private readonly RelayCommand<CancelEventArgs> _closingCommand;

        /// <summary>
        /// Backing lists, created lazily by their properties. SortDeviceList replaces the first two
        /// with newly sorted instances, so code must read them through the properties each time
        /// instead of keeping the instance.
        /// </summary>
        private ObservableCollection<ClientControl> _deviceusercontrol;
        private ObservableCollection<ClientControl> _connecteddeviceusercontrol;
        private ObservableCollection<ClientControl> _gc_deviceusercontrol;

        /// <summary>
        /// While Refreshing is true, each SortDeviceList run stops _timer and returns without
        /// sorting.
        /// </summary>
        private bool _refreshing = false;
        private bool _isUpdateAvailable = false;
        /// <summary>
        /// Set first in WindowClosing_Execute; SortDeviceList and UpdatedeviceList both return
        /// early once it is true, so queued callbacks leave the lists alone during shutdown.
        /// </summary>
        private bool _isClosing = false;

        /// <summary>
        /// Shared one-shot re-sort trigger, started after nearly every list edit. Its tick calls
        /// SortDeviceList once and stops it again.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// One-shot timers for startup and busy handling. The startup ones each fire once after a
        /// fixed delay: 1 s for the .aqj argument, 10 s for the update check and 500 ms for opening
        /// the source. _BusyTimeoutTimer fires when the blur has stayed on for 50 ms.
        /// </summary>
        private DispatcherTimer _AQJChkTimer;
        private DispatcherTimer _OTAChkTimer;
        private DispatcherTimer _BusyTimeoutTimer;
        private DispatcherTimer _StartSourceEngineTimer;

        /// <summary>
        /// Cached default views of the two lists. SortDeviceList fetches them again after replacing
        /// the collections, because a default view belongs to one collection instance.
        /// </summary>
        private ICollectionView _deviceControlView;
        private ICollectionView _connectedDeviceControlView;

        /// <summary>
        /// Handle returned by RegisterPowerSettingNotification; WindowClosing_Execute passes it to
        /// UnregisterPowerSettingNotification. It stays zero when no sponge window existed at
        /// registration.
        /// </summary>
        private IntPtr _hMonitorOn;

        private string _settingButtonActiveImageSource = SettingButtonActiveSource;
        private string _settingButtonClickImageSource = SettingButtonClickSource;
        /// <summary>
        /// IP of a manual add in flight. CreateManualDevice sets it after ManagedAddManualDevice,
        /// and HandleManualDevice resets it to empty once the device appears in the standby list
        /// and the connect is issued.
        /// </summary>
        private string _manualConnectIP = string.Empty;
        /// <summary>
        /// Same instance as MyBeamOpClient.Instance, cached in the constructor; every native call
        /// in this class goes through it.
        /// </summary>
        private MyBeamOpClient mybeamopclient;
        private WindowState _windowState = WindowState.Normal;
        private bool _clearSearchTextVisible;

        /// <summary>
        /// Starts true. OnClosingCommand sets it false when the window hides to the tray;
        /// ShowWarningWindow, the tray Open command and a loopback WM_COPYDATA set it true again.
        /// </summary>
        private bool _IsMainUIVisible = true;
        private bool _isLoadingSpinnerEnable;
        private bool _isBusy;
        private double _speedRatio;
        /// <summary>
        /// Backing field for SelectedUserControl; the property setter ignores null, so only a
        /// non-null control ever replaces it.
        /// </summary>
        private ClientControl selectUserControl;

        /// <summary>
        /// Watermark text for the empty search box; it is reloaded from resources whenever the box
        /// loses focus or is clicked away from while empty.
        /// </summary>
        private string _textWaterMark;
        private string _textFilter;
        private readonly Regex curlyBracketRegex = new Regex("\\{(.+?)\\}");

        /// <summary>
        /// Background blur flag that also acts as the "operation in progress" gate.
        /// Settings_Execute, CheckSearchBoxthenConnect and the AQJ paths do nothing while it is
        /// true. Setting it true arms _BusyTimeoutTimer, and setting it false clears the busy
        /// state.
        /// </summary>
        private bool _bkgBlurEffectValue;

        /// <summary>
        /// Goes false when ManagedOpenSource fails with the no-audio-input code. The value is
        /// broadcast as HasAudio and copied into each discovery control created afterwards.
        /// </summary>
        private bool _hasaudio = true;

        /// <summary>
        /// Order matters here. The client is initialised before handlers attach, the sponge window
        /// exists before the power registration, and _timer exists before RestoreBookmark, which
        /// starts it. Only the first instance, or any instance when the multi-instance file exists,
        /// gets settings, timers and the Messenger registration. A refused instance logs its
        /// version and shuts down.
        /// </summary>
        public MainViewModel()
        {
            // Trace output from data binding is cut to Critical, so ordinary binding warnings no
            // longer reach the trace listeners.
            PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Critical;

            // Singleton shared with the rest of the program. ClosingCommand is created here so it
            // exists before any window binding reads it.
            mybeamopclient = MyBeamOpClient.Instance;
            _closingCommand = new RelayCommand<CancelEventArgs>(OnClosingCommand, null);

            // Option files are searched in the folder of the running executable, not in the
            // working directory.
            string exePath = Process.GetCurrentProcess().MainModule.FileName;
            string exeFolder = Path.GetDirectoryName(exePath);
            DirectoryInfo beampath = new DirectoryInfo(exeFolder);

            // Check option files
            FileInfo[] debugFile = beampath.GetFiles("belvefen.debug");
            // Each GetFiles call matches only the exact file name, so every array holds zero or
            // one entry, and a non-zero Length means the option file is present.
            FileInfo[] multicastOnly = beampath.GetFiles("multicast.only");
            FileInfo[] broadcastOnly = beampath.GetFiles("broadcast.only");
            FileInfo[] dumpFile = beampath.GetFiles("discovery.dump");

            // Initialize beamop client
            bool isDebugMode = false;
            // For example, an empty file named multicast.only beside the executable makes
            // useMulticastOnly true; the other two switches work the same way with their own file
            // names.
            bool useMulticastOnly = multicastOnly.Length != 0;
            bool useBroadcastOnly = broadcastOnly.Length != 0;
            bool useDumpFile = dumpFile.Length != 0;
            mybeamopclient.ManagedInitDeviceManager(Assembly.GetExecutingAssembly().GetName().Version.ToString(), isDebugMode, useMulticastOnly, useBroadcastOnly, useDumpFile);
            // Client notifications arrive as PropertyChanged on the client and are sorted out by
            // OnBeamOpModelPropertyChanged. This view model's own changes go to
            // OnMainViewModelPropertyChanged, which drives search, blur and update-icon side
            // effects.
            mybeamopclient.PropertyChanged += OnBeamOpModelPropertyChanged;
            PropertyChanged += OnMainViewModelPropertyChanged;

            // Register UserControlCollection event handler
            DiscoveryUserControl.CollectionChanged += this.OnDiscoveryUserControl_CollectionChanged;

            // Register SessionSwitch event handler
            SystemEvents.SessionSwitch += new SessionSwitchEventHandler(this.SystemEvents_SessionSwitch);

            // Init beamop client log path
            string logsPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\BeamOp\logs\";
            // The logs folder sits under the per-user local application data folder;
            // CreateDirectory also builds any missing parent folders before the path is passed to
            // ManagedSetLogPath.
            if (!System.IO.Directory.Exists(logsPath))
            {
                DirectoryInfo di = System.IO.Directory.CreateDirectory(logsPath);
            }
            mybeamopclient.ManagedSetLogPath(logsPath);

            // SpongeWindow 
            _sponge = new SpongeWindow();
            // Every message the sponge window receives reaches ProcessMessage, which acts only on
            // WM_COPYDATA from another instance and on WM_POWERBROADCAST display-state changes.
            _sponge.WndProcCalled += (s, e) => ProcessMessage(e);

            // To monitor display screen
            registerMonitorNotification();

            // The UI starts enabled with animation speed 1.7; the blur handling later keeps
            // IsMainUIEnable opposite to the blur flag.
            IsMainUIEnable = true;
            SpeedRatio = 1.7d;

            // createdNew tells whether this process created the named event; false means another
            // process already holds an event of that name open.
            s_event = new EventWaitHandle(false, EventResetMode.ManualReset, "GarvaFen#startup", out bool createdNew);
            // A second instance quits unless the multi-instance file exists. The else branch runs
            // for the first instance or whenever that file exists, so together the two conditions
            // cover every case.
            if (!createdNew && !AppTraceSources.IsMultiInstanceFileExist())
            {
                // indicate close beamop if it's already running and there is no multi-instance file
                mybeamopclient.ManagedLog((int)Channel.VERBOSE, "[Check IsMultiInstanceFileExist]");
                // Shutdown does not end the constructor. Execution still reaches ShowVersion, but
                // none of the settings, timers or Messenger registration below are set up.
                Application.Current.Shutdown();
            }
            else if (createdNew || AppTraceSources.IsMultiInstanceFileExist())
            {
                // Folder name example: FriendlyName "My App.exe" loses its spaces to "MyApp.exe"
                // and then its extension, giving a folder "MyApp" under the user's Documents
                // folder.
                string processName = AppDomain.CurrentDomain.FriendlyName;
                string title = Path.GetFileNameWithoutExtension(processName.Replace(" ", string.Empty));
                string pathSettingFile = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\" + title;

                // Created on first run; later runs find it and skip creation.
                if (!Directory.Exists(pathSettingFile))
                {
                    DirectoryInfo di = Directory.CreateDirectory(pathSettingFile);
                }

                // Load Setting Config
                PortableSettingsProviderBase.SettingsDirectory = pathSettingFile;
                // The provider is given its folder and file name before ApplyProvider attaches it
                // to the default settings object.
                PortableSettingsProvider.SettingsFileName = strNewSysCfgName;
                PortableSettingsProvider.ApplyProvider(Properties.Settings.Default);

                FileInfo oldSystemConfigFilePath = new FileInfo(pathSettingFile + @"\" + strOldSysCfgName);
                FileInfo newSystemConfigFilePath = new FileInfo(pathSettingFile + @"\" + strNewSysCfgName);

                // Legacy copy: the old file is copied only when the new one does not exist yet, so
                // an existing setting.config is never overwritten and later runs skip the copy.
                if (oldSystemConfigFilePath.Exists && !newSystemConfigFilePath.Exists) File.Copy(oldSystemConfigFilePath.FullName, newSystemConfigFilePath.FullName);

                // The client keeps the bookmark list at this full path, inside the same per-user
                // settings folder.
                FileInfo bookmarkFile = new FileInfo(pathSettingFile + @"\\" + strBookmarkListFullName);
                MyBeamOpClient.Instance.BookmarkListFileFullName = bookmarkFile.FullName;

                // The watermark text comes from the resource dictionary. TryParseResource logs a
                // missing key and returns an empty string instead of throwing.
                TextWaterMark = TryParseResource("SEARCH_WATERMARK", "MainViewModel");

                // Startup timer to clean up device list
                _timer = new DispatcherTimer();
                // 10 ms one-shot timer. The tick sorts once and stops, so each _timer.Start
                // elsewhere schedules a single re-sort right after the current dispatcher work.
                _timer.Interval = TimeSpan.FromMilliseconds(10);
                _timer.Tick += new EventHandler(delegate (object sender, EventArgs args)
                {
                    SortDeviceList();
                    _timer.Stop();
                });

                // Runs after _timer exists because it starts the timer at its end, and it hands
                // the bookmark list to the client as JSON.
                RestoreBookmark();

                // One second after startup, the command line is checked once for an .aqj file
                // argument. The check therefore runs after the constructor has returned and the
                // dispatcher is processing messages.
                _AQJChkTimer = new DispatcherTimer();
                _AQJChkTimer.Interval = TimeSpan.FromMilliseconds(1000);
                _AQJChkTimer.Tick += new EventHandler((sender, args) =>
                {
                    AppStartupMainAQJ();
                    _AQJChkTimer.Stop();
                });
                _AQJChkTimer.Start();

                // Armed when BkgBlurEffectValue turns true and stopped when it turns false. The
                // spinner, the busy flag and the disabled UI therefore appear only if the blur
                // lasts longer than 50 ms.
                _BusyTimeoutTimer = new DispatcherTimer();
                _BusyTimeoutTimer.Interval = TimeSpan.FromMilliseconds(50);
                _BusyTimeoutTimer.Tick += new EventHandler((sender, args) =>
                {
                    IsLoadingSpinnerEnable = true;
                    IsBusy = true;
                    IsMainUIEnable = false;
                    _BusyTimeoutTimer.Stop();
                });

                // After 500 ms the source is opened once. The timer is stopped first, so the tick
                // cannot repeat during or after the open.
                _StartSourceEngineTimer = new DispatcherTimer();
                _StartSourceEngineTimer.Interval = TimeSpan.FromMilliseconds(500);
                _StartSourceEngineTimer.Tick += new EventHandler((object sender, EventArgs e) =>
                {
                    _StartSourceEngineTimer.Stop();

                    if (mybeamopclient != null)
                    {
                        // Zero means success. Failures come back as negated ErrorCode values,
                        // which is why the comparisons below negate the enum.
                        int result = mybeamopclient.ManagedOpenSource();
                        if (result != 0)
                        {
                            mybeamopclient.ManagedLog((int)Channel.INFO, string.Format("OpenSource failed {0}", result));
                            // check if the open source is failed due to no audio device available
                            if(result == -(int)ErrorCode.eErrAudioNoInput)
                            {
                                // Only the no-audio-input failure changes state: _hasaudio becomes
                                // false and HasAudio is broadcast to listeners. Other failures are
                                // only logged.
                                _hasaudio = false;
                                SendNotificationMessage(_hasaudio, "HasAudio", NotificationMessage.eMsgType.eBoolean);
                            }
                            else if(result == -(int)ErrorCode.eErrVideoInitFailed)
                            {
                            }
                        }
                        // Mute, the connection cap and the video quality are applied whether or
                        // not the open succeeded, using the persisted settings and
                        // AppSettings.MaxConnectCount.
                        if (Properties.Settings.Default.muteaudio)
                        {
                            mybeamopclient.ManagedMutePCVolume();
                        }
                            
                        // Set Max Num of Connection
                        mybeamopclient.ManagedSetMaxNumOfSource(AppSettings.MaxConnectCount);
                        // Set Video Max Quality
                        mybeamopclient.ManagedSetVideoQuality((int)Properties.Settings.Default.videoquality);
                    }

                    // To Start Main Window's window proceure message
                    BringMainWindowBacktoFront();
                });
                _StartSourceEngineTimer.Start();

                // The update check runs once, ten seconds after startup, on the background thread
                // that CheckOTA starts.
                _OTAChkTimer = new DispatcherTimer();
                _OTAChkTimer.Interval = TimeSpan.FromMilliseconds(10000);
                _OTAChkTimer.Tick += new EventHandler((sender, args) =>
                {
                    CheckOTA();
                    _OTAChkTimer.Stop();
                });
                _OTAChkTimer.Start();

                // Reports the current network state once at startup; the handler below repeats the
                // full adapter scan on each availability change event.
                OnNetworkAvailabilityChanged();

                NetworkChange.NetworkAvailabilityChanged += (s, e) =>
                {
                    OnNetworkAvailabilityChanged();
                };

                // Registers for every NotificationMessage on the default Messenger, including
                // messages this class sends itself. An AQJIPAddr message sent from ProcessMessage
                // therefore comes back into HandleMessage.
                Messenger.Default.Register<NotificationMessage>(this, HandleMessage);
            }

            // Writes the application title and assembly version to the client log; a refused
            // instance reaches this line too.
            ShowVersion();
        }

        /// <summary>
        /// Bound visibility of the main UI. It is true except while the window is hidden in the
        /// tray.
        /// </summary>
        public bool IsMainUIVisible
        {
            get
            {
                return _IsMainUIVisible;
            }
            set
            {
                _IsMainUIVisible = value;
                OnPropertyChanged("IsMainUIVisible");
            }
        }

        /// <summary>
        /// Always the single instance built in the constructor.
        /// </summary>
        public RelayCommand<CancelEventArgs> ClosingCommand
        {
            get
            {
                return _closingCommand;
            }
        }

        /// <summary>
        /// Image path bound to the settings button's normal state; OnMainViewModelPropertyChanged
        /// changes it when IsUpdateAvailAble changes.
        /// </summary>
        public string SettingButtonActiveImageSource
        {
            get
            {
                return _settingButtonActiveImageSource;
            }

            set
            {
                _settingButtonActiveImageSource = value;
                OnPropertyChanged("SettingButtonActiveImageSource");
            }
        }

        public string SettingButtonClickImageSource
        {
            get
            {
                return _settingButtonClickImageSource;
            }

            set
            {
                _settingButtonClickImageSource = value;
                OnPropertyChanged("SettingButtonClickImageSource");
            }
        }

        /// <summary>
        /// Lazily takes the default view of the current DiscoveryUserControl. SortDeviceList
        /// replaces it with the view of the re-sorted collection and installs Filter on that view;
        /// its order and filter decide the positions IndexOf returns.
        /// </summary>
        public ICollectionView DeviceControlView
        {
            get
            {
                if (_deviceControlView == null)
                {
                    _deviceControlView = CollectionViewSource.GetDefaultView(DiscoveryUserControl);
                }

                return _deviceControlView;
            }

            set
            {
                // OnPropertyChangedExt carries both the old and the new view with the change
                // event.
                ICollectionView oldValue = _deviceControlView;
                _deviceControlView = value;
                OnPropertyChangedExt("DeviceControlView", oldValue, value);
            }
        }

        /// <summary>
        /// Same lazy default-view pattern for ConnectedDeviceUserControl; this class never installs
        /// a filter on it.
        /// </summary>
        public ICollectionView ConnectedDeviceControlView
        {
            get
            {
                if (_connectedDeviceControlView == null)
                {
                    _connectedDeviceControlView = CollectionViewSource.GetDefaultView(ConnectedDeviceUserControl);
                }

                return _connectedDeviceControlView;
            }

            set
            {
                _connectedDeviceControlView = value;
                OnPropertyChanged("ConnectedDeviceControlView");
            }
        }

        /// <summary>
        /// Turning it true switches the settings button to the update images and tells an open
        /// settings window to show its upgrade state; false restores the plain images. It is
        /// written from the CheckOTA background thread and from the UpdateAvailable message.
        /// </summary>
        public bool IsUpdateAvailAble
        {
            get
            {
                return _isUpdateAvailable;
            }
            set
            {
                _isUpdateAvailable = value;
                OnPropertyChanged("IsUpdateAvailAble");
            }
        }

        /// <summary>
        /// Sort gate: while it is true, SortDeviceList only stops _timer.
        /// </summary>
        public bool Refreshing
        {
            get
            {
                return _refreshing;
            }

            set
            {
                _refreshing = value;
                OnPropertyChanged("Refreshing");
            }
        }

        /// <summary>
        /// Shown by OnRequestFilterTextChanged once the box has text. ClearSearchText_Execute and
        /// the TextFilter handler hide it when the text becomes empty.
        /// </summary>
        public bool ClearSearchTextVisible
        {
            get
            {
                return _clearSearchTextVisible;
            }

            set
            {
                _clearSearchTextVisible = value;
                OnPropertyChanged("ClearSearchTextVisible");
            }
        }

        /// <summary>
        /// Spinner flag, set together with IsBusy and IsMainUIEnable by the busy timer, by
        /// BlurEffect notifications from the client and by the BlurEffect message.
        /// </summary>
        public bool IsLoadingSpinnerEnable
        {
            get
            {
                return _isLoadingSpinnerEnable;
            }

            set
            {
                _isLoadingSpinnerEnable = value;
                OnPropertyChanged("IsLoadingSpinnerEnable");
            }
        }

        /// <summary>
        /// Busy flag that always travels with the spinner flag; no code in this class reads it back
        /// except the BlurEffect handling that sets both.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }

            set
            {
                _isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        /// <summary>
        /// Set to 1.7 in the constructor and not changed anywhere else in this class.
        /// </summary>
        public double SpeedRatio
        {
            get
            {
                return _speedRatio;
            }

            set
            {
                _speedRatio = value;
                OnPropertyChanged("SpeedRatio");
            }
        }

        /// <summary>
        /// Kept opposite to the blur flag: the blur-off handler sets it true, and the busy timer
        /// and the BlurEffect paths set it false.
        /// </summary>
        public bool IsMainUIEnable
        {
            get
            {
                return _isMainUIEnable;
            }

            set
            {
                _isMainUIEnable = value;
                OnPropertyChanged("IsMainUIEnable");
            }
        }

        /// <summary>
        /// Setting it false takes keyboard focus away from the search box (see
        /// MainUIMouseDown_Execute), and OnMainViewModelPropertyChanged then restores the watermark
        /// text.
        /// </summary>
        public bool IsSearchFocused
        {
            get
            {
                return _isSearchFocused;
            }

            set
            {
                _isSearchFocused = value;
                OnPropertyChanged("IsSearchFocused");
            }
        }

        /// <summary>
        /// Found and manually added devices that are not connected. It is created lazily, and the
        /// setter raises the extended change carrying the old collection instance.
        /// </summary>
        public ObservableCollection<ClientControl> DiscoveryUserControl
        {
            get
            {
                if (_deviceusercontrol == null)
                {
                    _deviceusercontrol = new ObservableCollection<ClientControl>();
                }

                return _deviceusercontrol;
            }

            set
            {
                var oldValue = _deviceusercontrol;
                _deviceusercontrol = value;
                this.OnPropertyChangedExt("DiscoveryUserControl", oldValue, value);
            }
        }

        /// <summary>
        /// Connected devices. After each re-sort they are ordered favourites first and then by name
        /// in ordinal order, and each item's TabColor follows its position.
        /// </summary>
        public ObservableCollection<ClientControl> ConnectedDeviceUserControl
        {
            get
            {
                if (_connecteddeviceusercontrol == null)
                {
                    _connecteddeviceusercontrol = new ObservableCollection<ClientControl>();
                }

                return _connecteddeviceusercontrol;
            }

            set
            {
                _connecteddeviceusercontrol = value;
                OnPropertyChanged("ConnectedDeviceUserControl");
            }
        }

        public ObservableCollection<ClientControl> GC_DeviceUserControl
        {
            get
            {
                if (_gc_deviceusercontrol == null)
                {
                    _gc_deviceusercontrol = new ObservableCollection<ClientControl>();
                }

                return _gc_deviceusercontrol;
            }

            set
            {
                _gc_deviceusercontrol = value;
                OnPropertyChanged("GC_DeviceUserControl");
            }
        }

        /// <summary>
        /// Null assignments are ignored, so clearing the selection in the view leaves the previous
        /// control stored here.
        /// </summary>
        public ClientControl SelectedUserControl
        {
            get
            {
                return this.selectUserControl;
            }

            set
            {
                // A null value returns before any change notification is raised.
                if (value == null) return;
                this.selectUserControl = value;
                OnPropertyChanged("SelectedUserControl");
            }
        }

        public string TextWaterMark
        {
            get
            {
                return _textWaterMark;
            }

            set
            {
                _textWaterMark = value;
                OnPropertyChanged("TextWaterMark");
            }
        }


        /// <summary>
        /// Search box text; it also serves as the connect target for AddIpList and
        /// FilterTextEnterPressedCmd.
        /// </summary>
        public string TextFilter
        {
            get
            {
                return _textFilter;
            }

            set
            {
                // The old value is kept so OnMainViewModelPropertyChanged can tell shortened text
                // from lengthened text.
                string oldValue = _textFilter;

                _textFilter = value;

                // Refresh runs before the change is announced. Filter therefore re-evaluates and
                // re-highlights every discovery control with the new text before the TextFilter
                // handler runs.
                DeviceControlView.Refresh();

                // Must be raised through OnPropertyChangedExt, because the TextFilter branch of
                // OnMainViewModelPropertyChanged casts the event args to
                // PropertyChangedExtendedEventArgs to read the old and new values.
                OnPropertyChangedExt("TextFilter", oldValue, value);
            }
        }

        /// <summary>
        /// Resolved once at construction from the NEARBY_BELVEFEN resource; it has no setter.
        /// </summary>
        public string SearchTitleName
        {
            get
            {
                return _searchTitleName;
            }
        }

        public int BkgBlurRadius { get; set; }

        /// <summary>
        /// Besides the visual blur, this is the busy gate. Every set reaches
        /// OnMainViewModelPropertyChanged, which arms or cancels the busy timer and broadcasts
        /// BlurStatus even when the value is unchanged, so callers check the current value before
        /// setting it.
        /// </summary>
        public bool BkgBlurEffectValue
        {
            get
            {
                return _bkgBlurEffectValue;
            }
            set
            {
                _bkgBlurEffectValue = value;
                OnPropertyChanged("BkgBlurEffectValue");
            }
        }

        /// <summary>
        /// Each getter builds a new RelayCommand on every read. All the CanExecute methods return
        /// true, so these commands are always enabled.
        /// </summary>
        public ICommand NotifyIconOpenCommand => new RelayCommand(NotifyIconOpen_Execute, NotifyIconOpen_CanExecute);

        public ICommand NotifyIconExitCommand => new RelayCommand(NotifyIconExit_Execute, NotifyIconExit_CanExecute);

        /// <summary>
        /// Clears the search box through ClearSearchText_Execute.
        /// </summary>
        public ICommand ClearSearchText => new RelayCommand(ClearSearchText_Execute, ClearSearchText_CanExecute);

        /// <summary>
        /// AddIpList and FilterTextEnterPressedCmd both run the same connect path with the current
        /// search text.
        /// </summary>
        public ICommand AddIpList => new RelayCommand(AddIpList_Execute, AddIpList_CanExecute);

        /// <summary>
        /// Opens settings, unless the blur shows that another operation is in progress.
        /// </summary>
        public ICommand Settings => new RelayCommand(Settings_Execute, Settings_CanExecute);

        /// <summary>
        /// Fired on text edits from the view; it only controls the clear button's visibility.
        /// </summary>
        public ICommand FilterTextChangedCommand => new RelayCommand(FilterTextChangedCommand_Execute, FilterTextChangedCommand_CanExecute);

        public ICommand MainUIMouseDown => new RelayCommand(MainUIMouseDown_Execute, MainUIMouseDown_CanExecute);

        public ICommand FilterTextEnterPressedCmd => new RelayCommand(FilterTextEnterPressedCmd_Execute, FilterTextEnterPressedCmd_CanExecute);

        /// <summary>
        /// WindowLoaded sizes the main window to its content.
        /// </summary>
        public ICommand WindowLoaded => new RelayCommand(WindowLoaded_Execute, WindowLoaded_CanExecute);

        /// <summary>
        /// WindowClosing runs the full shutdown sequence with no close-to-tray check.
        /// </summary>
        public ICommand WindowClosing => new RelayCommand(WindowClosing_Execute, WindowClosing_CanExecute);

        /// <summary>
        /// Each change is turned into a MainWindowHide message for Normal and Minimized by
        /// OnMainViewModelPropertyChanged.
        /// </summary>
        public WindowState WindowState
        {
            get
            {
                return _windowState;
            }

            set
            {
                _windowState = value;
                OnPropertyChanged("WindowState");
            }
        }
        /// <summary>
        /// Walks the view in its current sort and filter order and returns the zero-based position
        /// of the first item equal to item. It returns -1 when the item is filtered out or absent;
        /// for example, with visible items A, B, C, searching B gives 1. Cost grows linearly with
        /// the view size.
        /// </summary>
        public static int IndexOf(ICollectionView view, object item)
        {
            var seqView = view.GetEnumerator();
            int index = 0;

            while (seqView.MoveNext())
            {
                if (object.Equals(item, seqView.Current)) return index;
                index++;
            }

            return -1;
        }

        /// <summary>
        /// Searches every adapter's IPv4 unicast addresses for one equal to address and returns its
        /// mask. IPAddress.None, a shared static instance, means no adapter owns that address,
        /// which lets callers compare the result by reference.
        /// </summary>
        public static IPAddress GetSubnetMask(IPAddress address)
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation unicastIPAddressInformation in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        if (address.Equals(unicastIPAddressInformation.Address))
                        {
                            return unicastIPAddressInformation.IPv4Mask;
                        }
                    }
                }
            }
            return IPAddress.None;
        }

        /// <summary>
        /// Looks for an open window whose Name equals name, running the search on the dispatcher so
        /// it can be called from any thread. Windows whose Name is empty never match a non-empty
        /// name.
        /// </summary>
        public static bool IsWindowOpen(string name)
        {
            bool bRet = false;

            // Invoke blocks until the delegate has run, so bRet holds the result by the time it is
            // returned.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                new ThreadStart(delegate ()
                {
                    var _window = Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window.Name.Equals(name));
                    if (_window != null)
                    {
                        bRet = true;
                    }
                    else
                    {
                        bRet = false;
                    }
                }
            ));

            return bRet;
        }
        public IPAddress GetNetworkAddress(IPAddress address, IPAddress subnetMask)
        {
            byte[] ipAdressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            if (ipAdressBytes.Length != subnetMaskBytes.Length)
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");

            byte[] networkAddressBytes = new byte[ipAdressBytes.Length];
            for (int i = 0; i < networkAddressBytes.Length; i++)
            {
                networkAddressBytes[i] = (byte)(ipAdressBytes[i] & (subnetMaskBytes[i]));
            }
            return new IPAddress(networkAddressBytes);
        }


        public bool CheckTheSameSubnet(String ip)
        {
            NetworkInterface[] nInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface adapter in nInterfaces)
            {
                foreach (IPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    // Skips adapters that are down, loopback addresses and IPv6 addresses, so only
                    // live IPv4 interfaces are compared.
                    if (adapter.OperationalStatus != OperationalStatus.Up) continue;
                    if (IPAddress.IsLoopback(unicast.Address)) continue;
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetworkV6) continue;

                    IPAddress address = unicast.Address;
                    int ipAddress = BitConverter.ToInt32(address.GetAddressBytes(), 0);

                    // The mask is looked up again by address; an IPAddress.None result, compared
                    // by reference against the shared instance, skips this address.
                    IPAddress subnetMask = GetSubnetMask(address);
                    if (subnetMask == IPAddress.None)
                        continue;

                    IPAddress searchIpAddress = IPAddress.Parse(ip);

                    IPAddress searchNetwork = GetNetworkAddress(searchIpAddress, subnetMask);
                    IPAddress localNetwork = GetNetworkAddress(address, subnetMask);

                    // The first local network that matches ends the search with true; false is
                    // returned only after every address has been tried.
                    if (searchNetwork.Equals(localNetwork))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Moves to the dispatcher, asks the OS to make hwnd the foreground window, then requests
        /// SW_RESTORE, which returns a minimized or maximized window to its normal size.
        /// ShowWindowAsync posts the request instead of waiting for the target window.
        /// </summary>
        public void BringWindowToFront(IntPtr hwnd)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                new ThreadStart(() =>
                {
                    User32.SetForegroundWindow(hwnd);
                    User32.ShowWindowAsync(new HandleRef(null, hwnd), (int)ShowWindowCmd.SW_RESTORE);
                }
            ));
        }

        /// <summary>
        /// Connects to a device given by IP. If IPandUIDMap already ties the IP to a UID, a
        /// connected control with that UID is refused with a warning and a discovery control with
        /// it is connected directly. Otherwise the IP goes to ManagedAddManualDevice and is kept in
        /// _manualConnectIP. The connect then happens in HandleManualDevice once the device appears
        /// in the standby list.
        /// </summary>
        public void CreateManualDevice(string ipaddr, string name, string macaddr)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                new ThreadStart(() =>
                {
                    // Snapshot of the connected list, taken before any connect call is made.
                    var controls = ConnectedDeviceUserControl.ToArray();
                    string displayName;
                    // First scan from Bottom list to see if this device is already connected.
                    if (MyBeamOpClient.IPandUIDMap != null)
                    {
                        // An IP with no mapped UID, or a null map, falls through to the manual add
                        // below.
                        if (MyBeamOpClient.IPandUIDMap.ContainsKey(ipaddr))
                        {
                            var uid = MyBeamOpClient.IPandUIDMap[ipaddr];
                            var existingtopcontrol = controls.Where(i => i.ClientControlUID == uid).FirstOrDefault();
                            if (existingtopcontrol != null)
                            {
                                // Already connected: a warning is shown and nothing is added.
                                ShowWarningWindow(WarningMsgWinType.Warning, TryParseResource("ALREADY_CONNECTED_ERROR", "CreateManualDevice"));
                                return;
                            }
                            else
                            {
                                // Second scan from Upper list and search for UID that has been cached, 
                                // to check whether it exists in Upper list, if yes, then simply connect it again.
                                ClientControl[] copiedDevice = DiscoveryUserControl.ToArray();
                                ClientControl existingbottomcontrol = copiedDevice.Where(i => i.ClientControlUID == uid).FirstOrDefault();
                                if (existingbottomcontrol != null)
                                {
                                    // Display name sent with the connect: the saved displayedname,
                                    // or the session user name when that is empty. Every connect
                                    // path in this class uses the same fallback.
                                    displayName = Properties.Settings.Default.displayedname;
                                    if (string.IsNullOrEmpty(displayName)) displayName = GetAccountFullName.GetUserNameFromWTS();
                                    mybeamopclient.ManagedLogOp((int)BeamOp.ManagedLoggerOp.eOPConnect);
                                    // The control's IP is overwritten with the typed address
                                    // before connecting, so the connect goes to what the user
                                    // entered.
                                    existingbottomcontrol.IpAddrv4 = ipaddr;
                                    int result = mybeamopclient.ManagedConnect(existingbottomcontrol.IpAddrv4, existingbottomcontrol.Port, displayName, existingbottomcontrol.ClientControlUID);
                                    // ManagedConnect returning -1 is treated as already connected.
                                    // Any other value counts as started, and
                                    // UpdateManualDeviceConnecting is broadcast with the control's
                                    // UID.
                                    if (result == -1)
                                    {
                                        ShowWarningWindow(WarningMsgWinType.Warning, TryParseResource("ALREADY_CONNECTED_ERROR", "CreateManualDevice"));
                                    }
                                    else
                                    {
                                        SendNotificationMessage(existingbottomcontrol.ClientControlUID, "UpdateManualDeviceConnecting", NotificationMessage.eMsgType.eString);
                                    }

                                    return;
                                }
                            }
                        }
                    }
                    // First sighting of this IP: the client is asked to add it as a manual device,
                    // and the IP is remembered for HandleManualDevice.
                    mybeamopclient.ManagedAddManualDevice(ipaddr);
                    _manualConnectIP = ipaddr;
                }
            ));
        }

        /// <summary>
        /// Shows the exit warning modally on the dispatcher and returns true only for a true dialog
        /// result; false or null, as when the window is simply closed, counts as no.
        /// </summary>
        public bool ShowWarningExitDialog(string strMsg)
        {
            bool? bRet = default(bool?);

            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                new ThreadStart(() =>
                {
                    Window mainwindow = System.Windows.Application.Current.MainWindow;

                    WarningExitWindow new_warnExitWindow = new WarningExitWindow(strMsg, mainwindow);
                    bool? result = new_warnExitWindow.ShowDialog();
                    if (result.HasValue && result.Value)
                    {
                        bRet = true; //yes button clicked
                    }
                    else
                    {
                        bRet = false; //no button clicked
                    }
                }
            ));

            return (bool)bRet;
        }

        /// <summary>
        /// Same pattern as ShowWarningExitDialog for a WarningMsg of the given type, owned by
        /// Application.Current.MainWindow.
        /// </summary>
        public bool ShowWarningDialog(WarningMsgWinType type, string strMsg)
        {
            bool? bRet = default(bool?);

            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                new ThreadStart(() =>
                {
                    Window mainwindow = System.Windows.Application.Current.MainWindow;

                    WarningMsg new_warnWindow = new WarningMsg(type, strMsg, mainwindow);
                    bool? result = new_warnWindow.ShowDialog();
                    if (result.HasValue && result.Value)
                    {
                        bRet = true; //yes button clicked
                    }
                    else
                    {
                        bRet = false; //no button clicked
                    }
                }
            ));

            return (bool)bRet;
        }

        /// <summary>
        /// Central warning path. It returns false at once when another warning window is already
        /// open, so warnings never stack. Otherwise it makes the UI visible, turns the blur on,
        /// moves the window back on screen, brings it forward and shows the dialog modally, then
        /// turns the blur off afterwards. Turning the blur off clears the busy state, so a warning
        /// also ends any busy spinner.
        /// </summary>
        public bool ShowWarningWindow(WarningMsgWinType type, string strMsg)
        {
            bool? bRet = default(bool?);
            // Both window names are checked, because a warning can be shown with or without a
            // cancel button; each check runs synchronously on the dispatcher.
            if (IsWindowOpen("WarningWin") || IsWindowOpen("WarningWinWithCancel"))
            {
                return false;
            }

            // If UI is not visible, let user bring main window up.
            if (!IsMainUIVisible)
            {
                IsMainUIVisible = true;
            }

            Process currentProcess = Process.GetCurrentProcess();
            Process[] existingProcess = Process.GetProcessesByName(currentProcess.ProcessName);
            foreach (Process process in existingProcess) // only one instance will be there
            {
                IntPtr windowHandle = process.MainWindowHandle;
                break;
            }

            // Turning the blur on arms the 50 ms busy timer. While the modal dialog is open the
            // timer can fire and show the busy state, which the blur-off step below clears.
            if (!BkgBlurEffectValue)
            {
                BkgBlurEffectValue = true;
            }

            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                new ThreadStart(() =>
                {
                    // MoveToView runs first, so the window is inside the desktop bounds before it
                    // is brought forward and used as the dialog owner.
                    MoveToView();

                    // If in this case, bring main window up
                    BringMainWindowBacktoFront();

                    // The owner is found by type rather than through Application.MainWindow, so it
                    // is the MainWindow instance even if another window has since become the
                    // application's main window.
                    var _mainWindow = Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow);

                    WarningMsg new_warnWindow = new WarningMsg(type, strMsg, _mainWindow);
                    bool? result = new_warnWindow.ShowDialog();
                    bRet = result;
                }
            ));

            if (BkgBlurEffectValue)
            {
                BkgBlurEffectValue = false;
            }

            return (bool)bRet;
        }

        /// <summary>
        /// Tray Open marks the UI visible, then shows, restores and activates the main window.
        /// </summary>
        public void NotifyIconOpen_Execute()
        {
            IsMainUIVisible = true;
            BringMainWindowBacktoFront();
        }

        public bool NotifyIconOpen_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Tray Exit calls ManagedCloseVCDevice and ends the process with code 0 at once.
        /// WindowClosing_Execute does not run on this path, so favourite bookmarks are not
        /// refreshed and ManagedCloseSource is not called here.
        /// </summary>
        public void NotifyIconExit_Execute()
        {
            mybeamopclient.ManagedCloseVCDevice();
            Environment.Exit(0);
        }

        public bool NotifyIconExit_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Hides the clear button first; setting TextFilter to empty then lets the TextFilter
        /// handler remove manual devices tied to the old text and reset the name colours. Text that
        /// is already empty returns early and raises no change.
        /// </summary>
        public void ClearSearchText_Execute()
        {
            ClearSearchTextVisible = false;
            if (string.IsNullOrEmpty(TextFilter))
            {
                return;
            }
            TextFilter = string.Empty;
        }

        public bool ClearSearchText_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Connects using the search text; an empty or null box does nothing.
        /// </summary>
        public void AddIpList_Execute()
        {
            if (string.IsNullOrEmpty(TextFilter))
            {
                return;
            }
            CheckSearchBoxthenConnect(TextFilter);
        }

        public bool AddIpList_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Returns without opening settings while the blur is on.
        /// </summary>
        public void Settings_Execute()
        {
            if (BkgBlurEffectValue) return;

            ShowSettingWindow();
        }

        public bool Settings_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Runs on each text change from the view. It only shows the clear button; the filtering
        /// itself happens in TextFilter's setter.
        /// </summary>
        public void FilterTextChangedCommand_Execute()
        {
            OnRequestFilterTextChanged();
        }

        public bool FilterTextChangedCommand_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// A click on the main UI restores the watermark when the box is empty and drops search
        /// focus, and the IsSearchFocused change resets the watermark again in
        /// OnMainViewModelPropertyChanged.
        /// </summary>
        public void MainUIMouseDown_Execute()
        {
            if (string.IsNullOrEmpty(TextFilter))
            {
                TextWaterMark = TryParseResource("SEARCH_WATERMARK", "MainUIMouseDown_Execute");
            }
            // Remove focus so that TextFilter controls will lost focus
            IsSearchFocused = false;
        }

        public bool MainUIMouseDown_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Enter in the search box behaves like AddIpList: empty text is ignored, anything else
        /// goes to CheckSearchBoxthenConnect.
        /// </summary>
        public void FilterTextEnterPressedCmd_Execute()
        {
            if (string.IsNullOrEmpty(TextFilter))
            {
                return;
            }
            CheckSearchBoxthenConnect(TextFilter);
        }

        public bool FilterTextEnterPressedCmd_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// After loading, the main window sizes itself to its content in both directions; a missing
        /// main window, or one of another type, is ignored.
        /// </summary>
        public void WindowLoaded_Execute()
        {
            var _mainWindow = Application.Current.MainWindow as MainWindow;
            if (_mainWindow != null) _mainWindow.SizeToContent = SizeToContent.WidthAndHeight;
        }

        public bool WindowLoaded_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Receives the window's CancelEventArgs through ClosingCommand. Setting e.Cancel keeps the
        /// window object alive, so NotifyIconOpen_Execute can show it again. Without close-to-tray,
        /// cleanup runs and the close goes ahead.
        /// </summary>
        public void OnClosingCommand(CancelEventArgs e)
        {
            // With "close to tray" on, the window only hides and the app stays in the tray, whose
            // Open brings the window back.
            if (Properties.Settings.Default.closetotray)
            {
                e.Cancel = true;
                IsMainUIVisible = false;
                Application.Current.MainWindow.Hide();
                return;
            }
            WindowClosing_Execute();
        }

        /// <summary>
        /// Shutdown sequence. It marks the view model as closing, detaches from the client, and
        /// copies the names and IPs of favourite controls into the saved bookmark entries matched
        /// by MAC. It then stores the bookmark back and closes the VC device and the source. When
        /// any connection exists it tells other components to stop, and finally it drops the
        /// Messenger and power registrations. Session logoff calls it too.
        /// </summary>
        public void WindowClosing_Execute()
        {
            // Set before anything else, so a queued SortDeviceList or UpdatedeviceList callback
            // returns without touching the lists being saved.
            _isClosing = true;
            _timer?.Stop();

            if (mybeamopclient != null)
            {
                // Detaching first keeps late client notifications out of the list code during
                // shutdown.
                mybeamopclient.PropertyChanged -= OnBeamOpModelPropertyChanged;

                // Save the device list changed
                var favoriteControls = ((ConnectedDeviceUserControl.ToList()).FindAll(delegate (ClientControl device) { return device.IsFavorite; })).ToList().Concat((DiscoveryUserControl.ToList()).FindAll(delegate (ClientControl device) { return device.IsFavorite; }).ToList()).ToList();
                // Favourites from both lists are matched to saved bookmark entries by MAC; an
                // entry with no matching favourite keeps its stored name and IP.
                Bookmark savedBookmark = mybeamopclient.Bookmark;
                foreach (DeviceInfo deviceInfo in savedBookmark.BookmarkList)
                {
                    ClientControl findItem = favoriteControls.Find(delegate (ClientControl device) { return device.MacAddr == deviceInfo.MAC; });
                    if (findItem != null)
                    {
                        if (deviceInfo.NAME != findItem.DeviceName)
                        {
                            deviceInfo.NAME = findItem.DeviceName;
                        }

                        if (deviceInfo.IP != findItem.IpAddrv4)
                        {
                            deviceInfo.IP = findItem.IpAddrv4;
                        }
                    }
                }

                // The edited bookmark is written back through the Bookmark property after the
                // loop.
                MyBeamOpClient.Instance.Bookmark = savedBookmark;

                // close virtual camera device
                mybeamopclient.ManagedCloseVCDevice();

                // Close beamop opened socket
                int result = mybeamopclient.ManagedCloseSource();
                // A non-zero close result is only logged, and shutdown continues.
                if (result != 0)
                {
                    mybeamopclient.ManagedLog((int)Channel.INFO, string.Format("Close Source Failed {0}", result));
                }
            }

            // CloseMainWindow is broadcast only while ConnectList holds entries, meaning some
            // device was moved to the connected list.
            if (AppSettings.Instance.ConnectList.Count() != 0)
            {
                // Notify other components to stop all services before Main Window is closing
                SendNotificationMessage(true, "CloseMainWindow", NotificationMessage.eMsgType.eBoolean);
            }

            // Using Messenger to let other usercontrol to remove handler, else it will cause memory leak
            Messenger.Default.Unregister(this);

            // Stop the monitor of display inactive and active
            User32.UnregisterPowerSettingNotification(_hMonitorOn);
        }

        public bool WindowClosing_CanExecute()
        {
            return true;
        }

        public bool ValidateIPv4(string ipString)
        {
            if (String.IsNullOrWhiteSpace(ipString))
            {
                return false;
            }

            string[] splitValues = ipString.Split('.');
            if (splitValues.Length != 4)
            {
                return false;
            }

            return splitValues.All(r => { byte tempForParsing; return byte.TryParse(r, out tempForParsing); });
        }

        /// <summary>
        /// Builds size random characters from 'A' to 'Z', because floor(26 × NextDouble() + 65)
        /// lies in 65..90. lowerCase returns them lower-cased, and a size of 0 gives an empty
        /// string.
        /// </summary>
        public string RandomString(int size, bool lowerCase)
        {
            StringBuilder builder = new StringBuilder();
            Random random = new Random();
            char ch;
            for (int i = 0; i < size; i++)
            {
                ch = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * random.NextDouble() + 65)));
                builder.Append(ch);
            }
            if (lowerCase)
                return builder.ToString().ToLower();

            return builder.ToString();
        }

        /// <summary>
        /// Shows the settings window modally on the dispatcher, reusing one that is already open.
        /// pageIndex 1 selects the second page, and any other value leaves the current page. After
        /// the dialog closes, the saved startup audio status is broadcast. Exceptions are written
        /// to the console and otherwise swallowed.
        /// </summary>
        public void ShowSettingWindow(int pageIndex = 0)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                new ThreadStart(() =>
                {
                    try
                    {
                        // The owner for a new settings window is looked up by type among the open
                        // windows.
                        var _mainWindow = Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow);

                        // Only one settings window is used: an existing one is activated instead
                        // of creating a second.
                        var _settingWindow = Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is SettingWindow);
                        if (_settingWindow == null)
                        {
                            _settingWindow = new SettingWindow(_mainWindow);
                        }
                        else
                        {
                            _settingWindow.Activate();
                        }

                        // The window's DataContext must be a SettingViewModel; any other type
                        // throws InvalidCastException, which the catch writes to the console.
                        var _settingViewModel = (SettingViewModel)_settingWindow.DataContext;
                        if (pageIndex == 1)
                        {
                            _settingViewModel.SelectedIndex = 1;
                        }
                    
                        // ShowDialog blocks until the settings window closes, so the broadcast
                        // below carries the value saved during that session.
                        _settingWindow.ShowDialog();

                        // Notify to all user control to notify audio changed as (0, 1)
                        SendNotificationMessage(Properties.Settings.Default.startup_audio_status, "Startup_Audio_Status", NotificationMessage.eMsgType.eBoolean);
                    }
                    catch(Exception e)
                    {
                        Console.WriteLine("{0}", e.Message);
                    }
                }
            ));
        }

        /// <summary>
        /// Reports the network as available when any up adapter has a non-loopback IPv4 address
        /// whose mask is not IPAddress.None. The first such address ends both loops, and the result
        /// is passed to the client and logged.
        /// </summary>
        private void OnNetworkAvailabilityChanged()
        {
            bool available = false;

            // Adapters are filtered to OperationalStatus.Up before their addresses are inspected.
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces().ToList().FindAll(delegate (NetworkInterface x) { return x.OperationalStatus == OperationalStatus.Up; }))
            {
                // Once an address has been found, the outer loop stops as well.
                if (available) break;
                foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (IPAddress.IsLoopback(unicast.Address)) continue;
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetworkV6) continue;
                    if (unicast.IPv4Mask == IPAddress.None) continue;

                    string mac = String.Join(":", adapter.GetPhysicalAddress().GetAddressBytes().Select((z => z.ToString("X2"))).ToArray());
                    string inter = adapter.Name;
                    string ip = unicast.Address.ToString();
                    string mask = unicast.IPv4Mask.ToString();

                    int ipAddress = BitConverter.ToInt32(unicast.Address.GetAddressBytes(), 0);
                    int subnetMask = BitConverter.ToInt32(unicast.IPv4Mask.GetAddressBytes(), 0);
                    int broadcastAddress = ipAddress | ~subnetMask;
                    var broadcast = new IPAddress(BitConverter.GetBytes(broadcastAddress));

                    available = true;
                    break;
                }
            }

            if (available)
            {
                // The flag is sent on every scan, even when it has not changed since the previous
                // one.
                mybeamopclient.ManagedSetNetworkAvailable(true);
                mybeamopclient.ManagedLog((int)Channel.VERBOSE, string.Format(" ManagedSetNetworkAvailable on"));
            }
            else
            {
                mybeamopclient.ManagedSetNetworkAvailable(false);
                mybeamopclient.ManagedLog((int)Channel.VERBOSE, string.Format(" ManagedSetNetworkAvailable off"));
            }
        }

        private string XmlSerialize<T>(T t)
        {
            using (StringWriter textWriter = new StringWriter())
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(textWriter))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                    xmlSerializer.Serialize(xmlWriter, t);
                    return textWriter.GetStringBuilder().ToString();
                }
            }
        }

        /// <summary>
        /// Parses strXml with an XmlSerializer for T. Malformed XML or a type mismatch throws
        /// InvalidOperationException, which the try block in RestoreBookmark catches.
        /// </summary>
        private T XmlDeserialize<T>(string strXml)
        {
            using (XmlReader xmlReader = XmlReader.Create(new StringReader(strXml)))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                return (T)xmlSerializer.Deserialize(xmlReader);
            }
        }

        /// <summary>
        /// Logs "&gt;&gt;&gt;&gt;&gt;&gt;&gt;&gt;&gt;&gt; title vversion
        /// &lt;&lt;&lt;&lt;&lt;&lt;&lt;&lt;&lt;&lt;" at VERBOSE, where title is the FriendlyName up
        /// to its first dot. If reading either value throws, the version text becomes a fixed
        /// message and the title may stay empty.
        /// </summary>
        private void ShowVersion()
        {
            string version = string.Empty;
            string appTitle = string.Empty;

            try
            {
                version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                // Example: "App.exe" gives "App"; a name without a dot is used whole.
                appTitle = AppDomain.CurrentDomain.FriendlyName.Split('.')[0];
            }
            catch (Exception)
            {
                version = "Could not Get Version Number";
            }

            if (mybeamopclient != null)
            {
                string traceMsg = string.Format(">>>>>>>>>> {0} v{1} <<<<<<<<<<", appTitle, version);
                mybeamopclient.ManagedLog((int)Channel.VERBOSE, traceMsg);
            }
        }

        /// <summary>
        /// Only logoff has an effect: it runs the same cleanup as closing the window, because the
        /// process may end without the window's Closing event.
        /// </summary>
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                if (mybeamopclient != null)
                {
                }
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                if (mybeamopclient != null)
                {
                }
            }
            else if (e.Reason == SessionSwitchReason.SessionLogoff)
            {
                // Call Window Closing
                WindowClosing_Execute(); 
            }
        }

        private void OnDiscoveryUserControl_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    break;
                case NotifyCollectionChangedAction.Remove:
                    break;
                case NotifyCollectionChangedAction.Move:
                    break;
                case NotifyCollectionChangedAction.Replace:
                    break;
                case NotifyCollectionChangedAction.Reset:
                    break;
            }
        }

        private void ProcessMessage(System.Windows.Forms.Message message)
        {
            // Receive Messages from other BelvefenApp

            switch (message.Msg)
            {
                case Kernel32.WM_COPYDATA:
                    Kernel32.CopyDataStruct cds = (Kernel32.CopyDataStruct)Marshal.PtrToStructure(message.LParam, typeof(Kernel32.CopyDataStruct)); // Retrieves the data being passed from another processes
                    string lpData = Marshal.PtrToStringUni(cds.lpData); // Gives access to data allocated by another processes which is an IPAddess of client

                    if (lpData != string.Empty)
                    {
                        // The loopback address is the signal to bring this window forward rather
                        // than connect.
                        if (lpData == "127.0.0.1")
                        {
                            IsMainUIVisible = true;
                            BringMainWindowBacktoFront();
                        }
                        else
                        {
                            // Sent through the Messenger instead of being handled here, so
                            // HandleMessage applies the same blur check as any other AQJ request.
                            SendNotificationMessage(lpData, "AQJIPAddr", NotificationMessage.eMsgType.eString);
                        }
                    }
                    else
                    {
                        // Empty data is treated as an unreadable AQJ request and shown as a format
                        // error.
                        ShowWarningWindow(WarningMsgWinType.Error, TryParseResource("AQJ_FORMAT_ERROR", "ProcessMessage"));
                    }
                    // Whatever the payload, the window is brought forward afterwards.
                    BringMainWindowBacktoFront();
                    break;
            }

            switch (message.Msg)
            {
                case Kernel32.WM_POWERBROADCAST:
                    // Only PBT_POWERSETTINGCHANGE carries a POWERBROADCAST_SETTING in LParam;
                    // other power events are ignored.
                    if (message.WParam.ToInt32() == Kernel32.PBT_POWERSETTINGCHANGE)
                    {
                        Kernel32.POWERBROADCAST_SETTING settings = (Kernel32.POWERBROADCAST_SETTING)Marshal.PtrToStructure(message.LParam, typeof(Kernel32.POWERBROADCAST_SETTING));

                        if (settings.PowerSetting == Kernel32.GUID_CONSOLE_DISPLAY_STATE)
                        {
                            // For the console display state, Data 0 means off; 1 (on) and 2
                            // (dimmed) both take the else branch.
                            if (settings.Data == 0) // Display Inactive
                            {
                                if (_isOffScreen == false)
                                {
                                    _isOffScreen = true;
                                }
                            }
                            else // Display Actvie and Wake from sleep and hibernation
                            {
                                // Only a transition from off triggers the restart message, so
                                // repeated on or dimmed reports do nothing.
                                if (_isOffScreen == true)
                                {
                                    _isOffScreen = false;
                                    if (mybeamopclient != null)
                                    {
                                        // reset the source engine again
                                        SendNotificationMessage(true, "RestartSourceEngine", NotificationMessage.eMsgType.eBoolean);
                                    }
                                }
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs ResetClientControlForegroundColor from a background thread. The thread only queues
        /// the work, and the colour changes themselves run on the dispatcher.
        /// </summary>
        private void ResetDeviceNameForegroundColor()
        {
            Thread loadingThread = new Thread(async () =>
            {
                await ResetClientControlForegroundColor();
            });
            // Background threads do not keep the process alive if the application exits while one
            // is waiting.
            loadingThread.IsBackground = true;
            loadingThread.Start();
        }

        private bool isFileAQJValid(string filePath)
        {
            return true;
        }

        /// <summary>
        /// Reads the command line once. If the first argument ends with ".aqj" (case-sensitive),
        /// AQJManager reads its IP, which goes through CheckSearchBoxthenConnect unless the blur
        /// shows another operation in progress. An empty IP or an eFormatError result shows the AQJ
        /// format error. Any other first argument shows that error too; no argument does nothing.
        /// </summary>
        private void AppStartupMainAQJ()
        {
            // get argas from  app's main entry  and create aqj ClientControl
            string[] args = Environment.GetCommandLineArgs();

            // GetCommandLineArgs puts the executable path at element 0, so a file argument is at
            // index 1.
            if (args.GetLength(0) > 1)
            {
                if (args[1].EndsWith(".aqj"))
                {
                    // Processing *.aqj file name with full path
                    string strAQJfullpath = args[1];

                    if (isFileAQJValid(strAQJfullpath))
                    {
                        // The AQJ result is read from AQJManager.AQJResult right after getAQJIP,
                        // so the two checks below must follow this call directly.
                        string strIP = AQJManager.getAQJIP(strAQJfullpath);

                        if (string.IsNullOrEmpty(strIP) ||
                            AQJManager.AQJResult == AQJManager.AqjResult.eFormatError)
                        {
                            ShowWarningWindow(WarningMsgWinType.Error, TryParseResource("AQJ_FORMAT_ERROR", "AppStartupMainAQJ"));
                        }
                        else
                        {
                            if (!BkgBlurEffectValue)
                            {
                                CheckSearchBoxthenConnect(strIP, true);
                            }

                        }
                    }
                }
                else
                {
                    // A first argument that is not an .aqj file is reported as a format error
                    // rather than ignored.
                    ShowWarningWindow(WarningMsgWinType.Error, TryParseResource("AQJ_FORMAT_ERROR", "AppStartupMainAQJ"));
                }
            }
        }

        /// <summary>
        /// Registers the sponge window for console display state changes; the flag value 0 asks for
        /// WM_POWERBROADCAST messages sent to a window handle. Without a sponge window no
        /// registration happens and _hMonitorOn stays zero.
        /// </summary>
        private void registerMonitorNotification()
        {
            // The following function registers for display on, off, dimm notifications through the _monitor_window_handle.
            if (_sponge != null)
            {
                _hMonitorOn = User32.RegisterPowerSettingNotification(
                                _sponge.Handle,
                                ref Kernel32.GUID_CONSOLE_DISPLAY_STATE,
                                0x00000000/*DEVICE_NOTIFY_WINDOW_HANDLE*/);
            }
        }

        /// <summary>
        /// Runs OTAManager.IsOTAAvailable on a background thread and stores the result in
        /// IsUpdateAvailAble. As a background thread, it does not keep the process alive.
        /// </summary>
        private void CheckOTA()
        {
            Thread OTAThread = new Thread(() =>
            {
                // The property change, and with it the button image switch, is raised from this
                // worker thread.
                IsUpdateAvailAble = OTAManager.IsOTAAvailable();
            });

            OTAThread.IsBackground = true;
            OTAThread.Start();
        }

        private void CheckBusyTimeout()
        {
            if (IsBusy && !IsWindowOpen("WarningWin") && !IsWindowOpen("WarningWinWithCancel"))
            {
                if (CheckLoginCodeWindowExist())
                {
                    return;
                }

                Thread loadingThread = new Thread(async () =>
                {
                    await ForceDisableBusyAnimation();
                });
                loadingThread.IsBackground = true;
                loadingThread.Start();
            }
        }

        private void UpdateClientUID(string ip, string uid)
        {
            Thread loadingThread = new Thread(async () =>
            {
                await UpdateUIDfromDeviceList(ip, uid);
            });
            loadingThread.IsBackground = true;
            loadingThread.Start();
        }

        /// <summary>
        /// Removes manual discovery entries tied to ip on the dispatcher; like the other list
        /// helpers, it is started from a background thread.
        /// </summary>
        private void RemoveManualDevice(string ip)
        {
            Thread loadingThread = new Thread(async () =>
            {
                await RemoveManualDeviceList(ip);
            });
            loadingThread.IsBackground = true;
            loadingThread.Start();
        }

        /// <summary>
        /// Asks every connecting discovery control and every disconnecting connected control to
        /// stop, through messages keyed by IP, then turns the blur off even if that failed.
        /// </summary>
        private async Task ForceDisableBusyAnimation()
        {
            Exception thrown = null;
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    lock (_lock)
                    {
                        // Snapshots of both lists, so messages that change the lists cannot
                        // disturb these loops.
                        ClientControl[] copiedUpperDevice = DiscoveryUserControl.ToArray();
                        ClientControl[] copiedBottomDevice = ConnectedDeviceUserControl.ToArray();
                        foreach (ClientControl device in copiedUpperDevice)
                        {
                            string status = device.ClientStatus;
                            // Statuses are compared as plain text: "Connecting" in the discovery
                            // list and "Disconnecting" in the connected list.
                            if (status == "Connecting")
                            {
                                SendNotificationMessage(device.IpAddrv4, "ForceStopConnect", NotificationMessage.eMsgType.eString);
                            }
                        }
                        foreach (ClientControl device in copiedBottomDevice)
                        {
                            string status = device.ClientStatus;
                            if (status == "Disconnecting")
                            {
                                SendNotificationMessage(device.IpAddrv4, "ForceStopDisConnect", NotificationMessage.eMsgType.eString);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    thrown = e;
                }
                finally
                {
                    // Runs even after an exception, so the blur and, through it, the busy state
                    // always end here.
                    BkgBlurEffectValue = false;
                }
            }));
        }

        private async Task UpdateUIDfromDeviceList(string ip, string uid)
        {
            Exception thrown = null;
            await Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    try
                    {
                        lock (_lock)
                        {
                            List<string> connectlist = AppSettings.Instance.ConnectList;
                            ClientControl[] copiedDevice = DiscoveryUserControl.ToArray();
                            if (copiedDevice.Count() > 0)
                            {
                                foreach (ClientControl clt in copiedDevice)
                                {
                                    if (!string.IsNullOrEmpty(uid))
                                    {
                                        if (clt.IpAddrv4 == ip)
                                        {
                                            clt.SetValue(ClientControl.ClientControlUIDProperty, uid);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        thrown = e;
                    }
                    finally
                    {
                        if (thrown == null)
                        {
                            if (_timer != null)
                            {
                                _timer.Start();
                            }
                                
                        }
                    }
                }));
        }

        /// <summary>
        /// Removes manually created discovery entries tied to the old search text. With an empty
        /// ip, every manual entry that is not connected goes. Otherwise an unconnected entry is
        /// removed when its IP equals ip, when its name equals ip, or, if it is manual, when ip's
        /// prefix up to the last dot starts with the entry's prefix. Each removal is announced with
        /// RemoveHandler.
        /// </summary>
        private async Task RemoveManualDeviceList(string ip)
        {
            Exception thrown = null;
            await Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    try
                    {
                        lock (_lock)
                        {
                            List<string> connectlist = AppSettings.Instance.ConnectList;
                            ClientControl[] copiedDevice = DiscoveryUserControl.ToArray();
                            bool isIPv4 = Regex.IsMatch(ip, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$");

                            string searchIpPrefix = ip.Substring(0, ip.LastIndexOf(".") + 1);
                            if (copiedDevice.Count() > 0)
                            {
                                foreach (ClientControl cc in copiedDevice)
                                {
                                    // An empty ip arrives when the search is cleared and there was
                                    // no earlier text.
                                    if (string.IsNullOrEmpty(ip))
                                    {
                                        // ConnectList holds the MACs of connected devices, so an
                                        // entry listed there is always kept.
                                        if ((bool)cc.GetValue(ClientControl.ManualCreatedProperty) && !connectlist.Exists(x => x == cc.MacAddr))
                                        {
                                            DiscoveryUserControl.Remove(cc);

                                            SendNotificationMessage(cc.ClientControlUID, "RemoveHandler", NotificationMessage.eMsgType.eString);
                                        }
                                    }
                                    else
                                    {
                                        bool isCCIPv4 = Regex.IsMatch(cc.IpAddrv4, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$");
                                        if (isIPv4 && (cc.IpAddrv4 == ip) && !connectlist.Exists(x => x == cc.MacAddr))
                                        {
                                            // The IP, name and prefix rules remove only entries
                                            // whose MacAddr is exactly 10 characters long.
                                            if (cc.MacAddr.Length == 10)
                                            {
                                                DiscoveryUserControl.Remove(cc);
                                                SendNotificationMessage(cc.ClientControlUID, "RemoveHandler", NotificationMessage.eMsgType.eString);
                                            }
                                        }
                                        else if ((cc.DeviceName == ip) && !connectlist.Exists(x => x == cc.MacAddr))
                                        {
                                            if (cc.MacAddr.Length == 10)
                                            {
                                                DiscoveryUserControl.Remove(cc);
                                                SendNotificationMessage(cc.ClientControlUID, "RemoveHandler", NotificationMessage.eMsgType.eString);
                                            }
                                        }
                                        else
                                        {
                                            if (isCCIPv4 && cc.MacAddr.Length == 10)
                                            {
                                                string controlIpPrefix = cc.IpAddrv4.Substring(0, cc.IpAddrv4.LastIndexOf(".") + 1);
                                                bool IsManualCreated = (bool)cc.GetValue(ClientControl.ManualCreatedProperty);
                                                if (searchIpPrefix.IndexOf(controlIpPrefix) == 0)
                                                {
                                                    if (IsManualCreated && !connectlist.Exists(x => x == cc.MacAddr))
                                                    {
                                                        DiscoveryUserControl.Remove(cc);
                                                        SendNotificationMessage(cc.ClientControlUID, "RemoveHandler", NotificationMessage.eMsgType.eString);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        thrown = e;
                    }
                    finally
                    {
                        if (thrown == null)
                        {
                            if (_timer != null)
                            {
                                // Restarted only after a clean run; an exception leaves the timer
                                // stopped until another path starts it.
                                _timer.Start();
                            }
                        }
                    }
                }));
        }

        /// <summary>
        /// Handles a device that disappeared. A favourite in either list stays, shown Offline with
        /// a grey name and RemovedLater set. A non-favourite discovery entry is removed and
        /// announced with RemoveHandler. An empty uid matches nothing, and only the first matching
        /// discovery entry is handled.
        /// </summary>
        private async Task RemoveDeviceByUID(string uid)
        {
            Exception thrown = null;
            await Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    try
                    {
                        // Both lists are snapshotted before any control changes.
                        ClientControl[] copiedupper = DiscoveryUserControl.ToArray();
                        ClientControl[] copiedbottom = ConnectedDeviceUserControl.ToArray();
                        if (copiedbottom.Count() > 0)
                        {
                            foreach (ClientControl cc in copiedbottom)
                            {
                                if (!string.IsNullOrEmpty(uid) && cc.ClientControlUID == uid)
                                {
                                    if (cc.IsFavorite)
                                    {
                                        cc.ClientStatus = "Offline";
                                        cc.RemovedLater = true;
                                        // The status text is the resource whose key is the
                                        // upper-cased status, here OFFLINE.
                                        cc.Status.Text = TryParseResource(cc.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "RemoveDeviceByUID");
                                        var unselected = cc.Devicename.Text;
                                        cc.Devicename.Inlines.Clear();
                                        cc.Devicename.Inlines.Add(new Run(unselected) { Foreground = new SolidColorBrush(Color.FromArgb(255, 185, 184, 184)) });
                                    }
                                }
                            }
                        }
                        if (copiedupper.Count() > 0)
                        {
                            foreach (ClientControl cc in copiedupper)
                            {
                                if (!string.IsNullOrEmpty(uid) && cc.ClientControlUID == uid)
                                {
                                    if (cc.IsFavorite)
                                    {
                                        cc.ClientStatus = "Offline";
                                        cc.RemovedLater = true;
                                        cc.Status.Text = TryParseResource(cc.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "RemoveDeviceByUID");
                                        var unselected = cc.Devicename.Text;
                                        cc.Devicename.Inlines.Clear();
                                        cc.Devicename.Inlines.Add(new Run(unselected) { Foreground = new SolidColorBrush(Color.FromArgb(255, 185, 184, 184)) });
                                    }
                                    else
                                    {
                                        DiscoveryUserControl.Remove(cc);
                                        SendNotificationMessage(cc.ClientControlUID, "RemoveHandler", NotificationMessage.eMsgType.eString);
                                    }
                                    // Stops after the first discovery match; the connected-list
                                    // loop above handles every match.
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        thrown = e;
                    }
                    finally
                    {
                        if (thrown == null)
                        {
                            if (_timer != null)
                            {
                                _timer.Start();
                            }
                        }
                    }
                }));
        }

        /// <summary>
        /// Queued on the dispatcher and not awaited. It skips while refreshing or closing.
        /// Otherwise it replaces both lists with sorted copies, favourites first and then names in
        /// ordinal order. It then fetches their views again, reinstalls Filter, assigns tab colours
        /// and removes any discovery control whose UID is also connected. _timer is stopped in
        /// every case.
        /// </summary>
        private void SortDeviceList()
        {
            Exception thrown = null;
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    try
                    {
                        // reset sorting and delay 
                        if (Refreshing)
                        {
                            // Stopping here means the next Start tries again.
                            _timer.Stop();
                            return;
                        }

                        if (_isClosing)
                        {
                            _timer.Stop();
                            return;
                        }

                        // To use lock to make collection thread safe
                        lock (_lock)
                        {
                            // OrderByDescending on a bool puts true first, and the ordinal name
                            // order is case-sensitive. Favourites "b" and "A" and non-favourite
                            // "C" therefore sort as A, b, C.
                            ConnectedDeviceUserControl = new ObservableCollection<ClientControl>(
                                ConnectedDeviceUserControl.OrderByDescending(i => i.IsFavorite)
                                .ThenBy(i => i.DeviceName, StringComparer.Ordinal));
                            // A new collection has its own default view, so the view is fetched
                            // again and raised as a change for the bindings.
                            ConnectedDeviceControlView = CollectionViewSource.GetDefaultView(ConnectedDeviceUserControl);
                            ConnectedDeviceControlView.Refresh();

                            DiscoveryUserControl = new ObservableCollection<ClientControl>(
                                DiscoveryUserControl.OrderByDescending(i => i.IsFavorite)
                                .ThenBy(i => i.DeviceName, StringComparer.Ordinal));
                            DeviceControlView = CollectionViewSource.GetDefaultView(DiscoveryUserControl);
                            // The filter is set on every new view, because it does not carry over
                            // from the previous collection's view; Refresh then applies it at
                            // once.
                            DeviceControlView.Filter = o => Filter(o as ClientControl);
                            DeviceControlView.Refresh();

                            // Plain list copies taken after sorting, so removals below do not
                            // disturb the loop.
                            List<ClientControl> connectedlist = ConnectedDeviceUserControl.ToList();
                            List<ClientControl> discoverylist = DiscoveryUserControl.ToList();

                            foreach (var cc in connectedlist.Select((value, index) => new { index, value }))
                            {
                                // Tab colours cycle through four values by position: index 0 gives
                                // 1, index 3 gives 4 and index 5 gives 2.
                                cc.value.TabColor = (ConnectTabColor)(cc.index % 4 + 1);

                                // A UID present in both lists means the device is connected, so
                                // its discovery copy is hidden, removed and announced.
                                var existingcc = discoverylist.Where(i => i.ClientControlUID == cc.value.ClientControlUID).FirstOrDefault();
                                if (existingcc != null)
                                {
                                    // Make sure it's not exist in Upper ListBox
                                    existingcc.SetValue(ClientControl.IsDeviceVisibleProperty, false);
                                    DiscoveryUserControl.Remove(existingcc);
                                    SendNotificationMessage(existingcc.ClientControlUID, "RemoveHandler", NotificationMessage.eMsgType.eString);
                                }
                            }

                            // Update Discovery List which may contain in ConnectedList
                            discoverylist = DiscoveryUserControl.ToList();
                        }
                    }
                    catch (Exception e)
                    {
                        thrown = e;
                    }
                    finally
                    {
                        // The timer is stopped in every outcome, so each Start produces at most
                        // one sort.
                        _timer.Stop();
                    }
                }));
        }

        private Size MeasureString(string candidate, double FontSize)
        {
            FontFamily _fontFamily = (FontFamily)TryParseResourceObj("NotoSans", "MeasureString");

            var formattedText = new FormattedText(
                candidate,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(_fontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                FontSize,
                Brushes.White,
                new NumberSubstitution(),
                TextFormattingMode.Display);
            return new Size(formattedText.Width, formattedText.Height);
        }

        /// <summary>
        /// Rebuilds device state from the client's Connected and Standby snapshots on the
        /// dispatcher, unless the view model is closing. Controls are indexed by UID. ToDictionary
        /// throws if two controls share a UID, and that exception is only written to the console.
        /// _timer is restarted in every case, so a re-sort follows each update.
        /// </summary>
        private void UpdatedeviceList()
        {
            Exception thrown = null;
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    try
                    {
                        if (_isClosing)
                        {
                            return;
                        }

                        lock (_lock)
                        {
                            // The connected snapshot refreshes the matching controls in
                            // ConnectedDeviceUserControl. The standby snapshot then refreshes or
                            // adds discovery controls, and finally discovery controls missing from
                            // both snapshots are removed.
                            var connected = MyBeamOpClient.Connected;
                            // Keyed by ClientControlUID; this dictionary holds the connected
                            // controls even though the name says upper.
                            var upperControls = ConnectedDeviceUserControl.ToDictionary(control => control.ClientControlUID);
                            UpdateConnectedDevices(connected.ConnectedList, upperControls);

                            var standby = MyBeamOpClient.Standby;
                            // Keyed by ClientControlUID over the discovery list;
                            // AddOrUpdateDeviceInBottomList adds new controls to it during the
                            // pass.
                            var bottomControls = DiscoveryUserControl.ToDictionary(control => control.ClientControlUID);
                            UpdateStandbyDevices(standby.StandbyList, upperControls, bottomControls);

                            // Runs last, so controls added moments earlier are already in
                            // bottomControls and in the standby list, and are kept.
                            CleanUpRemovedDevices(standby.StandbyList, connected.ConnectedList, bottomControls);
                        }
                    }
                    catch (Exception e)
                    {
                        thrown = e;
                        Console.WriteLine("UpdatedeviceList:" + e.Message);
                    }
                    finally
                    {
                        // Restarted even after an exception, so the lists are re-sorted after
                        // every update attempt.
                        if (_timer != null)
                        {
                            _timer.Start();
                        }
                    }

                }));
        }

        /// <summary>
        /// Only devices that already have a connected control are touched, and their names are
        /// repainted white.
        /// </summary>
        private void UpdateConnectedDevices(IEnumerable<DeviceInfo> connectedDevices, Dictionary<string, ClientControl> upperControls)
        {
            foreach (var device in connectedDevices)
            {
                // device.UID must equal the control's ClientControlUID exactly for the update to
                // apply.
                if (upperControls.TryGetValue(device.UID, out var control))
                {
                    UpdateControlProperties(control, device, 1, true);
                }
            }
        }

        /// <summary>
        /// Copies a DeviceInfo into a control. The name and its inline run are rewritten only when
        /// the name changed: iInlines 1 paints it white, 2 paints it blue, and any other value
        /// leaves the runs alone. updateIP false keeps the control's current IP; port, MAC, model
        /// and state are always copied.
        /// </summary>
        private void UpdateControlProperties(ClientControl control, DeviceInfo device, int iInlines, bool updateIP = true)
        {
            if ((string)control.GetValue(ClientControl.DeviceNameProperty) != device.NAME)
            {
                control.SetValue(ClientControl.DeviceNameProperty, device.NAME);
                switch (iInlines)
                {
                    case 1:
                        control.Devicename.Inlines.Clear();
                        control.Devicename.Inlines.Add(new Run(device.NAME) { Foreground = new SolidColorBrush(Colors.White) });
                        break;
                    case 2:
                        control.Devicename.Inlines.Clear();
                        control.Devicename.Inlines.Add(new Run(device.NAME) { Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 94, 152)) });
                        break;
                    default:
                        break;
                }
            }
            // Callers pass false when the control was matched by IP, where the IP is already known
            // to be equal.
            if (updateIP)
                control.SetValue(ClientControl.IpAddrv4Property, device.IP);
            control.SetValue(ClientControl.PortProperty, device.PORT);
            control.SetValue(ClientControl.MacAddrProperty, device.MAC);
            control.SetValue(ClientControl.ModelNameProperty, device.MODEL);
            control.SetValue(ClientControl.StateProperty, device.STATE);
        }

        /// <summary>
        /// For each standby device, first refresh its connected control if there is one (white
        /// name). Then refresh its discovery control and bookmark, or add or upgrade one by IP.
        /// Finally HandleManualDevice gets a chance to finish a pending manual connect.
        /// </summary>
        private void UpdateStandbyDevices(IEnumerable<DeviceInfo> standbyDevices, Dictionary<string, ClientControl> upperControls, Dictionary<string, ClientControl> bottomControls)
        {
            foreach (var device in standbyDevices)
            {
                // A standby device can still have a connected control, for example between a
                // disconnect and the move back to the discovery list.
                if (upperControls.TryGetValue(device.UID, out var upperControl))
                {
                    UpdateControlProperties(upperControl, device, 1, true);
                }

                if (bottomControls.TryGetValue(device.UID, out var bottomControl))
                {
                    // iInlines 0 updates only the name property here; UpdateControlBookmark
                    // repaints the name of bookmarked devices in standby.
                    UpdateControlProperties(bottomControl, device, 0, true);
                    UpdateControlBookmark(device, bottomControl);
                }
                else
                {
                    if (device != null && bottomControls != null)
                    {
                        AddOrUpdateDeviceInBottomList(device, bottomControls);
                    }
                }

                // HandleManualDevice runs for every standby device, whether it matched, was
                // upgraded or was newly added.
                if (device != null)
                {
                    HandleManualDevice(device);
                }
            }
        }

        /// <summary>
        /// For bookmarked devices, a saved entry for this MAC that has another IP is replaced by a
        /// new entry holding MAC, IP and name. In standby state the control then shows Standby with
        /// a blue name, and a manually created placeholder becomes a normal visible entry.
        /// </summary>
        private void UpdateControlBookmark(DeviceInfo device, ClientControl control)
        {
            if (device.BOOKMARKED)
            {
                int index = MyBeamOpClient.Instance.Bookmark.BookmarkList.FindIndex(item => item.MAC == device.MAC);
                if (index != -1)
                {
                    if (MyBeamOpClient.Instance.Bookmark.BookmarkList[index].IP != device.IP)
                    {
                        Bookmark bookmark = MyBeamOpClient.Instance.Bookmark;
                        // Remove then Add moves the entry to the end of the list and keeps only
                        // MAC, IP and name.
                        bookmark.BookmarkList.RemoveAt(index);
                        var di = new DeviceInfo() { MAC = device.MAC, IP = device.IP, NAME = device.NAME };
                        bookmark.BookmarkList.Add(di);
                        MyBeamOpClient.Instance.Bookmark = bookmark;
                    }
                }

                if (device.STATE == (byte)BeamOp.ManagedDeviceState.eDeviceStateConnected)
                {
                }
                else if (device.STATE == (byte)BeamOp.ManagedDeviceState.eDeviceStateStandby)
                {
                    // Set the ClientControl's Client Status to Standby
                    control.ClientStatus = "Standby";
                    // The status text is the resource under the upper-cased status, here STANDBY.
                    control.Status.Text = TryParseResource(control.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "UpdateControlBookmark");

                    // Change Device Name Foreground color to "#FF005E98"
                    control.Devicename.Inlines.Clear();
                    control.Devicename.Inlines.Add(new Run(device.NAME) { Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 94, 152)) });

                    // Make a manually created device a visible discovered one
                    if (control.ManualCreated)
                    {
                        control.ManualCreated = false;
                        control.IsDeviceVisible = true;
                    }

                }
            }

            UpdateControlState(control, device.STATE);
        }

        /// <summary>
        /// Called when no discovery control has the device's UID. A discovery control with the same
        /// IP is treated as a placeholder: it is refreshed without changing its IP and given the
        /// device's MAC as UID plus its manual flags. If neither list has that IP, a new Standby
        /// control is built, added, indexed in the view and recorded in bottomControls and
        /// IPandUIDMap.
        /// </summary>
        private void AddOrUpdateDeviceInBottomList(DeviceInfo device, Dictionary<string, ClientControl> bottomControls)
        {
            // Matching by IP lets a placeholder created for a typed address be joined with the
            // device once discovery reports its real identity.
            var existingBottomControl = bottomControls.Values.FirstOrDefault(i => i.IpAddrv4 == device.IP);
            // An IP already present in the connected list blocks creating a second control for the
            // same device.
            var existingTopControl = ConnectedDeviceUserControl.FirstOrDefault(i => i.IpAddrv4 == device.IP);

            if (existingBottomControl != null)
            {
                UpdateControlProperties(existingBottomControl, device, 0, false);

                // Update additional properties
                existingBottomControl.SetValue(ClientControl.ClientControlUIDProperty, device.MAC);
                // Manual devices stay hidden; discovered ones are visible.
                existingBottomControl.SetValue(ClientControl.IsDeviceVisibleProperty, !device.MANUAL);
                existingBottomControl.SetValue(ClientControl.ManualCreatedProperty, device.MANUAL);
            }
            else if (existingBottomControl == null && existingTopControl == null)
            {
                // A fresh control starts as Standby with ClientID 0, marked favourite when the
                // device is bookmarked.
                ClientControl newDeviceControl = new ClientControl();

                newDeviceControl.SetValue(ClientControl.IpAddrv4Property, device.IP);
                newDeviceControl.SetValue(ClientControl.PortProperty, device.PORT);
                newDeviceControl.SetValue(ClientControl.MacAddrProperty, device.MAC);
                newDeviceControl.SetValue(ClientControl.ClientStatusProperty, "Standby");
                newDeviceControl.SetValue(ClientControl.IsFavoriteProperty, device.BOOKMARKED);
                newDeviceControl.SetValue(ClientControl.DeviceNameProperty, device.NAME);
                // Lower-cased copy of the name kept alongside the original for case-insensitive
                // use.
                newDeviceControl.SetValue(ClientControl.DeviceNameIgnoreCaseProperty, device.NAME.ToLower());
                newDeviceControl.SetValue(ClientControl.IsDeviceVisibleProperty, !device.MANUAL);
                newDeviceControl.SetValue(ClientControl.ManualCreatedProperty, device.MANUAL);
                newDeviceControl.SetValue(ClientControl.ClientControlUIDProperty, device.UID);
                newDeviceControl.SetValue(ClientControl.ModelNameProperty, device.MODEL);
                newDeviceControl.SetValue(ClientControl.StateProperty, device.STATE);
                newDeviceControl.SetValue(ClientControl.ClientIDProperty, (uint)0);
                try
                {
                    newDeviceControl.Devicename.Text = device.NAME;
                }
                catch (Exception e)
                {
                    Console.WriteLine("[AddOrUpdateDeviceInBottomList]\tnewDeviceControl.Devicename.Text = device.NAME\texception:" + e.StackTrace);

                }
                // The status text is the STANDBY resource, and the name is painted blue.
                newDeviceControl.Status.Text = TryParseResource(newDeviceControl.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "AddOrUpdateDeviceInBottomList");
                newDeviceControl.Devicename.Foreground = new SolidColorBrush(Color.FromArgb(255, 15, 94, 152));

                // The index is taken right after adding, so it reflects the view's current filter;
                // a control that the filter hides gets -1.
                DiscoveryUserControl.Add(newDeviceControl);

                // query index from sorted UI device list
                var ccIndex = IndexOf(DeviceControlView, newDeviceControl);

                newDeviceControl.SetValue(ClientControl.IndexOfDevProperty, ccIndex);
                // Carries the audio availability found when the source was opened.
                newDeviceControl.SetValue(ClientControl.HasAudioProperty, _hasaudio);
                
                // Recording it lets CleanUpRemovedDevices, which scans this dictionary, consider
                // the new control in the same pass.
                bottomControls[device.UID] = newDeviceControl;

                // IPandUIDMap keeps the latest UID seen for each IP; CreateManualDevice and
                // CleanUpRemovedDevices read it.
                if (MyBeamOpClient.IPandUIDMap != null)
                {
                    if (MyBeamOpClient.IPandUIDMap.ContainsKey(device.IP))
                    {
                        MyBeamOpClient.IPandUIDMap[device.IP] = device.UID;
                    }
                    else
                    {
                        MyBeamOpClient.IPandUIDMap.Add(device.IP, device.UID);
                    }
                }
            }
        }

        /// <summary>
        /// Finishes a manual add. A manual device with no MAC is removed from the client when no
        /// manual connect is pending, and otherwise connected using its IP as UID. A device whose
        /// IP equals the pending IP and whose MAC is known is connected with its UID. Each connect
        /// clears _manualConnectIP, so it is issued once.
        /// </summary>
        private void HandleManualDevice(DeviceInfo device)
        {
            if (device.MANUAL && string.IsNullOrEmpty(device.MAC))
            {
                if (string.IsNullOrEmpty(_manualConnectIP))
                {
                    // With nothing pending, a MAC-less manual device is dropped from the client.
                    mybeamopclient.ManagedRemoveDevice(device.NAME, device.IP, device.MAC, device.UID);
                }
                else
                {
                    _manualConnectIP = string.Empty;
                    string displayName = Properties.Settings.Default.displayedname;
                    if (string.IsNullOrEmpty(displayName)) displayName = GetAccountFullName.GetUserNameFromWTS();
                    mybeamopclient.ManagedLogOp((int)BeamOp.ManagedLoggerOp.eOPConnect);
                    // The IP doubles as the UID here, because the device has no MAC yet.
                    mybeamopclient.ManagedConnect(device.IP, device.PORT, displayName, device.IP);
                    SendNotificationMessage(device.UID, "UpdateManualDeviceConnecting", NotificationMessage.eMsgType.eString);
                }
            }

            // The two blocks need opposite MAC states, so at most one of them connects a given
            // device in one call.
            if (device.IP == _manualConnectIP && !string.IsNullOrEmpty(device.MAC))
            {
                _manualConnectIP = string.Empty;
                string displayName = Properties.Settings.Default.displayedname;
                if (string.IsNullOrEmpty(displayName)) displayName = GetAccountFullName.GetUserNameFromWTS();
                mybeamopclient.ManagedLogOp((int)BeamOp.ManagedLoggerOp.eOPConnect);
                mybeamopclient.ManagedConnect(device.IP, device.PORT, displayName, device.UID);
                SendNotificationMessage(device.UID, "UpdateManualDeviceConnecting", NotificationMessage.eMsgType.eString);
            }
        }

        private void UpdateControlState(ClientControl control, int state)
        {
            switch ((BeamOp.ManagedDeviceState)state)
            {
                case BeamOp.ManagedDeviceState.eDeviceStateConnected:
                    break;
                case BeamOp.ManagedDeviceState.eDeviceStateConnecting:
                    break;
                case BeamOp.ManagedDeviceState.eDeviceStateStandby:
                    break;
                case BeamOp.ManagedDeviceState.eDeviceStateDisconnecting:
                    break;
                case BeamOp.ManagedDeviceState.eDeviceStateProjecting:
                    break;
                case BeamOp.ManagedDeviceState.eDeviceStateOffline:
                    break;
                case BeamOp.ManagedDeviceState.eDeviceStateTotal:
                    break;
            }
        }

        /// <summary>
        /// Removes every discovery control whose UID is in neither snapshot and announces it with
        /// RemoveHandler. If the control had an active session and its IP now maps to another
        /// discovery control's UID, that control first takes over the ClientID and State. The old
        /// control is then reset to 0 and Standby, and UpdateConnected is sent for the new UID.
        /// </summary>
        private void CleanUpRemovedDevices(IEnumerable<DeviceInfo> standbyDevices, IEnumerable<DeviceInfo> connectedDevices, Dictionary<string, ClientControl> bottomControls)
        {
            foreach (var control in bottomControls.Values.ToList())
            {
                // Both tests go through the whole snapshot for every control, so cost grows with
                // the product of their sizes.
                bool isStandby = standbyDevices.Any(device => device.UID == control.ClientControlUID);
                bool isConnected = connectedDevices.Any(device => device.UID == control.ClientControlUID);
                // A control kept by neither snapshot is removed at the end of this block in every
                // case; the session transfer only comes first.
                if (!isStandby && !isConnected)
                {
                    // It already connected the remote
                    if (control.ClientID > 0 && control.State > (byte)ManagedDeviceState.eDeviceStateStandby)
                    {
                        // To see if the uid was changed by server side
                        if (MyBeamOpClient.IPandUIDMap != null)
                        {
                            // An active session means ClientID above 0 and State numerically above
                            // eDeviceStateStandby.
                            if (MyBeamOpClient.IPandUIDMap.ContainsKey(control.IpAddrv4))
                            {
                                var newuid = MyBeamOpClient.IPandUIDMap[control.IpAddrv4];
                                var existingbottomcontrol = bottomControls.Values.FirstOrDefault(i => i.ClientControlUID == newuid);
                                if (existingbottomcontrol != null)
                                {
                                    // To exchange both device's basic talk status client control ID/device
                                    existingbottomcontrol.SetValue(ClientControl.ClientIDProperty, control.ClientID);
                                    existingbottomcontrol.SetValue(ClientControl.StateProperty, control.State);
                                    // The old control gives up its session so it is not treated as
                                    // connected after the hand-over.
                                    control.SetValue(ClientControl.ClientIDProperty, (uint)0);
                                    control.SetValue(ClientControl.StateProperty, (byte)ManagedDeviceState.eDeviceStateStandby);

                                    // Notify all user control to update the information
                                    SendNotificationMessage(newuid, "UpdateConnected", NotificationMessage.eMsgType.eString);
                                }
                            }
                        }
                    }
                    // Removal also happens when no replacement was found; the RemoveHandler
                    // message lets listeners drop their handlers.
                    DiscoveryUserControl.Remove(control);
                    SendNotificationMessage(control.ClientControlUID, "RemoveHandler", NotificationMessage.eMsgType.eString);
                }
            }
        }

        private void UpdatedeviceList_Backup()
        {
            // Try to update the deviceControl if being changed
            Exception thrown = null;

            Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    try
                    {
                        if (_isClosing) return;
                        // To use lock to make collection thread safe
                        lock (_lock)
                        {
                            Standby standby = MyBeamOpClient.Standby;
                            Connected connected = MyBeamOpClient.Connected;

                            ClientControl[] copiedbottom = ConnectedDeviceUserControl.ToArray();
                            ClientControl[] copiedupper = DiscoveryUserControl.ToArray();

                            foreach (DeviceInfo d in connected.ConnectedList)
                            {
                                ClientControl existingControl = copiedbottom.Where(i => i.ClientControlUID == d.UID).FirstOrDefault();
                                if (existingControl != null)
                                {
                                    // DeviceName property based on user setting, so fetch it from BeamOp module.
                                    var cc_name = (string)existingControl.GetValue(ClientControl.DeviceNameProperty);
                                    if (cc_name != d.NAME)
                                    {
                                        existingControl.SetValue(ClientControl.DeviceNameProperty, d.NAME);
                                        var unselected = existingControl.Devicename.Text;
                                        existingControl.Devicename.Inlines.Clear();
                                        existingControl.Devicename.Inlines.Add(new Run(unselected) { Foreground = new SolidColorBrush(Colors.White) });
                                    }
                                    existingControl.SetValue(ClientControl.IpAddrv4Property, d.IP);
                                    existingControl.SetValue(ClientControl.PortProperty, d.PORT);
                                    existingControl.SetValue(ClientControl.MacAddrProperty, d.MAC);
                                    existingControl.SetValue(ClientControl.ModelNameProperty, d.MODEL);
                                    existingControl.SetValue(ClientControl.StateProperty, d.STATE);
                                }
                            }

                            foreach (DeviceInfo d in standby.StandbyList)
                            {
                                ClientControl upperControl() { return copiedbottom.Where(i => i.ClientControlUID == d.UID).FirstOrDefault(); };
                                if (upperControl() != null)
                                {
                                    var cc_name = (string)upperControl().GetValue(ClientControl.DeviceNameProperty);
                                    if (cc_name != d.NAME)
                                    {
                                        upperControl().SetValue(ClientControl.DeviceNameProperty, d.NAME);
                                        var _unselected = upperControl().Devicename.Text;
                                        upperControl().Devicename.Inlines.Clear();
                                        upperControl().Devicename.Inlines.Add(new Run(_unselected) { Foreground = new SolidColorBrush(Colors.White) });
                                    }
                                    upperControl().SetValue(ClientControl.IpAddrv4Property, d.IP);
                                    upperControl().SetValue(ClientControl.PortProperty, d.PORT);
                                    upperControl().SetValue(ClientControl.MacAddrProperty, d.MAC);
                                    upperControl().SetValue(ClientControl.ModelNameProperty, d.MODEL);
                                    upperControl().SetValue(ClientControl.StateProperty, d.STATE);
                                }

                                ClientControl existingControl = copiedupper.Where(i => i.ClientControlUID == d.UID).FirstOrDefault();
                                if (existingControl != null)
                                {
                                    // DeviceName property based on user setting, so fetch it from BeamOp module.
                                    var cc_name = (string)existingControl.GetValue(ClientControl.DeviceNameProperty);
                                    if (cc_name != d.NAME)
                                    {
                                        existingControl.SetValue(ClientControl.DeviceNameProperty, d.NAME);
                                    }
                                    existingControl.SetValue(ClientControl.IpAddrv4Property, d.IP);
                                    existingControl.SetValue(ClientControl.PortProperty, d.PORT);
                                    existingControl.SetValue(ClientControl.MacAddrProperty, d.MAC);
                                    existingControl.SetValue(ClientControl.ModelNameProperty, d.MODEL);
                                    existingControl.SetValue(ClientControl.StateProperty, d.STATE);

                                    if (d.BOOKMARKED)
                                    {
                                        int index = MyBeamOpClient.Instance.Bookmark.BookmarkList.FindIndex(item => item.MAC == d.MAC);
                                        if (index != -1)
                                        {
                                            if (MyBeamOpClient.Instance.Bookmark.BookmarkList[index].IP != d.IP)
                                            {
                                                Bookmark bookmark = MyBeamOpClient.Instance.Bookmark;
                                                bookmark.BookmarkList.RemoveAt(index);
                                                var di = new DeviceInfo() { MAC = d.MAC, IP = d.IP, NAME = d.NAME };
                                                bookmark.BookmarkList.Add(di);
                                                MyBeamOpClient.Instance.Bookmark = bookmark;
                                            }
                                        }

                                        if (d.STATE == (byte)BeamOp.ManagedDeviceState.eDeviceStateConnected)
                                        {
                                        }
                                        else if (d.STATE == (byte)BeamOp.ManagedDeviceState.eDeviceStateStandby)
                                        {
                                            // Set the ClientControl's Client Status to Standby
                                            existingControl.ClientStatus = "Standby";
                                            existingControl.Status.Text = TryParseResource(existingControl.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "UpdatedeviceList_Backup");

                                            // Change Device Name Foreground color to "#FF005E98"
                                            var _unselected = existingControl.Devicename.Text;
                                            existingControl.Devicename.Inlines.Clear();
                                            existingControl.Devicename.Inlines.Add(new Run(_unselected) { Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 94, 152)) });
                                        }
                                    }

                                    switch ((BeamOp.ManagedDeviceState)d.STATE)
                                    {
                                        case BeamOp.ManagedDeviceState.eDeviceStateConnected:
                                            break;
                                        case BeamOp.ManagedDeviceState.eDeviceStateConnecting:
                                            break;
                                        case BeamOp.ManagedDeviceState.eDeviceStateStandby:
                                            break;
                                        case BeamOp.ManagedDeviceState.eDeviceStateOffline:
                                            break;
                                        case BeamOp.ManagedDeviceState.eDeviceStateProjecting:
                                            break;
                                        case BeamOp.ManagedDeviceState.eDeviceStateDisconnecting:
                                            break;
                                        case BeamOp.ManagedDeviceState.eDeviceStateTotal:
                                            break;
                                    }
                                }
                                else
                                {
                                    existingControl = copiedupper.Where(i => i.IpAddrv4 == d.IP).FirstOrDefault();
                                    ClientControl existingUserControl = copiedbottom.Where(i => i.IpAddrv4 == d.IP).FirstOrDefault();
                                    if (existingControl != null)
                                    {
                                        var cc_name = (string)existingControl.GetValue(ClientControl.DeviceNameProperty);
                                        if (cc_name != d.NAME)
                                        {
                                            existingControl.SetValue(ClientControl.DeviceNameProperty, d.NAME);
                                        }
                                        existingControl.SetValue(ClientControl.ClientControlUIDProperty, d.MAC);
                                        existingControl.SetValue(ClientControl.PortProperty, d.PORT);
                                        existingControl.SetValue(ClientControl.MacAddrProperty, d.MAC);
                                        existingControl.SetValue(ClientControl.ModelNameProperty, d.MODEL);
                                        existingControl.SetValue(ClientControl.IsDeviceVisibleProperty, !d.MANUAL);
                                        existingControl.SetValue(ClientControl.ManualCreatedProperty, d.MANUAL);
                                        existingControl.SetValue(ClientControl.StateProperty, d.STATE);
                                    }
                                    else if (existingControl == null && existingUserControl == null)
                                    {
                                        ClientControl newDeviceControl = new ClientControl();

                                        newDeviceControl.SetValue(ClientControl.IpAddrv4Property, d.IP);
                                        newDeviceControl.SetValue(ClientControl.PortProperty, d.PORT);
                                        newDeviceControl.SetValue(ClientControl.MacAddrProperty, d.MAC);
                                        newDeviceControl.SetValue(ClientControl.ClientStatusProperty, "Standby");
                                        newDeviceControl.SetValue(ClientControl.IsFavoriteProperty, d.BOOKMARKED);
                                        newDeviceControl.SetValue(ClientControl.DeviceNameProperty, d.NAME);
                                        newDeviceControl.SetValue(ClientControl.DeviceNameIgnoreCaseProperty, d.NAME.ToLower());
                                        newDeviceControl.SetValue(ClientControl.IsDeviceVisibleProperty, !d.MANUAL);
                                        newDeviceControl.SetValue(ClientControl.ManualCreatedProperty, d.MANUAL);
                                        newDeviceControl.SetValue(ClientControl.ClientControlUIDProperty, d.UID);
                                        newDeviceControl.SetValue(ClientControl.ModelNameProperty, d.MODEL);
                                        newDeviceControl.SetValue(ClientControl.StateProperty, d.STATE);
                                        newDeviceControl.SetValue(ClientControl.ClientIDProperty, (uint)0);
                                        try
                                        {
                                            newDeviceControl.Devicename.Text = d.NAME;
                                        }
                                        catch (Exception e)
                                        {
                                            Console.WriteLine("[UpdatedeviceList_Backup]\tnewDeviceControl.Devicename.Text = d.NAME\texception:" + e.StackTrace);
                                        }
                                        newDeviceControl.Status.Text = TryParseResource(newDeviceControl.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "UpdatedeviceList_Backup");
                                        newDeviceControl.Devicename.Foreground = new SolidColorBrush(Color.FromArgb(255, 15, 94, 152));

                                        DiscoveryUserControl.Add(newDeviceControl);

                                        // query index from sorted UI device list
                                        var ccIndex = IndexOf(DeviceControlView, newDeviceControl);
                                        // set IndexOfDevProperty property  
                                        newDeviceControl.SetValue(ClientControl.IndexOfDevProperty, ccIndex);
                                        if (MyBeamOpClient.IPandUIDMap != null)
                                        {
                                            if (MyBeamOpClient.IPandUIDMap.ContainsKey(d.IP))
                                            {
                                                MyBeamOpClient.IPandUIDMap[d.IP] = d.UID;
                                            }
                                            else
                                            {
                                                MyBeamOpClient.IPandUIDMap.Add(d.IP, d.UID);
                                            }
                                        }
                                    }

                                    if (d.MANUAL && string.IsNullOrEmpty(d.MAC))
                                    {
                                        if (string.IsNullOrEmpty(_manualConnectIP))
                                        {
                                            mybeamopclient.ManagedRemoveDevice(d.NAME, d.IP, d.MAC, d.UID);
                                        }
                                        else
                                        {
                                            _manualConnectIP = string.Empty;
                                            string displayName = Properties.Settings.Default.displayedname;
                                            if (string.IsNullOrEmpty(displayName)) displayName = GetAccountFullName.GetUserNameFromWTS();
                                            mybeamopclient.ManagedLogOp((int)BeamOp.ManagedLoggerOp.eOPConnect);
                                            mybeamopclient.ManagedConnect(d.IP, d.PORT, displayName, d.IP);
                                            SendNotificationMessage(d.UID, "UpdateManualDeviceConnecting", NotificationMessage.eMsgType.eString);
                                        }
                                    }
                                }

                                if (d.IP == _manualConnectIP && !string.IsNullOrEmpty(d.MAC))
                                {
                                    _manualConnectIP = string.Empty;
                                    string displayName = Properties.Settings.Default.displayedname;
                                    if (string.IsNullOrEmpty(displayName)) displayName = GetAccountFullName.GetUserNameFromWTS();
                                    mybeamopclient.ManagedLogOp((int)BeamOp.ManagedLoggerOp.eOPConnect);
                                    mybeamopclient.ManagedConnect(d.IP, d.PORT, displayName, d.UID);
                                    SendNotificationMessage(d.UID, "UpdateManualDeviceConnecting", NotificationMessage.eMsgType.eString);
                                }
                            }

                            // to check whether each device is exiting in Connected List AND Standby List
                            // to do clean up since mDNS will remove device that was quitting web server
                            // until now, we notice that RemoveHandler event was been notified, so Connected device can NOT
                            // be removed by this cleaning up code below.
                            copiedupper = DiscoveryUserControl.ToArray();
                            foreach (ClientControl cc in copiedupper)
                            {
                                DeviceInfo ExistdeviceInStandby = standby.StandbyList.Where(i => i.UID == cc.ClientControlUID).FirstOrDefault();
                                DeviceInfo ExistdeviceInConnected = connected.ConnectedList.Where(i => i.UID == cc.ClientControlUID).FirstOrDefault();
                                if (ExistdeviceInStandby == null && ExistdeviceInConnected == null)
                                {
                                    // It already connected the remote
                                    if (cc.ClientID > 0 && cc.State > (byte)ManagedDeviceState.eDeviceStateStandby)
                                    {
                                        // To see if the uid was changed by server side
                                        if (MyBeamOpClient.IPandUIDMap != null)
                                        {
                                            if (MyBeamOpClient.IPandUIDMap.ContainsKey(cc.IpAddrv4))
                                            {
                                                var newuid = MyBeamOpClient.IPandUIDMap[cc.IpAddrv4];

                                                // To exchange both device's basic talk status client control ID/device
                                                var existingtopcontrol = copiedupper.Where(i => i.ClientControlUID == newuid).FirstOrDefault();
                                                if (existingtopcontrol != null)
                                                {
                                                    existingtopcontrol.SetValue(ClientControl.ClientIDProperty, cc.ClientID);
                                                    existingtopcontrol.SetValue(ClientControl.StateProperty, cc.State);
                                                    cc.SetValue(ClientControl.ClientIDProperty, (uint)0);
                                                    cc.SetValue(ClientControl.StateProperty, (byte)ManagedDeviceState.eDeviceStateStandby);

                                                    // Notify all user control to update the information
                                                    SendNotificationMessage(newuid, "UpdateConnected", NotificationMessage.eMsgType.eString);
                                                }
                                            }
                                        }
                                    }
                                    {
                                        DiscoveryUserControl.Remove(cc);
                                        SendNotificationMessage(cc.ClientControlUID, "RemoveHandler", NotificationMessage.eMsgType.eString);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        thrown = e;
                    }
                    finally
                    {
                        if (_timer != null)
                        {
                            _timer.Start();
                        }
                    }
                }));
        }

        /// <summary>
        /// View filter for the discovery list; empty text shows everything. Otherwise _timer is
        /// stopped, and a control whose shown name contains the text (case-insensitive) is kept
        /// with the match blue and the rest grey. Failing that, it is kept when some discovery
        /// control whose IP contains the text has exactly this control's name. An exact or partial
        /// IP match repaints the name blue.
        /// </summary>
        private bool Filter(ClientControl device)
        {
            // Empty or null text keeps every control and leaves its current colours.
            if (TextFilter == null || TextFilter == "")
            {
                return true;
            }
            else
            {
                // if [TextFilter] text is being changed, you need to stop timer first
                _timer.Stop();

                // try to parse text filter to IP format.
                string tryparseInput = string.Empty;
                IPAddress result;
                if (IPAddress.TryParse(TextFilter, out result))
                {
                    tryparseInput = result.ToString();
                }

                // Example: name "MeetingRoom" and text "room" give index 7, so the runs are
                // "Meeting" grey, "Room" blue and an empty third run. The middle part keeps the
                // name's own casing.
                int sIdx = device.Devicename.Text.IndexOf(TextFilter, StringComparison.OrdinalIgnoreCase);

                if (sIdx != -1)
                {
                    var selected = device.Devicename.Text;
                    var selectedpart1 = selected.Substring(0, sIdx);
                    var selectedpart2 = selected.Substring(sIdx, TextFilter.Length);
                    // The third part is what remains: 11 − 7 − 4 = 0 characters in that example.
                    var selectedpart3 = selected.Substring(sIdx + TextFilter.Length, selected.Length - selectedpart1.Length - selectedpart2.Length);
                    device.Devicename.Inlines.Clear();
                    device.Devicename.Inlines.Add(new Run(selectedpart1) { Foreground = new SolidColorBrush(Color.FromArgb(255, 185, 184, 184)) });
                    device.Devicename.Inlines.Add(new Run(selectedpart2) { Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 94, 152)) });
                    device.Devicename.Inlines.Add(new Run(selectedpart3) { Foreground = new SolidColorBrush(Color.FromArgb(255, 185, 184, 184)) });
                    return true;
                }
                else
                {
                    // Fallback path: both lists are snapshotted under the lock, which
                    // SortDeviceList may already hold on this thread.
                    lock (_lock)
                    {
                        ClientControl[] copiedupper = DiscoveryUserControl.ToArray();
                        ClientControl[] copiedbottom = ConnectedDeviceUserControl.ToArray();

                        IEnumerable<ClientControl> devices = copiedupper.Where(i => i.IpAddrv4.Contains(TextFilter));
                        if (devices.Any())
                        {
                            int count = 0;
                            foreach (ClientControl cc in devices.ToArray())
                            {
                                // The comparison is by name, so a control is kept when any
                                // IP-matched control carries the same name, even if it is another
                                // control.
                                bool isExactMatchedName = device.Devicename.Text.Equals(cc.DeviceName);
                                bool IsIPv4 = Regex.IsMatch(TextFilter, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$");
                                // An IP equal to the text, or merely containing it, both repaint
                                // the name blue and keep it.
                                if ((isExactMatchedName) && (cc.IpAddrv4 == TextFilter))
                                {
                                    var selected = device.Devicename.Text;
                                    device.Devicename.Inlines.Clear();
                                    device.Devicename.Inlines.Add(new Run(selected) { Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 94, 152)) });
                                    return true;
                                }
                                else if ((isExactMatchedName && cc.IpAddrv4.Contains(TextFilter)))
                                {
                                    var selected = device.Devicename.Text;
                                    device.Devicename.Inlines.Clear();
                                    device.Devicename.Inlines.Add(new Run(selected) { Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 94, 152)) });
                                    return true;
                                }
                                else if (isExactMatchedName)
                                {
                                    // A name match alone keeps the control with its current
                                    // colours.
                                    return true;
                                }
                                count++;
                            }
                        }
                        else
                        {
                            bool IsIPv4 = Regex.IsMatch(TextFilter, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$");
                            if (IsIPv4 && result.GetAddressBytes().Length == 4)
                            {
                            }

                        }
                        // With no name or IP match, the control is hidden.
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Moves legacy bookmarks into the current list and loads that list into the client. Legacy
        /// bookmarks, iplist, usernamelist and portlist nodes in the settings file are each read as
        /// an XML-serialized string list, removed, and the file saved, so the move happens once.
        /// MACs not yet bookmarked are added with the name and IP at the same index, and the
        /// bookmark is then sent to the client as JSON.
        /// </summary>
        private void RestoreBookmark()
        {
            // The lock covers both the file migration and the bookmark edits; _timer is started
            // only after it is released.
            lock (_lock)
            {
                // Do migration if system config file is exist
                string sysCfgFilePatch = PortableSettingsProviderBase.SettingsDirectory + @"\\" + PortableSettingsProvider.SettingsFileName;
                List<string> macs = null, ips = null, usernames = null, ports = null;

                // Check old beamshow existing bookmark, and migration it 
                if (File.Exists(sysCfgFilePatch))
                {
                    try
                    {
                        // The settings file is parsed as plain XML, apart from the settings
                        // provider.
                        XmlDocument doc = new XmlDocument();
                        doc.Load(sysCfgFilePatch);

                        // XPath example: on a machine named LAB1 the section is PC_LAB1, followed
                        // by the settings class name.
                        string oldBookmarkPath = @"/configuration/userSettings/PC_" + System.Environment.MachineName + @"/garvafen.Properties.Settings";

                        // Get Legacy PC Mac Address
                        XmlNode node = doc.SelectSingleNode(oldBookmarkPath + @"/bookmarks");

                        if (node != null)
                        {
                            // An empty node is removed without being read, leaving its list null.
                            if (!string.IsNullOrEmpty(node?.InnerText))
                            {
                                macs = XmlDeserialize<List<string>>(node.InnerText);
                            }
                            // Each node found is removed from the document, so the save below
                            // leaves no legacy data for a later run.
                            node.ParentNode.RemoveChild(node);
                        }

                        node = doc.SelectSingleNode(oldBookmarkPath + @"/iplist");

                        if (node != null)
                        {
                            if (!string.IsNullOrEmpty(node?.InnerText))
                            {
                                ips = XmlDeserialize<List<string>>(node.InnerText);
                            }
                            node.ParentNode.RemoveChild(node);
                        }

                        node = doc.SelectSingleNode(oldBookmarkPath + @"/usernamelist");

                        if (node != null)
                        {
                            if (!string.IsNullOrEmpty(node?.InnerText))
                            {
                                usernames = XmlDeserialize<List<string>>(node.InnerText);
                            }
                            node.ParentNode.RemoveChild(node);
                        }

                        node = doc.SelectSingleNode(oldBookmarkPath + @"/portlist");
                        if (node != null)
                        {
                            if (!string.IsNullOrEmpty(node?.InnerText))
                            {
                                ports = XmlDeserialize<List<string>>(node.InnerText);
                            }
                            node.ParentNode.RemoveChild(node);
                        }

                        // The file is saved even when every node was absent; it then only loses
                        // formatting differences.
                        doc.Save(sysCfgFilePatch);
                    }
                    catch (Exception e)
                    {
                        // A load or parse failure is only logged, and the bookmarks already held
                        // by the client are still loaded below.
                        Console.WriteLine("Failed to read oldBookmark: " + sysCfgFilePatch + ", " + e.Message);
                    }
                }

                Bookmark bookmark = MyBeamOpClient.Instance.Bookmark;
                // With macs null the loop never runs, since null?.Count compares false. ips and
                // usernames must have at least as many entries as macs, or the indexing throws
                // here, outside the try block.
                for (int i = 0; i < macs?.Count; i++)
                {
                    if (!bookmark.BookmarkList.Exists(delegate (DeviceInfo x) { return x.MAC == macs[i]; }))
                    {
                        // Entries are paired by index: the i-th MAC gets the i-th name and the
                        // i-th IP.
                        var di = new DeviceInfo() { NAME = usernames[i], IP = ips[i], MAC = macs[i] };
                        bookmark.BookmarkList.Add(di);
                    }
                }

                // The merged list is written back before being sent, so the client property and
                // the JSON match.
                MyBeamOpClient.Instance.Bookmark = bookmark;

                {
                    if (mybeamopclient != null)
                    {
                        // The full bookmark object is serialized with Json.NET and handed to
                        // ManagedloadBookmarkList.
                        string bookmarkContent = JsonConvert.SerializeObject(bookmark);
                        mybeamopclient.ManagedloadBookmarkList(bookmarkContent);
                    }
                }
            }
            // Starting _timer here triggers the first sort after startup.
            if (_timer != null)
            {
                _timer.Start();
            }
                
        }

        /// <summary>
        /// Repaints every name without highlighting, on the dispatcher: hidden discovery entries
        /// grey, visible ones blue and connected entries white. _timer restarts in every case.
        /// </summary>
        private async Task ResetClientControlForegroundColor()
        {
            Exception thrown = null;
            await Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    try
                    {
                        lock (_lock)
                        {
                            // Snapshots of both lists taken under the lock.
                            ClientControl[] copiedupper = DiscoveryUserControl.ToArray();
                            ClientControl[] copiedbottom = ConnectedDeviceUserControl.ToArray();

                            foreach (ClientControl cc in copiedupper)
                            {
                                var unselected = cc.Devicename.Text;
                                cc.Devicename.Inlines.Clear();
                                // Hidden entries, such as manual placeholders, are painted grey,
                                // and visible ones blue.
                                if (!cc.IsDeviceVisible)
                                {
                                    cc.Devicename.Inlines.Add(new Run(unselected) { Foreground = new SolidColorBrush(Color.FromArgb(255, 185, 184, 184)) });
                                }
                                else
                                {
                                    cc.Devicename.Inlines.Add(new Run(unselected) { Foreground = new SolidColorBrush(Color.FromArgb(255, 15, 94, 152)) });
                                }
                            }

                            foreach (ClientControl cc in copiedbottom)
                            {
                                var unselected = cc.Devicename.Text;
                                cc.Devicename.Inlines.Clear();
                                cc.Devicename.Inlines.Add(new Run(unselected) { Foreground = new SolidColorBrush(Colors.White) });
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        thrown = e;
                    }
                    finally
                    {
                        if (thrown == null)
                        {

                        }
                        // The timer is restarted even after an exception.
                        _timer.Start();
                    }
                }));
        }

        /// <summary>
        /// Applies a device-info update laid out as in the comment below. If the old and new MAC
        /// are equal, discovery controls with that MAC get the new name, model and protocol
        /// version, and a favourite's bookmark name follows. If they differ, a control matched by
        /// old MAC, or by an IP equal to info[0], takes the new MAC as both MacAddr and UID, and
        /// its bookmark entry gets the new MAC and name.
        /// </summary>
        private async Task UpdateClientControlInfo(List<string> info)
        {
            Exception thrown = null;
            await Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    try
                    {
                        lock (_lock)
                        {
                            // info = [macaddr, newMacaddr, ipaddr, hostname, modelname, protoVersion]
                            ClientControl[] copiedupper = DiscoveryUserControl.ToArray();

                            // info must have at least six entries; a shorter list throws, and the
                            // catch records it.
                            foreach (ClientControl cc in copiedupper)
                            {
                                if (info[0] == info[1])
                                {
                                    if (cc.MacAddr == info[0])
                                    {
                                        cc.DeviceName = info[3];
                                        cc.ModelName = info[4];
                                        cc.ProtoVer = info[5];

                                        // TO update bookmarklist
                                        if (cc.IsFavorite)
                                        {
                                            // If no bookmark entry has this MAC, FindIndex returns
                                            // -1 and the indexer throws. The catch then records
                                            // it, and _timer is not restarted.
                                            int index = MyBeamOpClient.Instance.Bookmark.BookmarkList.FindIndex(item => item.MAC == cc.MacAddr);
                                            Bookmark bookmark = MyBeamOpClient.Instance.Bookmark;
                                            bookmark.BookmarkList[index].NAME = info[3];
                                            MyBeamOpClient.Instance.Bookmark = bookmark;
                                        }
                                    }
                                }
                                else
                                {
                                    if (cc.MacAddr == info[0])
                                    {
                                        cc.MacAddr = info[1];
                                        cc.DeviceName = info[3];
                                        cc.ModelName = info[4];
                                        cc.ProtoVer = info[5];
                                        // The UID follows the new MAC, so later lookups by UID
                                        // find the control under its new identity.
                                        cc.ClientControlUID = info[1];

                                        // To update bookmarklist
                                        if (cc.IsFavorite)
                                        {
                                            int index = MyBeamOpClient.Instance.Bookmark.BookmarkList.FindIndex(item => item.MAC == info[0]);
                                            Bookmark bookmark = MyBeamOpClient.Instance.Bookmark;
                                            bookmark.BookmarkList[index].MAC = info[1];
                                            bookmark.BookmarkList[index].NAME = info[3];
                                            MyBeamOpClient.Instance.Bookmark = bookmark;
                                        }
                                    }
                                    else if (cc.IpAddrv4 == info[0])
                                    {
                                        cc.MacAddr = info[1];
                                        cc.DeviceName = info[3];
                                        cc.ModelName = info[4];
                                        cc.ProtoVer = info[5];
                                        cc.ClientControlUID = info[1];

                                        // To update bookmarklist
                                        if (cc.IsFavorite)
                                        {
                                            // For a control matched by IP, its bookmark entry is
                                            // also found by IP.
                                            int index = MyBeamOpClient.Instance.Bookmark.BookmarkList.FindIndex(item => item.IP == info[0]);
                                            Bookmark bookmark = MyBeamOpClient.Instance.Bookmark;
                                            bookmark.BookmarkList[index].MAC = info[1];
                                            bookmark.BookmarkList[index].NAME = info[3];
                                            MyBeamOpClient.Instance.Bookmark = bookmark;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        thrown = e;
                    }
                    finally
                    {
                        if (thrown == null)
                        {
                            lock (_lock)
                            {
                                
                            }
                            // Restarted only after a clean run.
                            _timer.Start();
                        }
                    }
                }));
        }

        /// <summary>
        /// Handles a disconnect for the connected control matched by MAC or IP. If the device is in
        /// neither snapshot and is not a favourite, it is dropped. Otherwise it returns to the
        /// discovery list with TabColor off and a blue name, and takes UID, MAC and Standby state
        /// from its snapshot entry. The MAC then leaves ConnectList, the blur is cleared and _timer
        /// restarted.
        /// </summary>
        private async Task MoveClientControlToBottom(string macaddr, string ipaddr, string isabnormal)
        {
            Exception thrown = null;
            await Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    try
                    {
                        lock (_lock)
                        {
                            // Fresh snapshots of both device lists; the moved control's identity
                            // is taken from them.
                            Connected connected = MyBeamOpClient.Connected;
                            Standby standby = MyBeamOpClient.Standby;


                            ClientControl[] copiedupper = DiscoveryUserControl.ToArray();
                            ClientControl[] copiedbottom = ConnectedDeviceUserControl.ToArray();
                            List<string> connectlist = AppSettings.Instance.ConnectList;
                            // An empty ConnectList means nothing was recorded as connected, so
                            // nothing is moved.
                            if (connectlist.Count > 0)
                            {
                                foreach (ClientControl cc in copiedbottom)
                                {
                                    // Either the MAC or the IP is enough to identify the
                                    // disconnected control.
                                    if (cc.MacAddr == macaddr || cc.IpAddrv4 == ipaddr)
                                    {
                                        ConnectedDeviceUserControl.Remove(cc);
                                        // The snapshots are searched for a UID equal to macaddr,
                                        // not for the matched control's UID.
                                        DeviceInfo existStandbyDevice = standby.StandbyList.Where(i => i.UID == macaddr).FirstOrDefault();
                                        DeviceInfo existConnectedDevice = connected.ConnectedList.Where(i => i.UID == macaddr).FirstOrDefault();
                                        // if it is bookmarked, set its connected device control's clientid to zero so that
                                        // it can be considered as offline or standby device
                                        if (existStandbyDevice == null && existConnectedDevice == null && !cc.IsFavorite)
                                        {
                                            // So that it can go to offline list again
                                            cc.SetValue(ClientControl.ClientIDProperty, (uint)0);
                                            SendNotificationMessage(cc.ClientControlUID, "RemoveHandler", NotificationMessage.eMsgType.eString);
                                            break;
                                        }
                                        // Favourites and devices still known to the client go back
                                        // to the discovery list.
                                        DiscoveryUserControl.Add(cc);
                                        cc.TabColor = ConnectTabColor.off;
                                        var unselected = cc.Devicename.Text;
                                        cc.Devicename.Inlines.Clear();
                                        cc.Devicename.Inlines.Add(new Run(unselected) { Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 94, 152)) });
                                        if (existConnectedDevice != null)
                                        {
                                            cc.ClientControlUID = existConnectedDevice.UID;
                                            cc.MacAddr = existConnectedDevice.MAC;
                                            cc.State = (byte)ManagedDeviceState.eDeviceStateStandby;
                                        }
                                        else if (existStandbyDevice != null)
                                        {
                                            // Only bookmarked entries get a new status text;
                                            // others keep the status they had.
                                            if (existStandbyDevice.BOOKMARKED)
                                            {
                                                // isabnormal arrives as text, and "True" is the form
                                                // bool.ToString produces. An abnormal disconnect, or
                                                // an entry still in the connected state, shows
                                                // Offline in grey.
                                                if (isabnormal == "True" || existStandbyDevice.STATE == (byte)ManagedDeviceState.eDeviceStateConnected)
                                                {
                                                    cc.ClientStatus = "Offline";
                                                    cc.Status.Text = TryParseResource(cc.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "MoveClientControlToBottom");
                                                    var label = cc.Devicename.Text;
                                                    cc.Devicename.Inlines.Clear();
                                                    cc.Devicename.Inlines.Add(new Run(label) { Foreground = new SolidColorBrush(Color.FromArgb(255, 185, 184, 184)) });
                                                }
                                                else if (existStandbyDevice.STATE == (byte)ManagedDeviceState.eDeviceStateStandby)
                                                {
                                                    cc.ClientStatus = "Standby"; //update status text to standby
                                                    cc.Status.Text = TryParseResource(cc.ClientStatus.ToUpper(CultureInfo.InvariantCulture), "MoveClientControlToBottom");
                                                    var label = cc.Devicename.Text;
                                                    cc.Devicename.Inlines.Clear();
                                                    cc.Devicename.Inlines.Add(new Run(label) { Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 94, 152)) });//if on the bottom and state == standby -> make text color-> blue
                                                }
                                            }
                                            // The control takes the identity reported in standby,
                                            // so the next update matches it by UID.
                                            cc.ClientControlUID = existStandbyDevice.UID;
                                            cc.MacAddr = existStandbyDevice.MAC;
                                            cc.State = (byte)ManagedDeviceState.eDeviceStateStandby;

                                        }
                                        // Only the first matching control is moved.
                                        break;
                                    }
                                }
                                // List.Remove drops only the first occurrence of the MAC, and does
                                // so even if no control matched.
                                connectlist.Remove(macaddr);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        thrown = e;
                    }
                    finally
                    {
                        // Cancel all the warning dialog or other dialogs.
                        if (BkgBlurEffectValue)
                        {
                            // Any warning or busy blur left from the disconnect is cleared here.
                            BkgBlurEffectValue = false;
                        }
                        _timer.Start();
                    }
                }));
        }

        /// <summary>
        /// Handles a successful connect by removing the discovery control with this MAC. A hidden
        /// one is only announced with RemoveHandler. A visible one moves to
        /// ConnectedDeviceUserControl with a white name and RemovedLater cleared. The MAC is
        /// appended to ConnectList, the blur cleared and _timer restarted, so the lists re-sort and
        /// tab colours are assigned.
        /// </summary>
        private async Task MoveClientControlToUpper(string macaddr)
        {
            Exception thrown = null;
            await Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    try
                    {
                        lock (_lock)
                        {
                            List<string> connectlist = AppSettings.Instance.ConnectList;

                            ClientControl[] copiedupper = DiscoveryUserControl.ToArray();
                            if (copiedupper.Count() > 0)
                            {
                                // Only the first control with this MAC is considered.
                                ClientControl existingcc = copiedupper.Where(i => i.MacAddr == macaddr).FirstOrDefault();
                                if (existingcc != null)
                                {
                                    // Hidden entries are only announced as removed, so they do not
                                    // appear in the connected list.
                                    if (!existingcc.IsDeviceVisible)
                                    {
                                        if (existingcc.MacAddr == macaddr)
                                        {
                                            DiscoveryUserControl.Remove(existingcc);
                                            SendNotificationMessage(existingcc.ClientControlUID, "RemoveHandler", NotificationMessage.eMsgType.eString);
                                        }
                                    }

                                    else
                                    {
                                        if (existingcc.MacAddr == macaddr)
                                        {
                                            DiscoveryUserControl.Remove(existingcc);
                                            var unselectedpart = existingcc.DeviceName;
                                            existingcc.Devicename.Inlines.Clear();
                                            existingcc.Devicename.Inlines.Add(new Run(unselectedpart) { Foreground = Brushes.White });
                                            existingcc.RemovedLater = false;
                                            // The control object itself moves between the two
                                            // lists, keeping its state and handlers.
                                            ConnectedDeviceUserControl.Add(existingcc);
                                        }
                                    }
                                }
                            }

                            // Appended whether or not a control was found.
                            connectlist.Add(macaddr);

                            // The list is stored back through the property after the change.
                            AppSettings.Instance.ConnectList = connectlist;
                        }
                    }
                    catch (Exception e)
                    {
                        thrown = e;
                    }
                    finally
                    {
                        // Cancel all the warning dialog or other dialogs.
                        if (BkgBlurEffectValue)
                        {
                            // Clearing the blur ends the busy state that was started for the
                            // connect request.
                            BkgBlurEffectValue = false;
                        }
                        _timer.Start();
                    }
                }));
        }

        private async Task MoveClientControl(string macaddr, int NewIdx)
        {
            Exception thrown = null;
            await Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    try
                    {
                        if (0 > NewIdx || NewIdx > DiscoveryUserControl.ToArray().LongCount() - 1) return;
                        int counter = 0;
                        lock (_lock)
                        {
                            foreach (ClientControl cc in DiscoveryUserControl.ToArray())
                            {
                                if (cc.MacAddr == macaddr)
                                {
                                    DiscoveryUserControl.Move(counter, NewIdx);
                                    break;
                                }
                                counter++;
                            }
                            this.selectUserControl = DiscoveryUserControl.ElementAt(NewIdx);
                        }
                    }
                    catch (Exception e)
                    {
                        thrown = e;
                    }
                    finally
                    {
                        _timer.Start();
                    }
                }));
        }

        private string OptionalFormat(string formatString, params object[] args)
        {
            var requiredArgumentCount = curlyBracketRegex.Matches(formatString).Count;
            var missingCount = requiredArgumentCount - args.Length;
            if (missingCount <= 0)
                return string.Format(formatString, args);

            args = args.Concat(Enumerable.Range(0, missingCount).Select(_ => string.Empty)).ToArray();
            return string.Format(formatString, args);
        }

        /// <summary>
        /// Reads the changed property from the client by reflection, so the name must exist as a
        /// public property on the sender. NotifyBeamOpPropertyChange carries a BeamOpProperty:
        /// BlurEffect sets busy, spinner and blur to its value and UI enable to the opposite, and
        /// OnUpdateDeviceList runs UpdatedeviceList. NotifyRViewWidthHeight forwards its width and
        /// height tuple as UpdateRViewWidthHeight.
        /// </summary>
        private void OnBeamOpModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            StackFrame frame = new StackFrame(1, true);
            var method = frame.GetMethod();

            var propertyData = sender.GetType()
                .GetProperty(e.PropertyName)
                .GetValue(sender);

            if (e.PropertyName == "NotifyBeamOpPropertyChange")
            {
                BeamOpProperty bp = propertyData as BeamOpProperty;
                // The property data must be a BeamOpProperty here; a cast to another type yields
                // null, and the following member access throws.
                ManagedResults result = bp.ReturnResult;

                switch (bp.PropertyName)
                {
                    case "BlurEffect":
                        bool enable = bp.PropertyValue;
                        IsBusy = enable;
                        IsLoadingSpinnerEnable = enable;
                        BkgBlurEffectValue = enable;
                        IsMainUIEnable = !enable;
                        break;
                    case "OnUpdateDeviceList":
                        // The timer is stopped before the update is queued; UpdatedeviceList
                        // restarts it when it finishes.
                        if(_timer != null)
                        {
                            _timer.Stop();
                        }
                        UpdatedeviceList();
                        break;
                    default:
                        break;
                }
                return;
            }
            else if(e.PropertyName == "NotifyRViewWidthHeight")
            {
                // The tuple holds width and height as ints and is forwarded unchanged.
                Tuple<int, int> wh = (Tuple<int, int>)propertyData;
                propertyData = null;
                SendNotificationMessage(wh, "UpdateRViewWidthHeight", NotificationMessage.eMsgType.eTuple);
            }
            switch (e.PropertyName)
            {
                case "NotifyRequestStart":
                break;
                case "NotifyRequestDisconnect":
                break;
                case "NotifyRequestStop":
                break;
                case "NotifyRequestPause":
                break;
                case "NotifyRequestResume":
                break;
                case "NotifyRequestMute":
                break;
                case "NotifyRequestUnmute":
                break;
                default:
                break;
            }
        }

        /// <summary>
        /// Side effects of this view model's own property changes. The new value is read back by
        /// reflection from the public property with the raised name.
        /// </summary>
        private void OnMainViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var propertyData = sender.GetType()
                .GetProperty(e.PropertyName)
                .GetValue(sender);

            switch (e.PropertyName)
            {
                case "WindowState":
                    // Both Normal and Minimized send MainWindowHide with true; Maximized sends
                    // nothing.
                    switch ((WindowState)propertyData)
                    {
                        case WindowState.Normal:
                            {
                                SendNotificationMessage(true, "MainWindowHide", NotificationMessage.eMsgType.eBoolean);
                                break;
                            }
                        case WindowState.Minimized:
                            {
                                SendNotificationMessage(true, "MainWindowHide", NotificationMessage.eMsgType.eBoolean);
                                break;
                            }
                        default:
                            break;
                    }
                    break;
                case "IsUpdateAvailAble":
                    {
                        // true switches to the update images and notifies an open settings window;
                        // false restores the plain images.
                        if ((bool)propertyData == true)
                        {
                            SettingButtonActiveImageSource = SettingButtonUpdateActiveSource;
                            SettingButtonClickImageSource = SettingButtonUpdateClickSource;
                            ChangeStateSettingWindow();
                        }
                        else
                        {
                            SettingButtonActiveImageSource = SettingButtonActiveSource;
                            SettingButtonClickImageSource = SettingButtonClickSource;
                        }
                    }
                    break;
                case "SelectedUserControl": // Handle Selected changed
                    break;
                case "TextFilter": // Search
                    {
                        // Valid only for events raised through OnPropertyChangedExt, which
                        // TextFilter's setter uses.
                        PropertyChangedExtendedEventArgs propertyChangedExtended = (PropertyChangedExtendedEventArgs)e;
                        string oldValue = (string)propertyChangedExtended.OldValue;
                        string newValue = (string)propertyChangedExtended.NewValue;

                        // Cleared text removes the manual entries tied to the previous text, or
                        // all manual ones when there was no text. It then hides the clear button
                        // and resets highlighting.
                        if (string.IsNullOrEmpty(TextFilter))
                        {
                            string acturalVal;
                            // The old value counts only when it is non-null and non-empty.
                            bool hasOldValue = oldValue != null ? (oldValue.Length > 0 ? true : false) : false;

                            if (hasOldValue)
                                acturalVal = oldValue;
                            else
                                acturalVal = string.Empty;

                            RemoveManualDevice(acturalVal);
                            ClearSearchTextVisible = false;
                            ResetDeviceNameForegroundColor();
                            break;
                        }

                        // Longer text is cut to 35 characters by assigning TextFilter again, which
                        // re-enters this handler. A 40-character paste becomes its first 35
                        // characters, and the nested call sees the old 40-character text as longer
                        // and removes manual entries matching it.
                        int maxChars = 35;
                        if (newValue.Length > maxChars)
                        {
                            TextFilter = newValue.Substring(0, maxChars);
                        }
                        else
                        {
                            if (propertyChangedExtended.OldValue != null && propertyChangedExtended.NewValue != null)
                            {
                                int? oldLength = oldValue?.Length;
                                int newLength = newValue.Length;
                                // Shortening the text removes manual entries tied to the longer
                                // text; typing more removes nothing.
                                if (oldLength > newLength)
                                {
                                    RemoveManualDevice(oldValue);
                                }
                            }
                        }
                    }
                    break;
                case "BkgBlurEffectValue": // Blur effect
                    // Blur on arms the 50 ms busy timer. Blur off stops it and clears the spinner,
                    // busy flag and UI lock on a thread-pool task. BlurStatus is broadcast either
                    // way.
                    bool bEnable = (bool)propertyData;
                    if (bEnable)
                    {
                        _BusyTimeoutTimer.Start();
                    }
                    else
                    {
                        _BusyTimeoutTimer.Stop();

                        Task.Factory.StartNew(() =>
                        {
                            IsLoadingSpinnerEnable = bEnable;
                            IsBusy = bEnable;
                            IsMainUIEnable = !bEnable;
                        });
                    }

                    SendNotificationMessage(bEnable, "BlurStatus", NotificationMessage.eMsgType.eBoolean);
                    break;
                case "IsSearchFocused":
                    if ((bool)propertyData)
                    {
                    }
                    else
                    {
                        // Losing focus restores the watermark; gaining focus leaves the watermark
                        // unchanged.
                        TextWaterMark = TryParseResource("SEARCH_WATERMARK", "OnMainViewModelPropertyChanged");
                    }

                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Resolves host through DNS on a task and waits at most 250 ms. It returns the first IPv4
        /// address, or "No IP" on timeout, when only IPv6 addresses come back, or on any failure.
        /// An empty result throws inside the task and also ends as "No IP", and the task keeps
        /// running after a timeout.
        /// </summary>
        private String getIPfromHost(String host)
        {
            try
            {
                var task = Task<string>.Factory.StartNew(() =>
                {
                    var addresses = Dns.GetHostAddresses(host);
                    // IPv4 is preferred; without one, the first address is taken and then rejected
                    // below.
                    var address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0];

                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return address.ToString();
                    }
                    else
                    {
                        return "No IP";
                    }
                });

                // Wait rethrows a task failure as AggregateException, which the catch turns into
                // "No IP".
                if (task.Wait(250))
                {
                    return task.Result;
                }

                return "No IP";
            }
            catch (Exception)
            {
                return "No IP";
            }
        }

        /// <summary>
        /// Second connect stage, run from a task and marshalled onto the dispatcher. An IP is
        /// parsed, a discovery name (case-insensitive) gives that control's IP, and other
        /// DNS-shaped text is resolved with getIPfromHost. With an address, connected devices are
        /// refused, MaxConnectCount is enforced, and then a known control is connected or a manual
        /// device created. Without one it needs exactly one exact-name match.
        /// </summary>
        private void FindHostNameAndConnect(string filter, bool fromAQJ = false)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                new ThreadStart(delegate ()
                {
                    // The blur is turned on, and with it the busy gate, before any lookup starts.
                    if (!BkgBlurEffectValue)
                    {
                        BkgBlurEffectValue = true;
                    }
                    // Dotted-quad test with 0–255 per part and leading zeros allowed. The DNS
                    // pattern accepts dot-separated labels of letters, digits and inner hyphens,
                    // each starting with a letter, such as "room-3.lan".
                    bool IsIPv4 = Regex.IsMatch(filter, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$");
                    bool IsDNSFormat = Regex.IsMatch(filter, @"^(([a-zA-Z]|[a-zA-Z][a-zA-Z0-9\-]*[a-zA-Z0-9])\.)*([A-Za-z]|[A-Za-z][A-Za-z0-9\-]*[A-Za-z0-9])$");
                    string ipaddress = string.Empty;

                    if (IsIPv4 == false)
                    {
                        // A known device name wins over DNS, so a discovered name is never sent to
                        // a resolver.
                        ClientControl deviceControl = DiscoveryUserControl.FirstOrDefault(x => string.Equals(x.DeviceName, filter, StringComparison.OrdinalIgnoreCase));
                        if (deviceControl == null & IsDNSFormat)
                        {
                            // The host name is lower-cased before the lookup.
                            ipaddress = getIPfromHost(filter.ToLower());
                        }
                        else if (deviceControl != null)
                        {
                            ipaddress = deviceControl.IpAddrv4;
                        }
                    }
                    else
                    {
                        IPAddress result;
                        if (IPAddress.TryParse(filter, out result))
                        {
                            ipaddress = result.ToString();
                        }
                    }

                    // "No IP" or an empty result fails this test and sends control to the
                    // name-lookup branch.
                    bool foundServer = Regex.IsMatch(ipaddress, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$");
                    if ((ipaddress.Length > 0) && foundServer)
                    {
                        // RepeatedDevice maps an IP to a UID. If that UID is already connected,
                        // the warning is shown and the IP's device entry is removed from the
                        // client.
                        if (MyBeamOpClient.RepeatedDevice != null)
                        {
                            string repeated_uid;
                            if (MyBeamOpClient.RepeatedDevice.TryGetValue(ipaddress, out repeated_uid))
                            {
                                ClientControl[] copiedupper = ConnectedDeviceUserControl.ToArray();
                                ClientControl existingtopcontrol = copiedupper.Where(i => i.ClientControlUID == repeated_uid).FirstOrDefault();
                                if (existingtopcontrol != null)
                                {
                                    ShowWarningWindow(WarningMsgWinType.Warning, TryParseResource("ALREADY_CONNECTED_ERROR", "FindHostNameAndConnect"));
                                    // Every argument of the removal is the IP, because the
                                    // repeated entry is known here only by its address.
                                    mybeamopclient.ManagedRemoveDevice(ipaddress, ipaddress, "", ipaddress);
                                    return;
                                }
                            }
                        }

                        // Check if it's already existed by finding the IpAddrv4 address equals to ip address
                        ClientControl existingcontrol = ConnectedDeviceUserControl.FirstOrDefault(x => x.IpAddrv4 == ipaddress);
                        // A connected control counts as busy unless its status is Standby or
                        // Offline.
                        if (existingcontrol != null && (existingcontrol.ClientStatus != "Standby" && existingcontrol.ClientStatus != "Offline"))
                        {
                            ShowWarningWindow(WarningMsgWinType.Warning, TryParseResource("ALREADY_CONNECTED_ERROR", "FindHostNameAndConnect"));
                        }
                        else
                        {
                            ClientControl[] copiedupper = DiscoveryUserControl.ToArray();
                            // A discovery control with the exact IP is connected directly, without
                            // adding a manual device.
                            ClientControl existingupper = copiedupper.Where(x => x.IpAddrv4 == ipaddress).FirstOrDefault();
                            if (existingupper != null)
                            {
                                ClientControl[] copiedbottom = ConnectedDeviceUserControl.ToArray();
                                // At the connection cap a warning is shown and the blur is
                                // cleared, since no connect result will arrive to clear it.
                                if (copiedbottom.Count() == AppSettings.MaxConnectCount)
                                {
                                    ShowWarningWindow(WarningMsgWinType.Warning, TryParseResource("ONE2MANY_MAXIMUM_ERROR", "FindHostNameAndConnect"));
                                    if (BkgBlurEffectValue)
                                    {
                                        BkgBlurEffectValue = false;
                                    }
                                }
                                else
                                {
                                    string displayName = Properties.Settings.Default.displayedname;
                                    if (string.IsNullOrEmpty(displayName)) displayName = GetAccountFullName.GetUserNameFromWTS();
                                    mybeamopclient.ManagedLogOp((int)BeamOp.ManagedLoggerOp.eOPConnect);
                                    mybeamopclient.ManagedConnect(existingupper.IpAddrv4, existingupper.Port, displayName, existingupper.ClientControlUID);
                                    // The connecting state is broadcast with the control's UID
                                    // after the connect call.
                                    SendNotificationMessage(existingupper.ClientControlUID, "UpdateManualDeviceConnecting", NotificationMessage.eMsgType.eString);
                                }
                            }
                            else
                            {
                                ClientControl[] copiedbottom = ConnectedDeviceUserControl.ToArray();
                                if (copiedbottom.Count() == AppSettings.MaxConnectCount)
                                {
                                    ShowWarningWindow(WarningMsgWinType.Warning, TryParseResource("ONE2MANY_MAXIMUM_ERROR", "FindHostNameAndConnect"));
                                    if (BkgBlurEffectValue)
                                    {
                                        BkgBlurEffectValue = false;
                                    }
                                }
                                else
                                    CreateManualDevice(ipaddress, ipaddress, ipaddress);
                            }
                        }
                    }
                    else
                    {
                        // Exact, case-sensitive name match; zero or several matches both end in
                        // the failure message.
                        IEnumerable<ClientControl> devices = DiscoveryUserControl.Where(i => i.DeviceName == filter);
                        List<ClientControl> found_name = devices.ToList();
                        if (found_name.Count() == 1)
                        {
                            // The single match is checked against connected controls by IP before
                            // anything else.
                            ClientControl existingcontrol = ConnectedDeviceUserControl.FirstOrDefault(x => x.IpAddrv4 == found_name[0].IpAddrv4);
                            if (existingcontrol != null && (existingcontrol.ClientStatus != "Standby" && existingcontrol.ClientStatus != "Offline"))
                            {
                                ShowWarningWindow(WarningMsgWinType.Warning, TryParseResource("ALREADY_CONNECTED_ERROR", "FindHostNameAndConnect"));
                                return;
                            }

                            if (!BkgBlurEffectValue)
                            {
                                BkgBlurEffectValue = true;
                            }

                            ClientControl[] copiedupper = DiscoveryUserControl.ToArray();
                            ClientControl existingupper = copiedupper.Where(x => string.Equals(x.DeviceName, filter, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                            if (existingupper != null)
                            {
                                ClientControl[] copiedbottom = ConnectedDeviceUserControl.ToArray();
                                if (copiedbottom.Count() == AppSettings.MaxConnectCount)
                                {
                                    ShowWarningWindow(WarningMsgWinType.Warning, TryParseResource("ONE2MANY_MAXIMUM_ERROR", "FindHostNameAndConnect"));
                                    if (BkgBlurEffectValue)
                                    {
                                        BkgBlurEffectValue = false;
                                    }
                                    return;
                                }
                                else
                                {
                                    string displayName = Properties.Settings.Default.displayedname;
                                    if (string.IsNullOrEmpty(displayName)) displayName = GetAccountFullName.GetUserNameFromWTS();
                                    mybeamopclient.ManagedLogOp((int)BeamOp.ManagedLoggerOp.eOPConnect);
                                    mybeamopclient.ManagedConnect(existingupper.IpAddrv4, existingupper.Port, displayName, existingupper.ClientControlUID);
                                    SendNotificationMessage(existingupper.ClientControlUID, "UpdateManualDeviceConnecting", NotificationMessage.eMsgType.eString);
                                }
                            }
                            else
                            {
                                ClientControl[] copiedbottom = ConnectedDeviceUserControl.ToArray();
                                if (copiedbottom.Count() == AppSettings.MaxConnectCount)
                                {
                                    ShowWarningWindow(WarningMsgWinType.Warning, TryParseResource("ONE2MANY_MAXIMUM_ERROR", "FindHostNameAndConnect"));
                                    if (BkgBlurEffectValue)
                                    {
                                        BkgBlurEffectValue = false;
                                    }
                                    return;
                                }
                                // The match's IP fills all three arguments of the manual add.
                                CreateManualDevice(found_name[0].IpAddrv4, found_name[0].IpAddrv4, found_name[0].IpAddrv4);
                            }
                        }
                        else
                        {
                            ShowWarningWindow(WarningMsgWinType.Error, TryParseResource("CONNECT_TO_DEVICE_FAILED", "FindHostNameAndConnect"));
                        }
                    }
                }));
        }

        /// <summary>
        /// First connect stage for search-box and .aqj input. It does nothing while the blur is on;
        /// otherwise it turns the blur on and branches on whether filter is a valid IPv4. Text
        /// input refuses names already connected or listed, connects an exact discovery name, and
        /// otherwise passes to FindHostNameAndConnect. An IP consults RepeatedDevice and a single
        /// discovery match first. The blur is cleared later by a move, a warning or a BlurEffect
        /// notification.
        /// </summary>
        private void CheckSearchBoxthenConnect(string filter, bool fromaqj = false)
        {
            // Checked before the dispatcher call as well, so a second Enter while a request is
            // pending returns at once.
            if (BkgBlurEffectValue) return;

            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                new ThreadStart(delegate ()
                {
                    if (BkgBlurEffectValue == false)
                    {
                        BkgBlurEffectValue = true;
                    }
                    // check if exist at UpperControls
                    string validatedIP = string.Empty;
                    bool IsIPv4 = Regex.IsMatch(filter, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$");

                    IPAddress result;
                    // IPAddress.TryParse and the dotted-quad pattern must agree, so shorthand
                    // forms TryParse accepts, such as "10.1", are not treated as addresses here.
                    if (IPAddress.TryParse(filter, out result) && IsIPv4)
                    {
                        validatedIP = result.ToString();
                    }

                    if (string.IsNullOrEmpty(validatedIP))
                    {
                        ClientControl[] copiedbottom = ConnectedDeviceUserControl.ToArray();
                        if (copiedbottom.Count() > 0)
                        {
                            // Names are compared lower-cased, so "Room" matches a connected
                            // "room".
                            if (copiedbottom.Where(i => String.Equals(i.Devicename.Text.ToLower(), filter.ToLower())).FirstOrDefault() != null)
                            {
                                ShowWarningWindow(WarningMsgWinType.Warning, TryParseResource("ALREADY_CONNECTED_ERROR", "CheckSearchBoxthenConnect"));
                                return;
                            }
                        }                            

                        ClientControl[] copiedupper = DiscoveryUserControl.ToArray();
                        IEnumerable<ClientControl> foundByName = copiedupper.Where(i => i.DeviceName.ToLower().Contains(filter.ToLower()));
                        IEnumerable<ClientControl> found_ip = copiedupper.Where(i => i.IpAddrv4.Contains(filter));

                        // ConnectList holds the MACs of connected devices; any partial IP match
                        // found there blocks the request.
                        List<string> connectlist = AppSettings.Instance.ConnectList;
                        List<ClientControl> ipList = found_ip.ToList();
                        if (ipList.Count() >= 1)
                        {
                            foreach (ClientControl cc in ipList.ToArray())
                            {
                                // Make sure [cc] is not being connected
                                if (connectlist.Exists(x => x == cc.MacAddr))
                                {
                                    ShowWarningWindow(WarningMsgWinType.Warning, TryParseResource("ALREADY_CONNECTED_ERROR", "CheckSearchBoxthenConnect"));
                                    return;
                                }
                            }
                        }

                        List<ClientControl> found_name = foundByName.ToList();
                        if (found_name.Count() >= 1)
                        {
                            foreach (ClientControl cc in foundByName.ToArray())
                            {
                                // to check whether they are exactly matching with device name or not
                                bool isExactMatchedName = filter.Equals(cc.DeviceName, StringComparison.InvariantCultureIgnoreCase);
                                if (isExactMatchedName)
                                {
                                    // Make sure [cc] is not being connected
                                    if (connectlist.Exists(x => x == cc.MacAddr))
                                    {
                                        ShowWarningWindow(WarningMsgWinType.Warning, TryParseResource("ALREADY_CONNECTED_ERROR", "CheckSearchBoxthenConnect"));
                                        return;
                                    }

                                    if (!BkgBlurEffectValue)
                                    {
                                        BkgBlurEffectValue = true;
                                    }

                                    // Looked up again case-insensitively, so the first of several
                                    // controls with that name is used.
                                    ClientControl existingupper = copiedupper.Where(x => string.Equals(x.DeviceName, cc.DeviceName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                                    if (existingupper != null)
                                    {
                                        copiedbottom = ConnectedDeviceUserControl.ToArray();
                                        // At the cap the request ends with a warning, and the blur
                                        // is cleared.
                                        if (copiedbottom.Count() == AppSettings.MaxConnectCount)
                                        {
                                            ShowWarningWindow(WarningMsgWinType.Warning, TryParseResource("ONE2MANY_MAXIMUM_ERROR", "CheckSearchBoxthenConnect"));
                                            if (BkgBlurEffectValue)
                                            {
                                                BkgBlurEffectValue = false;
                                            }
                                            return;
                                        }
                                        else
                                        {
                                            string displayName = Properties.Settings.Default.displayedname;
                                            if (string.IsNullOrEmpty(displayName)) displayName = GetAccountFullName.GetUserNameFromWTS();
                                            mybeamopclient.ManagedLogOp((int)BeamOp.ManagedLoggerOp.eOPConnect);
                                            mybeamopclient.ManagedConnect(existingupper.IpAddrv4, existingupper.Port, displayName, existingupper.ClientControlUID);
                                            SendNotificationMessage(existingupper.ClientControlUID, "UpdateManualDeviceConnecting", NotificationMessage.eMsgType.eString);
                                            // A started connect returns at once; the blur stays on
                                            // until the result arrives.
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                            }
                        }

                        // Started as a separate task, which then queues its own dispatcher call;
                        // that call runs after the current dispatcher operation finishes.
                        var task = new Task(() => FindHostNameAndConnect(filter, false));
                        task.Start();
                    }
                    else
                    {
                        string repeated_uid = string.Empty;
                        if (MyBeamOpClient.RepeatedDevice != null)
                        {
                            // A repeated IP whose UID is connected is refused and removed from the
                            // client; if the UID is in the discovery list instead, that control is
                            // connected.
                            if (MyBeamOpClient.RepeatedDevice.TryGetValue(validatedIP, out repeated_uid))
                            {
                                ClientControl[] copiedupper = ConnectedDeviceUserControl.ToArray();
                                ClientControl existingtopcontrol = copiedupper.Where(i => i.ClientControlUID == repeated_uid).FirstOrDefault();
                                if (existingtopcontrol != null)
                                {
                                    ShowWarningWindow(WarningMsgWinType.Warning, TryParseResource("ALREADY_CONNECTED_ERROR", "CheckSearchBoxthenConnect"));
                                    // The repeated entry is removed from the client with the IP in
                                    // every argument.
                                    mybeamopclient.ManagedRemoveDevice(validatedIP, validatedIP, "", validatedIP);
                                    return;
                                }
                                else
                                {
                                    ClientControl existingupper = DiscoveryUserControl.Where(i => i.ClientControlUID == repeated_uid).FirstOrDefault();
                                    if (existingupper != null)
                                    {
                                        string displayName = Properties.Settings.Default.displayedname;
                                        if (string.IsNullOrEmpty(displayName)) displayName = GetAccountFullName.GetUserNameFromWTS();
                                        mybeamopclient.ManagedLogOp((int)BeamOp.ManagedLoggerOp.eOPConnect);
                                        mybeamopclient.ManagedConnect(existingupper.IpAddrv4, existingupper.Port, displayName, existingupper.ClientControlUID);
                                        SendNotificationMessage(existingupper.ClientControlUID, "UpdateManualDeviceConnecting", NotificationMessage.eMsgType.eString);
                                        return;
                                    }
                                }
                            }
                        }

                        IEnumerable<ClientControl> found_ip = DiscoveryUserControl.Where(i => i.IpAddrv4.Contains(validatedIP));                        
                        List<ClientControl> ipList = found_ip.ToList();
                        if (ipList.Count() == 1)
                        {
                            // GetAddressBytes having length 4 confirms an IPv4 address; result is
                            // always set here because validatedIP came from it.
                            if (IsIPv4 && result.GetAddressBytes().Length == 4 && ipList[0].IpAddrv4.Contains(validatedIP))
                            {
                                ClientControl existingcontrol = ConnectedDeviceUserControl.FirstOrDefault(x => x.IpAddrv4 == ipList[0].IpAddrv4);
                                if (existingcontrol != null && (existingcontrol.ClientStatus != "Standby" && existingcontrol.ClientStatus != "Offline"))
                                {
                                    ShowWarningWindow(WarningMsgWinType.Warning, TryParseResource("ALREADY_CONNECTED_ERROR", "CheckSearchBoxthenConnect"));
                                    return;
                                }

                                if (!BkgBlurEffectValue)
                                {
                                    BkgBlurEffectValue = true;
                                }

                                // An exact IP match is connected directly.
                                ClientControl existingupper = DiscoveryUserControl.FirstOrDefault(x => x.IpAddrv4 == validatedIP);
                                if (existingupper != null)
                                {
                                    ClientControl[] copiedbottom = ConnectedDeviceUserControl.ToArray();
                                    // The cap uses the current connected count and
                                    // AppSettings.MaxConnectCount.
                                    if (copiedbottom.Count() == AppSettings.MaxConnectCount)
                                    {
                                        ShowWarningWindow(WarningMsgWinType.Warning, TryParseResource("ONE2MANY_MAXIMUM_ERROR", "CheckSearchBoxthenConnect"));
                                        if (BkgBlurEffectValue)
                                        {
                                            BkgBlurEffectValue = false;
                                        }
                                        return;
                                    }
                                    else
                                    {
                                        string displayName = Properties.Settings.Default.displayedname;
                                        if (string.IsNullOrEmpty(displayName)) displayName = GetAccountFullName.GetUserNameFromWTS();
                                        mybeamopclient.ManagedLogOp((int)BeamOp.ManagedLoggerOp.eOPConnect);
                                        mybeamopclient.ManagedConnect(existingupper.IpAddrv4, existingupper.Port, displayName, existingupper.ClientControlUID);
                                        SendNotificationMessage(existingupper.ClientControlUID, "UpdateManualDeviceConnecting", NotificationMessage.eMsgType.eString);
                                    }
                                }
                                else
                                {
                                    ClientControl[] copiedbottom = ConnectedDeviceUserControl.ToArray();
                                    if (copiedbottom.Count() == AppSettings.MaxConnectCount)
                                    {
                                        ShowWarningWindow(WarningMsgWinType.Warning, TryParseResource("ONE2MANY_MAXIMUM_ERROR", "CheckSearchBoxthenConnect"));
                                        if (BkgBlurEffectValue)
                                        {
                                            BkgBlurEffectValue = false;
                                        }
                                        return;
                                    }

                                    CreateManualDevice(filter, filter, filter);
                                }
                            }
                        }
                        else
                        {
                            // Zero or several IP matches go to the second stage with the validated
                            // address.
                            var task = new Task(() => FindHostNameAndConnect(validatedIP, fromaqj));
                            task.Start();
                        }

                    }
                }));

        }

        private string GetRegexMatchedString(string RegexPattern, string SourceString, bool PosOnly = false)
        {
            string MatchedStr = String.Empty;

            if (PosOnly != true)
                if (SourceString.StartsWith("-")) MatchedStr += "-";

            SourceString = SourceString.Replace("-", String.Empty);

            Regex re = new Regex(RegexPattern);

            for (Match rMatch = re.Match(SourceString); rMatch.Success; rMatch = rMatch.NextMatch())
            {
                MatchedStr += rMatch.Groups["Number"].Value;
            }
            return MatchedStr;
        }

        /// <summary>
        /// Shows the clear button for any non-empty text; empty or null text leaves it as it is.
        /// </summary>
        private void OnRequestFilterTextChanged()
        {
            if (TextFilter == "")
            {
            }
            else if(!string.IsNullOrEmpty(TextFilter))
            {
                ClearSearchTextVisible = true;
            }
        }

        /// <summary>
        /// Asks an open window named SettingWinView to show its upgrade state; the cast requires
        /// that window to be a SettingWindow.
        /// </summary>
        private void ChangeStateSettingWindow()
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                new ThreadStart(() =>
                {
                    var _settingWindow = Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window.Name.Equals("SettingWinView"));

                    if (_settingWindow != null)
                    {
                        ((SettingWindow)_settingWindow).TriggerUpgradeState();
                    }
                })
            );
        }

        /// <summary>
        /// Shows the main window if it is hidden, restores it if minimized, activates it and sets
        /// Topmost on and then off. That raises it above other windows without leaving it topmost.
        /// Runs synchronously on the dispatcher.
        /// </summary>
        private void BringMainWindowBacktoFront()
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                new ThreadStart(() =>
                {
                    // The window is found by type among open windows, not through
                    // Application.MainWindow.
                    var _mainWindow = Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow);

                    if (!_mainWindow.IsVisible)
                    {
                        _mainWindow.Show();
                    }

                    if (_mainWindow.WindowState == WindowState.Minimized)
                    {
                        _mainWindow.WindowState = WindowState.Normal;
                    }

                    _mainWindow.Activate();
                    _mainWindow.Topmost = true;
                    _mainWindow.Topmost = false;
                    _mainWindow.Focus();
                }));
        }

        /// <summary>
        /// Closes the first open WindowCaptureView, if any, before the new capture target is
        /// handled.
        /// </summary>
        private void CloseWindowCaptureWindow()
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                new ThreadStart(() =>
                {
                    var currentWindow = Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is WindowCaptureView);
                    if (currentWindow != null)
                    {
                        // Close win Capture windows
                        currentWindow.Close();
                    }
                }));
        }

        private bool CheckLoginCodeWindowExist()
        {
            bool bRet = false;

            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                new ThreadStart(() =>
                {
                    var existWindow = Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is LoginCodeDialog);
                    if (existWindow == null)
                    {
                        bRet = false;
                    } else if (existWindow.IsVisible)
                    {
                        bRet = true;
                    }
                    else
                    {
                        bRet = false;
                    }
                }));

            return bRet;
        }

        /// <summary>
        /// Pulls the main window back inside the desktop bounds when its Left or Top lies outside
        /// them. The desktop size arrives in device pixels and is divided by the scale factor to
        /// get WPF units. Example at scale 1: on a desktop 1920 wide, a 400-wide window at Left −50
        /// is clamped to 0, and one at Left 1700 to 1520.
        /// </summary>
        private void MoveToView()
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                new ThreadStart(() =>
                {
                    // No main window, or one not yet attached to a presentation source, leaves the
                    // position unchanged.
                    var currentWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    if (currentWindow == null) return;

                    var m = PresentationSource.FromVisual(currentWindow);
                    if (m == null) return;

                    // M11 and M22 are the horizontal and vertical device-pixel scales, for example
                    // 1.5 at 144 DPI.
                    var dpiX = m.CompositionTarget.TransformToDevice.M11;
                    var dpiY = m.CompositionTarget.TransformToDevice.M22;

                    var location = currentWindow.PointToScreen(new Point(0, 0));
                    var rect = new Rect(
                        new Point(location.X * dpiX, location.Y * dpiY),
                        new Size(currentWindow.Width * dpiX, currentWindow.Height * dpiY));

                    var r = new User32.RECT();
                    // The desktop window rectangle gives the bounds used below, in device pixels.
                    User32.GetWindowRect(User32.GetDesktopWindow(), ref r);

                    // The allowed Left range is 0 to the desktop width in WPF units minus the
                    // window width; a position outside it is clamped.
                    if (currentWindow.Left < 0 || currentWindow.Left > (r.right / dpiX - currentWindow.Width))
                    {
                        currentWindow.Left = Math.Max(0, Math.Min(r.right / dpiX - currentWindow.Width, rect.Left / dpiX));
                    }

                    if (currentWindow.Top < 0 || currentWindow.Top > (r.bottom / dpiY - currentWindow.Height))
                    {
                        currentWindow.Top = Math.Max(0, Math.Min(r.bottom / dpiY - currentWindow.Height, rect.Top / dpiY));
                    }
                }));
        }

        /// <summary>
        /// Dispatcher for Messenger notifications, including those this class sends. MsgContent is
        /// turned back into a GCHandle, and its Target is cast to the type each message name
        /// expects. A wrong type throws InvalidCastException, which SendNotificationMessage catches
        /// for messages sent through it. Content is copied to locals before any thread starts,
        /// because the sender disposes its handle helper once Send returns.
        /// </summary>
        private void HandleMessage(NotificationMessage msgobj)
        {
            GCHandle msgContent = (GCHandle)msgobj.MsgContent;

            switch (msgobj.MsgName)
            {
                case "WarningBehavior":
                    {
                        // The tuple gives the dialog type and the message text.
                        Tuple<WarningMsgWinType, string> t = (Tuple<WarningMsgWinType, string>)msgContent.Target;
                        ShowWarningWindow(t.Item1, t.Item2);
                        break;
                    }
                case "StartSourceEngine":
                    break;
                case "PauseSourceEngine":
                    break;
                case "AQJIPAddr":
                    {
                        string ip = (string)msgContent.Target;
                        // Ignored while the blur shows that another operation is in progress.
                        if (!BkgBlurEffectValue)
                        {
                            CheckSearchBoxthenConnect(ip, true);
                        }
                    }
                    break;
                case "UpdateAvailable":
                    {
                        // Only true is applied; false never clears an update already flagged.
                        bool isAvailable = (bool)msgContent.Target;
                        if (isAvailable)
                        {
                            IsUpdateAvailAble = isAvailable;
                        }
                    }
                    break;
                case "UpdateDeviceInfo":
                    // Update the deviceControl with the received device information
                    var deviceinfo = msgContent.Target as List<string>;                    
                    {
                        // Each list-changing message starts a background thread that queues the
                        // change on the dispatcher; the thread does not keep the process alive.
                        Thread loadingThread = new Thread(async () =>
                        {
                            await UpdateClientControlInfo(deviceinfo);
                        });
                        loadingThread.IsBackground = true;
                        loadingThread.Start();
                    }
                    break;
                case "BlurEffect":
                    {
                        // The new blur value is applied on a thread-pool task, together with the
                        // busy, spinner and enable flags.
                        bool bEnable = (bool)msgContent.Target;
                        Task.Factory.StartNew(() =>
                        {
                            IsBusy = bEnable;
                            IsLoadingSpinnerEnable = bEnable;
                            BkgBlurEffectValue = bEnable;
                            IsMainUIEnable = !bEnable;
                        });
                    }
                    break;
                case "SortDeviceList":
                    // Starts the 10 ms one-shot re-sort.
                    if (_timer != null)
                    {
                        _timer.Start();
                    }
                    break;
                case "ConnectListAddOne":
                    {
                        // The MAC is read here, while the sender's handle is still valid, before
                        // the thread starts.
                        string macaddr = (string)msgContent.Target;
                        Thread loadingThread = new Thread(async () =>
                        {
                            await MoveClientControlToUpper(macaddr);
                        });
                        loadingThread.IsBackground = true;
                        loadingThread.Start();
                    }
                    break;
                case "ConnectListRemoveOne":
                    {
                        var connectMetaData = msgContent.Target as List<string>;
                        // Expected layout: [MAC, IP, abnormal flag as text].
                        string macaddr = connectMetaData[0];
                        string ipaddr = connectMetaData[1];
                        string abnormalDisconnect = connectMetaData[2];
                        Thread loadingThread = new Thread(async () =>
                        {
                            await MoveClientControlToBottom(macaddr, ipaddr, abnormalDisconnect);
                        });
                        loadingThread.IsBackground = true;
                        loadingThread.Start();
                    }
                    break;
                case "RemoveDeviceByUID":
                    {
                        // The UID is copied out before the background thread starts.
                        string uid = (string)msgContent.Target;
                        Thread loadingThread = new Thread(async () =>
                        {
                            await RemoveDeviceByUID(uid);
                        });
                        loadingThread.IsBackground = true;
                        loadingThread.Start();
                    }
                    break;
                case "UpdateCaptWinInfo":
                    {
                        // Any open capture window is closed before the new target is checked.
                        CloseWindowCaptureWindow();

                        Tuple<uint, IntPtr> t = (Tuple<uint, IntPtr>)msgContent.Target;
                        // The desktop handle is forwarded without the window check; any other
                        // handle must be a live window, or a warning is shown and nothing is
                        // forwarded.
                        IntPtr hWnd = t.Item2;

                        // Check if it's window desktop
                        if (hWnd == User32.GetDesktopWindow())
                        {

                        }
                        else if (User32.IsWindow(hWnd) == false)
                        {
                            ShowWarningWindow(WarningMsgWinType.Warning, TryParseResource("OPEN_WINDOW_CONTENT_SHARING_FAILED", "HandleMessage"));
                            break;
                        }

                        // The same tuple is passed on to the client controls.
                        SendNotificationMessage(t, "UpdateCaptWinInfoToClientControl", NotificationMessage.eMsgType.eTuple);
                    }
                    break;
                case "OpenSettings":
                    {
                        Tuple<uint, string> t = (Tuple<uint, string>)msgContent.Target;
                        // Only the Conferencing page request is handled; it opens settings on page
                        // index 1.
                        switch (t.Item2)
                        {
                            case "Conferencing":
                                ShowSettingWindow(1);
                                break;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Wraps target in a GCHandleProvider, sends a NotificationMessage holding its Pointer
        /// through the default Messenger, and disposes the provider when Send returns. Send
        /// delivers synchronously, so every handler runs, and must read the content, before this
        /// method returns. Handler exceptions end here and are written to the console.
        /// </summary>
        private void SendNotificationMessage(object target, string msgName, NotificationMessage.eMsgType msgType = NotificationMessage.eMsgType.eObject)
        {
            try
            {
                using (var helper = new GCHandleProvider(target))
                {
                    var msgobj = new NotificationMessage()
                    {
                        MsgName = msgName,
                        MsgType = msgType,
                        MsgContent = helper.Pointer
                    };

                    // Delivered to every registered recipient of NotificationMessage, this view
                    // model included.
                    Messenger.Default.Send(msgobj);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("SendNotificationMessage exception:" + e.Message);
            }
        }

        private string GetTimeStamp()
        {
            return DateTime.Now.ToString(@"HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Looks up a string resource. A missing key or a non-string value is logged at ERROR,
        /// tagged with sClass, and yields an empty string.
        /// </summary>
        private string TryParseResource(string resourceName, string sClass)
        {
            string value = string.Empty;
            try
            {
                value = (string)Application.Current.FindResource(resourceName);
            }
            catch (Exception e)
            {
                // The log line carries the caller tag, the message and the stack trace, so a
                // missing key can be traced to its caller.
                mybeamopclient.ManagedLog((int)Channel.ERROR, "[" + sClass + "][TryParseResource]" + e.Message + "\r\n" + e.StackTrace);
            }
            return value;
        }

        private object TryParseResourceObj(object ObjName, string sClass)
        {
            object value = null;
            try
            {
                value = Application.Current.FindResource(ObjName);
            }
            catch (Exception e)
            {
                mybeamopclient.ManagedLog((int)Channel.ERROR, "[" + sClass + "][TryParseResource]" + e.Message + "\r\n" + e.StackTrace);
            }
            return value;
        }
    }
}
