/*
 * Backs the settings window: general preferences, the displayed name, an about tab that checks for
 * and installs application updates, and a conferencing tab that downloads and installs a driver
 * package. The constructor loads saved settings and localized strings, then sets the about-tab
 * status from the update manager's stored result. Every setter raises a change notification that
 * OnSettingViewModelPropertyChanged handles in one place, saving preferences and rebuilding the
 * conferencing layout when the tab index changes. Both downloads run through web clients whose
 * completion handlers write to the Downloads folder and start msiexec. While either download is
 * running, OnClosing asks the user before letting the window close.
 */
using garvafen.Model;
using garvafen.Views;
using Messenger = GalaSoft.MvvmLight.Messaging.Messenger;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace garvafen.ViewModel
{
    class SettingViewModel : ViewModelBase, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field of MutePCAudio. It is public, so code that writes it directly skips the
        /// change notification, and with it the save to settings that the handler performs.
        /// </summary>
        public bool _mutePCAudio;
        /// <summary>
        /// Last payload of the update download. OnClosing keeps it so it can run verification and
        /// installation again when the user declines to cancel after the download has already
        /// finished.
        /// </summary>
        private byte[] _downloadData;
        /// <summary>
        /// Set when the update download delivers a result, and cleared once verification passes and
        /// installation starts. OnClosing reads it to decide whether to resume CheckOTADownload.
        /// </summary>
        private bool _downloadOTAComplete;
        /// <summary>
        /// Selected tab index. Selecting index 1 makes the property-changed handler rebuild the
        /// conferencing layout from the driver download state.
        /// </summary>
        private int _index;
        private string _versionHistory;
        /// <summary>
        /// Any assignment to UpgradeState, whatever its value, ends in TriggerUpgradeState through
        /// the property-changed handler.
        /// </summary>
        private int _upgradestate;
        private string _checkUpdate;
        private string _tabGeneral;
        private string _tabFavorite;
        private string _tabAbout;
        private string _dispNametextWaterMark;
        private string _settingDispName;
        private bool _startProjection;
        private bool _closeToTray;
        private string _startProjectionString;
        private string _mutePCAudioString;
        private string _closeToTrayString;
        private string _displayedName;
        private string _appinfoText;
        private string _updateMsg;
        private string _updateMsgTypeImgSource;
        private WarningMsgWinType _updateMsgType;
        /// <summary>
        /// Client for the update package. DownloadOTA creates a new one on each call, and it is
        /// disposed after cancellation, after a failed completion, or when the window closes.
        /// </summary>
        private MyWebClient myWebClient;
        /// <summary>
        /// Client for the driver package, created by DownloadVCAppDriver and disposed after
        /// cancellation, after a failed completion, or when the window closes.
        /// </summary>
        private MyWebClient myVCClient;
        private bool _clearTextVisible;
        private string _startupAudioStatusString;
        private string _tab_conferencing;
        private string _tab_conferencing_title;
        private string _tab_conferencing_title_complete;
        private string _tab_conferencing_download_install;
        private string _tab_conferencing_info;
        private string _updateVCMsg;
        private string _updateVCMsgTypeImgSource;
        private WarningMsgWinType _updateVCMsgType;
        /// <summary>
        /// Last driver payload. OnClosing can write it to disk again through CheckVCDownload when
        /// the user keeps the window open.
        /// </summary>
        private byte[] _downloadVCData;
        /// <summary>
        /// Set when the driver download returns data, and cleared again if the file cannot be
        /// written. The tab-selection handler shows the install layout only when this flag and the
        /// file check both hold.
        /// </summary>
        private bool _downloadVCComplete;
        /// <summary>
        /// Watchdog that polls reachability every five seconds while the update download runs. The
        /// completion handler stops it, and so does the first failed poll.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// Read directly with FindResource rather than through TryParseResource, so a missing key
        /// makes construction of the view model throw instead of yielding an empty string.
        /// </summary>
        private readonly string _versionText = (string)Application.Current.FindResource("SETTINGS_TAB_ABOUT_VERSION");

        /// <summary>
        /// Backs DisplayedNameFocused with a default of false. Because GetValue and SetValue are
        /// used on it, change notification comes from the dependency property system rather than
        /// from OnPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty DisplayedNameFocusedProperty =
            DependencyProperty.Register("DisplayedNameFocused", typeof(bool), typeof(SettingViewModel), new PropertyMetadata(false));

        /// <summary>
        /// Answer from the last confirmation dialog shown by OnClosing. Every tab change resets it
        /// to null. While it holds true, CheckOTADownload does not write or install the package.
        /// </summary>
        private bool? _dialogResult = null;
        /// <summary>
        /// Records that a newer version was reported. After a failed install, OTASilentUpgrade
        /// reads it to decide whether to restore the new-version message and re-enable the button.
        /// </summary>
        private bool IsOTAAvilible = false;
        private SettingTabColor _tab_color = SettingTabColor.Tab_General;
        /// <summary>
        /// Pack URIs of the check-update button images in the application's own resources. They are
        /// exposed through ChkUpdateActiveImageSource and ChkUpdateClickImageSource.
        /// </summary>
        private static readonly string CheckUpdateButtonActiveSource = "/BELVEFEN App;component/Resources/setting_tab_about_check_update.png";
        private static readonly string CheckUpdateButtonClickSource = "/BELVEFEN App;component/Resources/setting_tab_about_check_update_click.png";
        private string _chkUpdateActiveImageSource = CheckUpdateButtonActiveSource;
        private string _chkUpdateClickImageSource = CheckUpdateButtonClickSource;
        private bool _isNormalInstalledVersion = true;
        private bool _isUpdateStatusVisible = false;
        private bool _isDownloadBtnEnable = true;
        private Visibility _DownloadProgressBarVisible = Visibility.Collapsed;
        private Visibility _DownloadErrorVisible = Visibility.Collapsed;
        private Visibility _ConferencingInfoVisible = Visibility.Visible;
        private Visibility _DownloadCompleteVisible = Visibility.Collapsed;
        private bool _isOTAProgressBarVisible = false;
        private int _downloadProgressValue = 0;
        private int _vcappdriverdownloadProgressValue = 0;
        private bool _chkUpdateEnabled = true;
        private bool _chkVCUpdateEnabled = true;
        private bool _startupAudioStatus = false;
        private static readonly object _lock = new object();      
        /// <summary>
        /// Address of the driver package. CheckVC probes it and DownloadVCAppDriver fetches it.
        /// </summary>
        private string downloadVCUri = "https://downloads.vendor.example/APPandDriver/Windows+ASTROS+BYOM+Driver.msi";
        /// <summary>
        /// Starts with a backslash because it is concatenated straight onto the Downloads folder
        /// path. The update file name, by contrast, has its separator added at each place it is
        /// used.
        /// </summary>
        private string downloadVCFileName = "\\AstrosBYOMDriver.msi";

        /// <summary>
        /// Icon paths for the status lines. Each is paired with the matching WarningMsgWinType
        /// wherever a status is set.
        /// </summary>
        private static string msg_dlg_warn = "/BELVEFEN App;component/Resources/msg_dlg_warn.png";
        private static string msg_dlg_ok = "/BELVEFEN App;component/Resources/msg_dlg_ok.png";
        private static string msg_dlg_error = "/BELVEFEN App;component/Resources/msg_dlg_err.png";
        public SettingViewModel()
        {
            // Subscribed before any property is assigned, so the assignments below already pass
            // through the handler. Each preference is written back unchanged and saved, and
            // SettingDispName is cut to 20 characters and stored.
            PropertyChanged += OnSettingViewModelPropertyChanged;
            // The Windows session user name is shown as the watermark of the empty name box.
            DispNameTextWaterMark = GetAccountFullName.GetUserNameFromWTS(); 
            StartProjection = Properties.Settings.Default.autoproject;
            MutePCAudio = Properties.Settings.Default.muteaudio;
            CloseToTray = Properties.Settings.Default.closetotray;
            StartupAudioStatus = Properties.Settings.Default.startup_audio_status;

            // An empty saved name falls back to the account name. The SettingDispName assignment
            // below then saves it through the handler.
            if(string.IsNullOrEmpty(Properties.Settings.Default.displayedname))
            {
                Properties.Settings.Default.displayedname = GetAccountFullName.GetUserNameFromWTS();
            }

            SettingDispName = Properties.Settings.Default.displayedname;
            // Overrides the value the handler set while SettingDispName was assigned, so the clear
            // button stays hidden until the name box gets focus.
            ClearTextVisible = false;

            // Each label comes from the application resources. A key that is missing or not a
            // string yields an empty label and a log entry instead of an exception.
            VersionHistory = TryParseResource("SETTINGS_TAB_ABOUT_VERSION_HISTORY", "SettingViewModel");
            CheckUpdate = TryParseResource("SETTINGS_TAB_ABOUT_CHECK_UPDATE", "SettingViewModel");
            TabGeneral = TryParseResource("SETTINGS_TAB_GENERAL", "SettingViewModel");
            TabFavorite = TryParseResource("SETTINGS_TAB_FAVORITE", "SettingViewModel");
            TabAbout = TryParseResource("SETTINGS_TAB_ABOUT", "SettingViewModel");
            StartProjectionString = TryParseResource("SETTINGS_TAB_GENERAL_START_PROJECTION", "SettingViewModel");
            MutePCAudioString = TryParseResource("SETTINGS_TAB_GENERAL_MUTE_PC_AUDIO", "SettingViewModel");
            DisplayedName = TryParseResource("SETTINGS_TAB_GENERAL_TITLE", "SettingViewModel");
            AppInfoText = TryParseResource("SETTINGS_TAB_ABOUT_TITLE", "SettingViewModel");
            CloseToTrayString = TryParseResource("SETTINGS_TAB_GENERAL_CLOSE_TO_TRAY", "SettingViewModel");
            StartupAudioStatusString = TryParseResource("STARTUP_AUDIO_STATUS", "SettingViewModel");
            Tab_Conferencing = TryParseResource("SETTINGS_TAB_BYOM", "SettingViewModel");
            // Placeholder captions only. Selecting the conferencing tab replaces the title and
            // caption from the current download state.
            Tab_Conferencing_Title = TryParseResource("SETTINGS_TAB_BYOM_TITLE_DOWNLOAD_COMPLETE", "SettingViewModel");
            Tab_Conferencing_Title_Complete = TryParseResource("SETTINGS_TAB_BYOM_INSTALL_TIP", "SettingViewModel");
            Tab_Conferencing_Download_Install = TryParseResource("SETTINGS_TAB_BYOM_DOWNLOAD", "SettingViewModel");
            Tab_Conferencing_Info = TryParseResource("SETTINGS_TAB_BYOM_USAGE_TIP", "SettingViewModel");

            ConferencingInfoVisible = Visibility.Visible;

            // The error icon and download-failed text are loaded up front but stay hidden. They
            // appear only when DownloadErrorVisible becomes Visible.
            UpdateVCMsgTypeImgSource = msg_dlg_error;
            UpdateVCMsgType = WarningMsgWinType.Error;
            UpdateVCStatusString = TryParseResource("SETTINGS_TAB_BYOM_INFO_DOWNLOAD_FAILED", "SettingViewModel");

            // Uses OTAManager's stored state. When an update is pending, the window opens on the
            // about tab with the new version shown and the button set to upgrade.
            if (OTAManager.IsOTAUpdate)
            {
                IsUpdateStatusVisible = true;
                UpdateMsgTypeImgSource = msg_dlg_warn;
                UpdateMsgType = WarningMsgWinType.Warning;

                // Assigning the index also sets SettingTabColor through the handler, which unboxes
                // the int as the enum.
                SelectedIndex = (int)SettingTabColor.Tab_About;

                string sNewVersionAvailable = TryParseResource("SETTINGS_TAB_ABOUT_NEW_VERSION_AVAILABLE", "SettingViewModel");

                // The version is appended with no separator, so the resource text must carry its
                // own spacing. For example, "New version: " plus "1.2.3" gives "New version:
                // 1.2.3".
                sNewVersionAvailable += OTAManager.OTAVer;
                UpdateStatusString = sNewVersionAvailable;

                // Only the caption changes here. ChkUpdate_Execute chooses between downloading and
                // checking by OTAResult, not by this text.
                CheckUpdate = TryParseResource("SETTINGS_TAB_ABOUT_UPGRADE_NOW", "SettingViewModel");

                IsOTAAvilible = true;
            }
            else
            {
                IsUpdateStatusVisible = false;
                // Any result not listed here, eOK among them, leaves the status line hidden.
                switch (OTAManager.OTAResult)
                {
                    case OTAManager.OtaResult.eUptodate:
                        IsUpdateStatusVisible = true;
                        UpdateMsgTypeImgSource = msg_dlg_ok;
                        UpdateMsgType = WarningMsgWinType.OK;              
                        UpdateStatusString = TryParseResource("SETTINGS_TAB_ABOUT_UP_TO_DATE", "SettingViewModel");
                        CheckUpdate = TryParseResource("SETTINGS_TAB_ABOUT_CHECK_UPDATE", "SettingViewModel");
                        break;
                    case OTAManager.OtaResult.eNetworkError:
                    case OTAManager.OtaResult.eServerError:
                    case OTAManager.OtaResult.eServerReject:
                        IsUpdateStatusVisible = true;
                        UpdateMsgTypeImgSource = msg_dlg_warn;
                        UpdateMsgType = WarningMsgWinType.Warning;

                        UpdateStatusString = TryParseResource("UPGRADE_CONNECT_FAILED", "SettingViewModel");
                        CheckUpdate = TryParseResource("SETTINGS_TAB_ABOUT_CHECK_UPDATE", "SettingViewModel");
                        IsOTAAvilible = false;
                        break;
                }
            }

            // Receive conferencing view download state 
            Messenger.Default.Register<Model.StateChangedMessage.APPVCStateChangedMessage>(
                this,
                msg =>
                {
                    // Disables the driver download button while another view reports its
                    // conferencing state as on.
                    IsDownloadBtnEnable = !msg.IsOn;
                    OnPropertyChanged("IsDownloadBtnEnable");
                }
            );
        }

        /// <summary>
        /// Kept in step with SelectedIndex by the property-changed handler, so a view can bind tab
        /// styling to the enum instead of the raw index.
        /// </summary>
        public SettingTabColor SettingTabColor
        {
            get {
                return _tab_color;
            }
            set
            {
                _tab_color = value;
                OnPropertyChanged("SettingTabColor");
            }
        }

        public int SelectedIndex
        {
            get
            {
                return _index;
            }
            set
            {
                _index = value;
                OnPropertyChanged("SelectedIndex");
            }
        }

        public string AppVer
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();

            }
        }
        public string AppVersion
        {
            get
            {
                return VersionText + AppVer;

            }
        }

        public string VersionText => _versionText;

        /// <summary>
        /// No equality check is made, so assigning the current value still re-runs
        /// TriggerUpgradeState.
        /// </summary>
        public int UpgradeState
        {
            get
            {
                return _upgradestate;
            }
            set
            {
                _upgradestate = value;
                OnPropertyChanged("UpgradeState");
            }
        }

        public string VersionHistory
        {
            get
            {
                return _versionHistory;
            }
            set
            {
                _versionHistory = value;
                OnPropertyChanged("VersionHistory");
            }
        }

        public string CheckUpdate
        {
            get
            {
                return _checkUpdate;
            }
            set
            {
                _checkUpdate = value;
                OnPropertyChanged("CheckUpdate");
            }
        }

        public string TabGeneral
        {
            get
            {
                return _tabGeneral;
            }
            set
            {
                _tabGeneral = value;
                OnPropertyChanged("TabGeneral");
            }
        }

        public string TabFavorite
        {
            get
            {
                return _tabFavorite;
            }
            set
            {
                _tabFavorite = value;
                OnPropertyChanged("TabFavorite");
            }
        }

        public string TabAbout
        {
            get
            {
                return _tabAbout;
            }
            set
            {
                _tabAbout = value;
                OnPropertyChanged("TabAbout");
            }
        }

        public string DispNameTextWaterMark
        {
            get
            {
                return _dispNametextWaterMark;
            }
            set
            {
                _dispNametextWaterMark = value;
                OnPropertyChanged("DispNameTextWaterMark");
            }
        }

        /// <summary>
        /// Raised through OnPropertyChangedExt so the handler receives both old and new text. The
        /// handler cuts the text to 20 characters and saves it.
        /// </summary>
        public string SettingDispName
        {
            get
            {
                return _settingDispName;
            }
            set
            {
                object oldValue = _settingDispName;
                _settingDispName = value;
                OnPropertyChangedExt("SettingDispName", oldValue, value);
            }
        }

        public string ChkUpdateActiveImageSource
        {
            get
            {
                return _chkUpdateActiveImageSource;
            }
            set
            {
                _chkUpdateActiveImageSource = value;
                OnPropertyChanged("ChkUpdateActiveImageSource");
            }
        }

        public string ChkUpdateClickImageSource
        {
            get
            {
                return _chkUpdateClickImageSource;
            }
            set
            {
                _chkUpdateClickImageSource = value;
                OnPropertyChanged("ChkUpdateClickImageSource");
            }
        }

        /// <summary>
        /// The property-changed handler saves each assignment to the autoproject setting.
        /// </summary>
        public bool StartProjection
        {
            get
            {
                return _startProjection;
            }
            set
            {
                _startProjection = value;
                OnPropertyChanged("StartProjection");
            }
        }

        /// <summary>
        /// The property-changed handler saves each assignment to the muteaudio setting.
        /// </summary>
        public bool MutePCAudio
        {
            get
            {
                return _mutePCAudio;
            }
            set
            {
                _mutePCAudio = value;
                OnPropertyChanged("MutePCAudio");
            }
        }

        /// <summary>
        /// The property-changed handler saves each assignment to the closetotray setting.
        /// </summary>
        public bool CloseToTray
        {
            get
            {
                return _closeToTray;
            }
            set
            {
                _closeToTray = value;
                OnPropertyChanged("CloseToTray");
            }
        }

        public string StartProjectionString
        {
            get
            {
                return _startProjectionString;
            }
            set
            {
                _startProjectionString = value;
                OnPropertyChanged("StartProjectionString");
            }
        }

        public string MutePCAudioString
        {
            get
            {
                return _mutePCAudioString;
            }
            set
            {
                _mutePCAudioString = value;
                OnPropertyChanged("MutePCAudioString");
            }
        }

        public string CloseToTrayString
        {
            get
            {
                return _closeToTrayString;
            }
            set
            {
                _closeToTrayString = value;
                OnPropertyChanged("CloseToTrayString");
            }
        }

        public string DisplayedName
        {
            get
            {
                return _displayedName;
            }
            set
            {
                _displayedName = value;
                OnPropertyChanged("DisplayedName");
            }
        }

        public string AppInfoText
        {
            get
            {
                return _appinfoText;
            }
            set
            {
                _appinfoText = value;
                OnPropertyChanged("AppInfoText");
            }
        }

        public string UpdateStatusString
        {
            get
            {
                return _updateMsg;
            }
            set
            {
                _updateMsg = value;
                OnPropertyChanged("UpdateStatusString");
            }
        }
        public string UpdateVCStatusString
        {
            get
            {
                return _updateVCMsg;
            }
            set
            {
                _updateVCMsg = value;
                OnPropertyChanged("UpdateVCStatusString");
            }
        }
        public string UpdateMsgTypeImgSource
        {
            get
            {
                return _updateMsgTypeImgSource;
            }
            set
            {
                _updateMsgTypeImgSource = value;
                OnPropertyChanged("UpdateMsgTypeImgSource");
            }
        }
        public WarningMsgWinType UpdateMsgType
        {
            get
            {
                return _updateMsgType;
            }
            set
            {
                _updateMsgType = value;
                OnPropertyChanged("UpdateMsgType");
            }
        }

        public bool IsNormalInstalledVersion
        {
            get
            {
                return _isNormalInstalledVersion;
            }
            set
            {
                _isNormalInstalledVersion = value;
                OnPropertyChanged("IsNormalInstalledVersion");
            }
        }

        /// <summary>
        /// Wraps the dependency property, so bindings are notified without an OnPropertyChanged
        /// call.
        /// </summary>
        public bool DisplayedNameFocused
        {
            get { return (bool)GetValue(DisplayedNameFocusedProperty); }

            set { SetValue(DisplayedNameFocusedProperty, value); }
        }

        public bool IsUpdateStatusVisible
        {
            get
            {
                return _isUpdateStatusVisible;
            }
            set
            {
                _isUpdateStatusVisible = value;
                OnPropertyChanged("IsUpdateStatusVisible");
            }
        }
        /// <summary>
        /// Set both from the messenger subscription in the constructor and by any binding.
        /// </summary>
        public bool IsDownloadBtnEnable
        {
            get
            {
                return _isDownloadBtnEnable;
            }
            set
            {
                _isDownloadBtnEnable = value;
                OnPropertyChanged("IsDownloadBtnEnable");
            }
        }

        public Visibility DownloadProgressBarVisible
        {
            get
            {
                return _DownloadProgressBarVisible;
            }
            set
            {
                _DownloadProgressBarVisible = value;
                OnPropertyChanged("DownloadProgressBarVisible");
            }
        }
        public Visibility DownloadErrorVisible
        {
            get
            {
                return _DownloadErrorVisible;
            }
            set
            {
                _DownloadErrorVisible = value;
                OnPropertyChanged("DownloadErrorVisible");
            }
        }
        public Visibility ConferencingInfoVisible
        {
            get
            {
                return _ConferencingInfoVisible;
            }
            set
            {
                _ConferencingInfoVisible = value;
                OnPropertyChanged("ConferencingInfoVisible");
            }
        }
        public Visibility DownloadCompleteVisible
        {
            get
            {
                return _DownloadCompleteVisible;
            }
            set
            {
                _DownloadCompleteVisible = value;
                OnPropertyChanged("DownloadCompleteVisible");
            }
        }
        public bool IsOTAProgressBarVisible
        {
            get
            {
                return _isOTAProgressBarVisible;
            }
            set
            {
                _isOTAProgressBarVisible = value;
                OnPropertyChanged("IsOTAProgressBarVisible");
            }
        }
        public string UpdateVCMsgTypeImgSource
        {
            get
            {
                return _updateVCMsgTypeImgSource;
            }
            set
            {
                _updateVCMsgTypeImgSource = value;
                OnPropertyChanged("UpdateVCMsgTypeImgSource");
            }
        }
        public WarningMsgWinType UpdateVCMsgType
        {
            get
            {
                return _updateVCMsgType;
            }
            set
            {
                _updateVCMsgType = value;
                OnPropertyChanged("UpdateVCMsgType");
            }
        }

        /// <summary>
        /// Percentage from 0 to 100, taken from the update client's progress events.
        /// </summary>
        public int DownloadProgressValue
        {
            get
            {
                return _downloadProgressValue;
            }
            set
            {
                _downloadProgressValue = value;
                OnPropertyChanged("DownloadProgressValue");
            }
        }
        public int VCAppDriverDownloadProgressValue
        {
            get
            {
                return _vcappdriverdownloadProgressValue;
            }
            set
            {
                _vcappdriverdownloadProgressValue = value;
                OnPropertyChanged("VCAppDriverDownloadProgressValue");
            }
        }
        /// <summary>
        /// False while an update download is running. OnClosing treats false as "download in
        /// progress" and asks before closing. CheckOTADownload and the failure paths set it back to
        /// true.
        /// </summary>
        public bool ChkUpdateEnabled
        {
            get
            {
                return _chkUpdateEnabled;
            }
            set
            {
                _chkUpdateEnabled = value;
                OnPropertyChanged("ChkUpdateEnabled");
            }
        }
        /// <summary>
        /// False from the start of a driver download until CheckVCDownload or the failure path
        /// re-enables it. OnClosing treats false as "download in progress".
        /// </summary>
        public bool ChkVCUpdateEnabled
        {
            get
            {
                return _chkVCUpdateEnabled;
            }
            set
            {
                _chkVCUpdateEnabled = value;
                OnPropertyChanged("ChkVCUpdateEnabled");
            }
        }

        public string StartupAudioStatusString
        {
            get
            {
                return _startupAudioStatusString;
            }
            set
            {
                _startupAudioStatusString = value;
                OnPropertyChanged("StartupAudioStatusString");
            }
        }
        public string Tab_Conferencing
        {
            get
            {
                return _tab_conferencing;
            }
            set
            {
                _tab_conferencing = value;
                OnPropertyChanged("Tab_Conferencing");
            }
        }
        public string Tab_Conferencing_Title
        {
            get
            {
                return _tab_conferencing_title;
            }
            set
            {
                _tab_conferencing_title = value;
                OnPropertyChanged("Tab_Conferencing_Title");
            }
        }
        public string Tab_Conferencing_Title_Complete
        {
            get
            {
                return _tab_conferencing_title_complete;
            }
            set
            {
                _tab_conferencing_title_complete = value;
                OnPropertyChanged("Tab_Conferencing_Title_Complete");
            }
        }
        public string Tab_Conferencing_Download_Install
        {
            get
            {
                return _tab_conferencing_download_install;
            }
            set
            {
                _tab_conferencing_download_install = value;
                OnPropertyChanged("Tab_Conferencing_Download_Install");
            }
        }        
        public string Tab_Conferencing_Info
        {
            get
            {
                return _tab_conferencing_info;
            }
            set
            {
                _tab_conferencing_info = value;
                OnPropertyChanged("Tab_Conferencing_Info");
            }
        }
        /// <summary>
        /// The property-changed handler saves each assignment to the startup_audio_status setting.
        /// </summary>
        public bool StartupAudioStatus
        {
            get
            {
                return _startupAudioStatus;
            }
            set
            {
                _startupAudioStatus = value;
                OnPropertyChanged("StartupAudioStatus");
            }
        }

        /// <summary>
        /// Every read builds a new RelayCommand over the same handlers, so no state is held in the
        /// command objects.
        /// </summary>
        public ICommand NotifyFocusedReceived
        {
            get
            {
                return new RelayCommand(NotifyFocusedReceived_Execute,
                                          NotifyFocusedReceived_CanExecute);
            }
        }

        public ICommand NotifyTabAboutFocusedReceived
        {
            get
            {
                return new RelayCommand(NotifyTabAboutFocusedReceived_Execute,
                                          NotifyTabAboutFocusedReceived_CanExecute);
            }
        }
        public ICommand NotifyTabFavFocusedReceived
        {
            get
            {
                return new RelayCommand(NotifyTabFavFocusedReceived_Execute,
                                          NotifyTabFavFocusedReceived_CanExecute);
            }
        }

        public ICommand NotifyFocusedLost
        {
            get
            {
                return new RelayCommand(NotifyFocusedLost_Execute,
                                          NotifyFocusedLost_CanExecute);
            }
        }

        public ICommand History
        {
            get
            {
                return new RelayCommand(History_Execute,
                                          History_CanExecute);
            }
        }

        public ICommand Eula
        {
            get
            {
                return new RelayCommand(Eula_Execute,
                                          Eula_CanExecute);
            }
        }

        public ICommand ChkUpdate
        {
            get
            {
                return new RelayCommand(ChkUpdate_Execute,
                                          ChkUpdate_CanExecute);
            }
        }

        public ICommand DownloadAndInstall
        {
            get
            {
                return new RelayCommand(DownloadAndInstall_Execute,
                                          DownloadAndInstall_CanExecute);
            }
        }

        public bool ClearTextVisible
        {
            get
            {
                return _clearTextVisible;
            }
            set
            {
                _clearTextVisible = value;
                OnPropertyChanged("ClearTextVisible");
            }
        }

        public ICommand ClearText
        {
            get
            {
                return new RelayCommand(ClearText_Execute,
                                          ClearText_CanExecute);
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                return new RelayCommand(CancelCommand_Execute,
                                          CancelCommand_CanExecute);
            }
        }

        /// <summary>
        /// Passes the window's CancelEventArgs to OnClosing, which can set Cancel to keep the
        /// window open.
        /// </summary>
        public ICommand ClosingCommand
        {
            get
            {
                return (new RelayCommand<CancelEventArgs>(OnClosing));
            }
        }

        public ICommand NotifyTabConferencingFocusedReceived
        {
            get
            {
                return new RelayCommand(NotifyTabConferencingFocusedReceived_Execute,
                                          NotifyTabConferencingFocusedReceived_CanExecute);
            }
        }

        public static bool IsValidUri(string uri)
        {
            // Check whether the input string is a valid Uri
            if (!Uri.IsWellFormedUriString(uri, UriKind.Absolute))
                return false;

            // Check whether the Uri is a valid Uri
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri validatedUri))
                return false;

            // Check whether the scheme of the Uri is HTTP or HTTPS
            return (validatedUri.Scheme == Uri.UriSchemeHttp ||
                validatedUri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// The clear button appears on focus only when there is text to clear.
        /// </summary>
        public void NotifyFocusedReceived_Execute()
        {
            if (!string.IsNullOrEmpty(SettingDispName))
            {
                ClearTextVisible = true;
            }
        }

        public bool NotifyFocusedReceived_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Leaving for the about tab restores the account name if the box was emptied. The setter
        /// then saves it through the handler.
        /// </summary>
        public void NotifyTabAboutFocusedReceived_Execute()
        {
            if(string.IsNullOrEmpty(SettingDispName))
            {
                SettingDispName = GetAccountFullName.GetUserNameFromWTS();
            }

            ClearTextVisible = false;
        }

        public bool NotifyTabAboutFocusedReceived_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Same restore as for the about tab: an empty name becomes the account name before the
        /// conferencing tab is shown.
        /// </summary>
        public void NotifyTabConferencingFocusedReceived_Execute()
        {
            if (string.IsNullOrEmpty(SettingDispName))
            {
                SettingDispName = GetAccountFullName.GetUserNameFromWTS();
            }

            ClearTextVisible = false;
        }

        public bool NotifyTabConferencingFocusedReceived_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Same restore for the favorites tab.
        /// </summary>
        public void NotifyTabFavFocusedReceived_Execute()
        {
            if (string.IsNullOrEmpty(SettingDispName))
            {
                SettingDispName = GetAccountFullName.GetUserNameFromWTS();
            }

            ClearTextVisible = false;
        }

        public bool NotifyTabFavFocusedReceived_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// An empty name already has the clear button hidden by the handler, so only a non-empty
        /// name needs hiding here.
        /// </summary>
        public void NotifyFocusedLost_Execute()
        {
            if (!string.IsNullOrEmpty(SettingDispName))
            {
                ClearTextVisible = false;
            }
        }

        public bool NotifyFocusedLost_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Hands the release-notes address to Process.Start so the shell opens it.
        /// </summary>
        public void History_Execute()
        {
            Process.Start("https://www.vendor.example/support/release_note");
        }

        /// <summary>
        /// Validates the same constant address that History_Execute opens.
        /// </summary>
        public bool History_CanExecute()
        {
            if (!IsValidUri("https://www.vendor.example/support/release_note"))
                return false;

            return true;
        }

        /// <summary>
        /// Hands the licence address to Process.Start so the shell opens it.
        /// </summary>
        public void Eula_Execute()
        {
            Process.Start("https://web.vendor.example/End_User_License_Agreement.htm");
        }

        public bool Eula_CanExecute()
        {
            if (!IsValidUri("https://web.vendor.example/End_User_License_Agreement.htm"))
                return false;

            return true;
        }

        /// <summary>
        /// An earlier check that ended in eOK means a package is ready, so this click downloads it.
        /// Otherwise the check runs again synchronously on this thread. If that also fails,
        /// CheckOTA retries on a background thread and shows the outcome.
        /// </summary>
        public void ChkUpdate_Execute()
        {
            if (OTAManager.OTAResult == OTAManager.OtaResult.eOK)
            {
                DownloadOTA();
            }
            else
            {
                OTAManager.IsOTAAvailable();
                if (OTAManager.OTAResult != OTAManager.OtaResult.eOK)
                {
                    CheckOTA();
                }
                else if (OTAManager.IsOTAUpdate)
                {
                    // Now that OTAResult is eOK, the next click takes the first branch and starts
                    // DownloadOTA.
                    IsUpdateStatusVisible = true;
                    UpdateMsgTypeImgSource = msg_dlg_warn;
                    UpdateMsgType = WarningMsgWinType.Warning;

                    string sNewVersionAvailable = TryParseResource("SETTINGS_TAB_ABOUT_NEW_VERSION_AVAILABLE", "ChkUpdate_Execute");
                    sNewVersionAvailable += OTAManager.OTAVer;
                    UpdateStatusString = sNewVersionAvailable;
                    CheckUpdate = TryParseResource("SETTINGS_TAB_ABOUT_UPGRADE_NOW", "ChkUpdate_Execute");

                    IsOTAAvilible = true;
                }
                else
                {
                    switch (OTAManager.OTAResult)
                    {
                        case OTAManager.OtaResult.eUptodate:
                            IsUpdateStatusVisible = true;
                            UpdateMsgTypeImgSource = msg_dlg_ok;
                            UpdateMsgType = WarningMsgWinType.OK;
                            UpdateStatusString = TryParseResource("SETTINGS_TAB_ABOUT_UP_TO_DATE", "ChkUpdate_Execute");
                            CheckUpdate = TryParseResource("SETTINGS_TAB_ABOUT_CHECK_UPDATE", "ChkUpdate_Execute");
                            break;
                        case OTAManager.OtaResult.eNetworkError:
                        case OTAManager.OtaResult.eServerError:
                        case OTAManager.OtaResult.eServerReject:
                            IsUpdateStatusVisible = true;
                            UpdateMsgTypeImgSource = msg_dlg_warn;
                            UpdateMsgType = WarningMsgWinType.Warning;

                            UpdateStatusString = TryParseResource("UPGRADE_CONNECT_FAILED", "ChkUpdate_Execute");
                            CheckUpdate = TryParseResource("SETTINGS_TAB_ABOUT_CHECK_UPDATE", "ChkUpdate_Execute");
                            IsOTAAvilible = false;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the pending-update state without switching tabs. The UpgradeState setter and a
        /// failed extraction in CheckOTADownload both lead here.
        /// </summary>
        public void TriggerUpgradeState()
        {
            IsUpdateStatusVisible = true;
            UpdateMsgTypeImgSource = msg_dlg_warn;
            UpdateMsgType = WarningMsgWinType.Warning;

            string sNewVersionAvailable = TryParseResource("SETTINGS_TAB_ABOUT_NEW_VERSION_AVAILABLE", "TriggerUpgradeState");

            sNewVersionAvailable += OTAManager.OTAVer;
            UpdateStatusString = sNewVersionAvailable;
            CheckUpdate = TryParseResource("SETTINGS_TAB_ABOUT_UPGRADE_NOW", "TriggerUpgradeState");

            IsOTAAvilible = true;
        }

        public bool ChkUpdate_CanExecute()
        {
            return true;
        }
        /// <summary>
        /// Checks only that the file exists at the expected path, not its size or content.
        /// </summary>
        public bool CheckDriverDownloaded()
        {
            return File.Exists(KnownFolders.GetPath(Model.KnownFolder.Downloads) + downloadVCFileName);
        }

        /// <summary>
        /// The button caption doubles as the driver download state. It is compared with the
        /// localized download, downloading and install strings, and a caption that matches none of
        /// them leads to nothing beyond the CheckVC call.
        /// </summary>
        public void DownloadAndInstall_Execute()
        {
            // Starts a background reachability probe without waiting for it. The branch below runs
            // at once, so the probe's error layout, if any, can arrive after the progress layout
            // set here.
            this.CheckVC();

            if(Tab_Conferencing_Download_Install == TryParseResource("SETTINGS_TAB_BYOM_DOWNLOAD", "DownloadAndInstall_Execute"))
            {
                Tab_Conferencing_Title = TryParseResource("SETTINGS_TAB_BYOM_TITLE", "DownloadAndInstall_Execute");
                Tab_Conferencing_Download_Install = TryParseResource("SETTINGS_TAB_BYOM_DOWNLOADING", "DownloadAndInstall_Execute");

                ConferencingInfoVisible = Visibility.Collapsed;
                DownloadErrorVisible = Visibility.Collapsed;
                DownloadProgressBarVisible = Visibility.Visible;
                DownloadCompleteVisible = Visibility.Collapsed;               

                DownloadVCAppDriver();
            }
            else if(Tab_Conferencing_Download_Install == TryParseResource("SETTINGS_TAB_BYOM_DOWNLOADING", "DownloadAndInstall_Execute"))
            {
                ConferencingInfoVisible = Visibility.Collapsed;
                DownloadErrorVisible = Visibility.Collapsed;
                DownloadProgressBarVisible = Visibility.Visible;
                DownloadCompleteVisible = Visibility.Collapsed;          
            }
            else if (Tab_Conferencing_Download_Install == TryParseResource("SETTINGS_TAB_BYOM_INSTALL", "DownloadAndInstall_Execute"))
            {
                // The file name carries its own leading backslash, so plain concatenation yields a
                // full path.
                string downloadsPath = KnownFolders.GetPath(Model.KnownFolder.Downloads);
                string downloadedFilePath = downloadsPath + downloadVCFileName;

                // Check before install
                if (CheckDriverDownloaded())
                {
                    // Blocks until msiexec exits.
                    BYOMDriverInstallMsi(downloadedFilePath);

                    // Shutdown follows the installer's exit whether or not installation succeeded,
                    // because BYOMDriverInstallMsi logs and swallows its failures.
                    Application.Current.Shutdown();
                }
                else
                {
                    UpdateVCMsgTypeImgSource = msg_dlg_error;
                    UpdateVCMsgType = WarningMsgWinType.Error;

                    // A missing file sends the tab back to the download caption with the failure
                    // text shown.
                    UpdateVCStatusString = TryParseResource("SETTINGS_TAB_BYOM_INFO_DOWNLOAD_FAILED", "DownloadAndInstall_Execute");

                    // Turn back to download state
                    Tab_Conferencing_Title = TryParseResource("SETTINGS_TAB_BYOM_TITLE", "DownloadAndInstall_Execute");
                    Tab_Conferencing_Download_Install = TryParseResource("SETTINGS_TAB_BYOM_DOWNLOAD", "DownloadAndInstall_Execute");

                    ConferencingInfoVisible = Visibility.Collapsed;
                    DownloadErrorVisible = Visibility.Visible;
                    DownloadProgressBarVisible = Visibility.Collapsed;
                    DownloadCompleteVisible = Visibility.Collapsed;
                }
            }
        }

        public bool DownloadAndInstall_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Installs the given package through msiexec and deletes it once the installer exits. A
        /// missing file does nothing, and any exception, such as a refused elevation prompt, is
        /// logged rather than thrown.
        /// </summary>
        private void BYOMDriverInstallMsi(string filename)
        {
            try
            {
                if (File.Exists(filename))
                {
                    Process process = new Process();
                    process.StartInfo.FileName = "msiexec.exe";
                    process.StartInfo.WorkingDirectory = KnownFolders.GetPath(Model.KnownFolder.Downloads);
                    // /i installs the quoted package, /norestart suppresses a reboot, and /qb-!
                    // shows a basic progress UI without a cancel button or a closing dialog.
                    process.StartInfo.Arguments = $@" /norestart /qb-!  /i ""{filename}""";
                    process.StartInfo.Verb = "runas";
                    process.Start();
                    // Waiting here keeps the file in place until the installer is done with it.
                    // The delete afterwards removes the package from Downloads.
                    process.WaitForExit();
                    process.Dispose();

                    File.Delete(filename);
                }
            }
            catch( Exception e)
            {
                MyBeamOpClient.Instance.ManagedLog(LogMsgHandler.Error, "[SettingViewModel][BYOMDriverInstallMsi]" + e.Message + "\r\n" + e.StackTrace);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Emptying the box goes through the handler, which stores an empty name and saves. The
        /// account name then overwrites the stored value and is saved again. The box ends up blank
        /// while the saved name is the account name.
        /// </summary>
        public void ClearText_Execute()
        {
            SettingDispName = string.Empty;
            Properties.Settings.Default.displayedname = GetAccountFullName.GetUserNameFromWTS();
            ClearTextVisible = false;
            Properties.Settings.Default.Save();
        }

        public bool ClearText_CanExecute()
        {
            return true;
        }

        public void CancelCommand_Execute()
        {

        }

        public bool CancelCommand_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Check whether the WarningMsgWithCancel window is open.
        /// </summary>
        /// <returns>if WarningMsgWithCancel window is open, return true; or else return false.</returns>
        public bool CheckWarningWithCancelWindowOpen()
        {
            // Dispatcher.Invoke is synchronous, so result is assigned before Value is read. A
            // confirmation window that exists but is hidden counts as not open.
            bool? result = null;
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                new ThreadStart(delegate
                {
                    Window winMsgWithCancel = Application.Current.Windows?.Cast<Window>().FirstOrDefault(window => window is WarningMsgWithCancel);
                    if (winMsgWithCancel == null)
                    {
                        result = false;
                        return;
                    }

                    if (winMsgWithCancel.IsVisible)
                    {
                        result = true;
                        return;
                    }
                    else
                    {
                        result = false;
                    }
                }));
            return result.Value;
        }

		/// <summary>
        /// Create a WarningMsgWithCancel window for user to confirm whether to cancel upgrading.
        /// </summary>
        /// <param name="strMsg">the message of WarningMsgWithCancel window</param>
        /// <returns>if user chooses to cancel, return true; or else return false.</returns>
        /// 
        public bool? ShowWarningWithCancelWindow(Model.WarningMsgWinType type, string strMsg)
        {
            // ShowDialog blocks inside the dispatcher call until the dialog closes. The settings
            // window becomes its owner when one exists; otherwise null is passed.
            bool? result = null;
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                new ThreadStart(delegate
                {
                    //find setting window
                    Window winSetting = Application.Current.Windows?.Cast<Window>().FirstOrDefault(window => window is SettingWindow);

                    WarningMsgWithCancel winMsgWithCancel = new WarningMsgWithCancel(type, strMsg, winSetting);
                    result = winMsgWithCancel.ShowDialog();

                }));
            return result;
        }

        /// <summary>
        /// Returns the rendered width and height of a string in the NotoSans font resource, at the
        /// given size with display text formatting.
        /// </summary>
        private Size MeasureString(string candidate, double FontSize)
        {
            var fonts = (FontFamily)TryParseResourceObj("NotoSans", "MeasureString");

            var formattedText = new FormattedText(
                candidate,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(fonts, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                FontSize,
                Brushes.White,
                new NumberSubstitution(),
                TextFormattingMode.Display);

            return new Size(formattedText.Width, formattedText.Height);
        }

        /// <summary>
        /// Central reaction to every change notification from this object. It persists preferences,
        /// cuts the displayed name to length, and rebuilds the conferencing layout when the tab
        /// index changes.
        /// </summary>
        private void OnSettingViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reads the new value by reflection. Every property name raised on this object must be
            // a public property with a getter here, or GetProperty returns null and the next call
            // throws.
            object newValue = sender.GetType().GetProperty(e.PropertyName).GetValue(sender);

            switch (e.PropertyName)
            {
                case "SettingDispName":

                    // Only SettingDispName is raised through OnPropertyChangedExt, and this cast
                    // depends on that.
                    PropertyChangedExtendedEventArgs ee = e as PropertyChangedExtendedEventArgs;
                    string oldStr = ee.OldValue as string;
                    string newStr = ee.NewValue as string;

                    // For a 25-character name, the setter is called again with the first 20
                    // characters. That nested call stores and saves the shorter text, and this
                    // outer call leaves before saving anything itself.
                    if (ee.NewValue != null)
                    {
                        const int maxLength = 20;
                        //store 20 chars only
                        if (newStr.Length > maxLength)
                        {
                            SettingDispName = newStr.Substring(0, maxLength);
                            break;
                        }
                        else
                        {
                            Properties.Settings.Default.displayedname = newStr;
                        }
                    }
                    // A null or empty name hides the clear button. The settings are saved even
                    // when a null name left the stored value untouched.
                    ClearTextVisible = !string.IsNullOrEmpty(SettingDispName);
                    Properties.Settings.Default.Save();
                    break;

                case "SelectedIndex":
                    // Unboxing the int as the enum is allowed because the enum's underlying type
                    // is int.
                    SettingTabColor = (SettingTabColor)newValue;
                    // A tab change forgets the last close-confirmation answer, so CheckOTADownload
                    // is no longer held back by an earlier "cancel" reply.
                    _dialogResult = null;
                    switch (newValue)
                    {
                        // Index 1 rebuilds the conferencing layout. A finished download whose file
                        // is still present shows the install caption. Anything else, a download
                        // still running included, shows the download caption with the info text.
                        case 1:
                            if (_downloadVCComplete && CheckDriverDownloaded())
                            {
                                Tab_Conferencing_Title = TryParseResource("SETTINGS_TAB_BYOM_TITLE_DOWNLOAD_COMPLETE", "OnSettingViewModelPropertyChanged");
                                Tab_Conferencing_Title_Complete = TryParseResource("SETTINGS_TAB_BYOM_INSTALL_TIP", "OnSettingViewModelPropertyChanged");
                                Tab_Conferencing_Download_Install = TryParseResource("SETTINGS_TAB_BYOM_INSTALL", "OnSettingViewModelPropertyChanged");

                                ConferencingInfoVisible = Visibility.Collapsed;
                                DownloadErrorVisible = Visibility.Collapsed;
                                DownloadProgressBarVisible = Visibility.Collapsed;
                                DownloadCompleteVisible = Visibility.Visible;
                            }
                            else
                            {
                                Tab_Conferencing_Title = TryParseResource("SETTINGS_TAB_BYOM_TITLE", "OnSettingViewModelPropertyChanged");
                                Tab_Conferencing_Download_Install = TryParseResource("SETTINGS_TAB_BYOM_DOWNLOAD", "OnSettingViewModelPropertyChanged");

                                ConferencingInfoVisible = Visibility.Visible;
                                DownloadErrorVisible = Visibility.Collapsed;
                                DownloadProgressBarVisible = Visibility.Collapsed;
                                DownloadCompleteVisible = Visibility.Collapsed;
                            }
                            break;

                        default:
                            break;
                    }
                    break;
                case "MutePCAudio":
                    Properties.Settings.Default.muteaudio = MutePCAudio;
                    Properties.Settings.Default.Save();
                    break;
                case "StartProjection":
                    Properties.Settings.Default.autoproject = StartProjection;
                    Properties.Settings.Default.Save();
                    break;
                case "CloseToTray":
                    Properties.Settings.Default.closetotray = CloseToTray;
                    Properties.Settings.Default.Save();
                    break;
                // Whatever value was assigned, the pending-update state is shown again.
                case "UpgradeState":
                    TriggerUpgradeState();
                    break;
                case "StartupAudioStatus":
                    Properties.Settings.Default.startup_audio_status = StartupAudioStatus;
                    Properties.Settings.Default.Save();
                    break;
            }
        }

        /// <summary>
        /// Re-queries OTAManager on a background thread so the window keeps responding during the
        /// network check. A successful check shows the status line and sends an UpdateAvailable
        /// notification carrying true. A failed check sets the matching status text.
        /// </summary>
        private void CheckOTA()
        {
            Thread t = new Thread(() =>
            {
                IsUpdateStatusVisible = false;
                bool isChkOTASuccessful = OTAManager.IsOTAAvailable();
                Thread.Sleep(500);
                if (isChkOTASuccessful)
                {
                    IsUpdateStatusVisible = true;
                    SendNotificationMessage(true, "UpdateAvailable", NotificationMessage.eMsgType.eBoolean);
                }
                else
                {
                    switch (OTAManager.OTAResult)
                    {
                        case OTAManager.OtaResult.eUptodate:
                            IsUpdateStatusVisible = true;
                            UpdateMsgTypeImgSource = msg_dlg_ok;
                            UpdateMsgType = WarningMsgWinType.OK;
                            UpdateStatusString = TryParseResource("SETTINGS_TAB_ABOUT_UP_TO_DATE", "CheckOTA");
                            CheckUpdate = TryParseResource("SETTINGS_TAB_ABOUT_CHECK_UPDATE", "CheckOTA");
                            IsOTAAvilible = true;
                            break;
                        case OTAManager.OtaResult.eNetworkError:
                        case OTAManager.OtaResult.eServerError:
                        case OTAManager.OtaResult.eServerReject:
                            IsUpdateStatusVisible = true;
                            UpdateMsgTypeImgSource = msg_dlg_warn;
                            UpdateMsgType = WarningMsgWinType.Warning;

                            UpdateStatusString = TryParseResource("UPGRADE_CONNECT_FAILED", "CheckOTA");
                            CheckUpdate = TryParseResource("SETTINGS_TAB_ABOUT_CHECK_UPDATE", "CheckOTA");
                            IsOTAAvilible = false;
                            break;
                    }
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Download upgrade package.
        /// </summary>
        private void DownloadOTA()
        {
            CheckUpdate = TryParseResource("SETTINGS_TAB_ABOUT_UPGRADING", "DownloadOTA");

            IsUpdateStatusVisible = true;
            UpdateMsgTypeImgSource = msg_dlg_warn;
            UpdateMsgType = WarningMsgWinType.Warning;

            UpdateStatusString = TryParseResource("SETTINGS_TAB_ABOUT_UPGRADE_IN_PROCESS", "DownloadOTA");

            try
            {
                myWebClient = new MyWebClient();
                myWebClient.DownloadProgressChanged += OTADownloadProgressChanged;
                myWebClient.DownloadDataCompleted += OTADownloadDataCompleted;
                string uri = OTAManager.OTADownloadURL;

                timer = new System.Timers.Timer();
                timer.Interval = 5000; // Set interval to 5000 ms (5 seconds)
                // Elapsed fires on a thread-pool thread, so Timer_Elapsed moves its UI changes
                // onto the dispatcher.
                timer.Elapsed += async (sender, e) => await Timer_Elapsed(sender, e);
                timer.AutoReset = true;
                timer.Start();
                myWebClient.DownloadDataAsync(new Uri(uri));
                ChkUpdateEnabled = false;
                IsOTAProgressBarVisible = true;
            }
            catch (Exception ex)
            {
                //Cancel upgrade
                myWebClient.CancelAsync();
                IsUpdateStatusVisible = true;
                UpdateMsgTypeImgSource = msg_dlg_warn;
                UpdateMsgType = WarningMsgWinType.Warning;
                UpdateStatusString = TryParseResource("UPGRADE_CONNECT_FAILED", "DownloadOTA");
                CheckUpdate = TryParseResource("SETTINGS_TAB_ABOUT_CHECK_UPDATE", "DownloadOTA");
            }
        }
        /// <summary>
        /// On each tick, a failed probe stops the timer, cancels the download and restores the
        /// check-update state. The cancellation then reaches OTADownloadDataCompleted, which
        /// disposes the client.
        /// </summary>
        private async Task Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            bool isConnected = await CheckNetworkStatusWithHttpClient();
            if (!isConnected)
            {
                // Handle download cancellation here
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Console.WriteLine("Network is not available. Cancelling download and stopping timer.");
                    timer.Stop();
                    myWebClient.CancelAsync();
                    ChkUpdateEnabled = true;
                    IsOTAProgressBarVisible = false;
                    IsUpdateStatusVisible = true;
                    UpdateMsgTypeImgSource = msg_dlg_warn;
                    UpdateMsgType = WarningMsgWinType.Warning;
                    UpdateStatusString = TryParseResource("UPGRADE_CONNECT_FAILED", "Timer_Elapsed");
                    CheckUpdate = TryParseResource("SETTINGS_TAB_ABOUT_CHECK_UPDATE", "Timer_Elapsed");
                }));
            }
        }

        /// <summary>
        /// Judges reachability by a GET on the package address itself. A 2xx status gives true; any
        /// other status or any exception gives false.
        /// </summary>
        private async Task<bool> CheckNetworkStatusWithHttpClient()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    HttpResponseMessage response = await client.GetAsync(OTAManager.OTADownloadURL);
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message ?? "");
                return false;
            }
        }

        /// <summary>
        /// The bound progress bar shows ProgressPercentage directly, from 0 to 100.
        /// </summary>
        private void OTADownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            DownloadProgressValue = e.ProgressPercentage;
            return;
        }

        /// <summary>
        /// Copies the payload and the base64 public key from OTASign into unmanaged buffers for the
        /// native signature check, then frees both. A malformed OTASign throws FormatException
        /// outside the try below, so it reaches the caller.
        /// </summary>
        private void CheckOTADownload(byte[] data)
        {
            byte[] encryptedData = _downloadData = data;
            IntPtr unmanagedPointer = Marshal.AllocHGlobal(encryptedData.Length);
            Marshal.Copy(encryptedData, 0, unmanagedPointer, encryptedData.Length);
            string pubKey = OTAManager.OTASign;
            byte[] pubKeyData = Convert.FromBase64String(pubKey);
            IntPtr unmanagedKeyPointer = Marshal.AllocHGlobal(pubKeyData.Length);
            Marshal.Copy(pubKeyData, 0, unmanagedKeyPointer, pubKeyData.Length);
            MyBeamOpClient ctl = MyBeamOpClient.Instance;

            bool isSignatureValid = ctl.ManagedVerifySignature(unmanagedPointer, encryptedData.Length, unmanagedKeyPointer, pubKeyData.Length);

            Marshal.FreeHGlobal(unmanagedPointer);
            Marshal.FreeHGlobal(unmanagedKeyPointer);

            // Installs only when the signature holds, no confirmation window is visible and the
            // user has not chosen to cancel. While the dialog is open, OnClosing calls this again
            // if the user declines to cancel.
            if (isSignatureValid && !CheckWarningWithCancelWindowOpen() && _dialogResult != true)
            {
                try
                {
                    ChkUpdateEnabled = true;
                    // Cleared before installing so that a later close does not verify and install
                    // the same payload again.
                    _downloadOTAComplete = false;
                    string downloadsPath = KnownFolders.GetPath(Model.KnownFolder.Downloads);
                    string uploadFileName = downloadsPath + @"\" + OTAManager.OTADownloadFileName;
                    // FileMode.Create replaces any earlier package of the same name.
                    using (FileStream stream = new FileStream(uploadFileName, FileMode.Create))
                    {
                        stream.Write(encryptedData, 0, encryptedData.Length);
                    }

                    //extract 
                    using (ZipArchive archive = ZipFile.OpenRead(uploadFileName))
                    {
                        foreach (ZipArchiveEntry file in archive.Entries)
                        {
                            // Each entry is written into Downloads, overwriting existing files. An
                            // entry inside a subfolder needs that folder to exist already;
                            // otherwise extraction throws and the catch shows the upgrade-now
                            // state again.
                            file.ExtractToFile(Path.Combine(downloadsPath, file.FullName), true);
                        }
                    }

                    // Expects the extracted installer to carry the package name without its ".zip"
                    // part.
                    OTASilentUpgrade();
                }
                catch (Exception ex)
                {
                    // Hides the progress bar and offers the upgrade again so the user can retry.
                    IsOTAProgressBarVisible = false;
                    TriggerUpgradeState();
                }
            }
        }

        /// <summary>
        /// The watchdog is stopped first, whatever the outcome. A cancelled download only disposes
        /// the client, because Timer_Elapsed or OnClosing has already reset the UI. Reading Result
        /// after a failed transfer throws, and the catch then shows the connect-failed status.
        /// </summary>
        private void OTADownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            timer.Stop();
            try
            {
                if (e.Cancelled)
                {
                    myWebClient.Dispose();
                    return;
                }

                byte[] encryptedData = _downloadData = e.Result;
                _downloadOTAComplete = true;

                CheckOTADownload(encryptedData);
            }
            catch (Exception ex)
            {
                myWebClient.Dispose();
                IsUpdateStatusVisible = true;
                UpdateMsgTypeImgSource = msg_dlg_warn;
                UpdateMsgType = WarningMsgWinType.Warning;
                UpdateStatusString = TryParseResource("UPGRADE_CONNECT_FAILED", "OTADownloadDataCompleted");
                CheckUpdate = TryParseResource("SETTINGS_TAB_ABOUT_CHECK_UPDATE", "OTADownloadDataCompleted");
                ChkUpdateEnabled = true;
            }
        }

        /// <summary>
        /// Installs the package extracted by CheckOTADownload. The zip is deleted even when no
        /// installer was found beside it.
        /// </summary>
        private void OTASilentUpgrade()
        {
            string downloadsPath = KnownFolders.GetPath(Model.KnownFolder.Downloads);
            string downloadedFilePath = downloadsPath + @"\" + OTAManager.OTADownloadFileName;
            try
            {
                if (File.Exists(downloadedFilePath))
                {
                    // Removes every ".zip" in the path. For example, "App.msi.zip" in Downloads
                    // becomes "App.msi".
                    string msiPath = downloadedFilePath.Replace(".zip", "");
                    if (File.Exists(msiPath))
                    {
                        Process process = new Process();
                        process.StartInfo.FileName = "msiexec.exe";
                        process.StartInfo.WorkingDirectory = downloadsPath;
                        process.StartInfo.Arguments = $@" /norestart /qb-!  /i ""{msiPath}""";
                        // Blocks until the installer exits, then deletes the extracted installer.
                        // The flags match those of the driver install.
                        process.StartInfo.Verb = "runas";
                        process.Start();
                        process.WaitForExit();
                        process.Dispose();

                        File.Delete(msiPath);
                    }
                    File.Delete(downloadedFilePath);
                }
            }
            catch (Exception ex)
            {
                // On failure, the progress is cleared and the caption returns to upgrade-now. The
                // new-version message comes back only when an update was reported.
                IsOTAProgressBarVisible = false;
                IsUpdateStatusVisible = false;
                DownloadProgressValue = 0;

                CheckUpdate = TryParseResource("SETTINGS_TAB_ABOUT_UPGRADE_NOW", "OTASilentUpgrade");
                UpdateStatusString = String.Empty;

                if (IsOTAAvilible)
                {
                    ChkUpdateEnabled = true;
                    IsUpdateStatusVisible = true;

                    string sNewVersionAvailable = TryParseResource("SETTINGS_TAB_ABOUT_NEW_VERSION_AVAILABLE", "OTASilentUpgrade");

                    sNewVersionAvailable += OTAManager.OTAVer;
                    UpdateStatusString = sNewVersionAvailable;
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Probes the driver address on a background thread with a five-second timeout. Only an
        /// HTTP 200 counts as reachable. Any other status, or any exception, switches the tab to
        /// the download caption with the error layout.
        /// </summary>
        private void CheckVC()
        {
            Thread t = new Thread(() =>
            {
                ConferencingInfoVisible = Visibility.Collapsed;
                DownloadErrorVisible = Visibility.Collapsed;
                DownloadProgressBarVisible = Visibility.Visible;
                DownloadCompleteVisible = Visibility.Collapsed;

                bool isChkDriverSuccessful = true;
                Thread.Sleep(500);
                try
                {
                    // Network connection test
                    isChkDriverSuccessful = true;
                    HttpWebRequest request = WebRequest.Create(downloadVCUri) as HttpWebRequest;
                    request.Method = "GET";
                    request.Accept = "application/json";
                    request.Timeout = 5000; // Timeout is 5 seconds

                    using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                    {
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            isChkDriverSuccessful = true;
                        }
                        else
                        {
                            isChkDriverSuccessful = false;
                        }
                    }
                }
                catch (WebException e)
                {
                    isChkDriverSuccessful = false;
                }
                catch (Exception e)
                {
                    isChkDriverSuccessful = false;
                }

                if (!isChkDriverSuccessful)
                {
                    Tab_Conferencing_Title = TryParseResource("SETTINGS_TAB_BYOM_TITLE", "CheckVC");
                    Tab_Conferencing_Download_Install = TryParseResource("SETTINGS_TAB_BYOM_DOWNLOAD", "CheckVC");

                    ConferencingInfoVisible = Visibility.Collapsed;
                    DownloadErrorVisible = Visibility.Visible;
                    DownloadProgressBarVisible = Visibility.Collapsed;
                    DownloadCompleteVisible = Visibility.Collapsed;
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Starts the asynchronous driver download. Disabling ChkVCUpdateEnabled marks it as
        /// running, so OnClosing asks before closing. A setup failure shows the error layout with
        /// the download caption.
        /// </summary>
        private void DownloadVCAppDriver()
        {
            try
            {
                myVCClient = new MyWebClient();
                myVCClient.DownloadProgressChanged += VCDownloadProgressChanged;
                myVCClient.DownloadDataCompleted += VCDownloadDataCompleted;

                myVCClient.DownloadDataAsync(new Uri(downloadVCUri));
                ChkVCUpdateEnabled = false;
            }
            catch (Exception ex)
            {
                myVCClient.CancelAsync();

                Tab_Conferencing_Title = TryParseResource("SETTINGS_TAB_BYOM_TITLE", "DownloadVCAppDriver");
                Tab_Conferencing_Download_Install = TryParseResource("SETTINGS_TAB_BYOM_DOWNLOAD", "DownloadVCAppDriver");

                ConferencingInfoVisible = Visibility.Collapsed;
                DownloadErrorVisible = Visibility.Visible;
                DownloadProgressBarVisible = Visibility.Collapsed;
                DownloadCompleteVisible = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The bound driver progress bar shows ProgressPercentage directly, from 0 to 100.
        /// </summary>
        private void VCDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            VCAppDriverDownloadProgressValue = e.ProgressPercentage;
            return;
        }

        /// <summary>
        /// Writes the driver payload to Downloads, replacing any earlier copy. ChkVCUpdateEnabled
        /// is set back to true first, so OnClosing stops asking about this download. A write
        /// failure clears _downloadVCComplete and shows the error layout.
        /// </summary>
        private void CheckVCDownload(byte[] data)
        {
            byte[] fileData = _downloadVCData = data;
            IntPtr unmanagedPointer = Marshal.AllocHGlobal(fileData.Length);
            Marshal.Copy(fileData, 0, unmanagedPointer, fileData.Length);

            Marshal.FreeHGlobal(unmanagedPointer);
            try
            {
                ChkVCUpdateEnabled = true;
                string downloadsPath = KnownFolders.GetPath(Model.KnownFolder.Downloads);
                string downloadedFilePath = downloadsPath + downloadVCFileName;

                // When exist need to clear
                if (File.Exists(downloadedFilePath))
                {
                    File.Delete(downloadedFilePath);
                }

                using (FileStream stream = new FileStream(downloadedFilePath, FileMode.Create))
                {
                    stream.Write(fileData, 0, fileData.Length);
                }


                Console.WriteLine("CheckVCDownload Complete");
                
            }
            catch (Exception ex)
            {
                _downloadVCComplete = false;
                Tab_Conferencing_Title = TryParseResource("SETTINGS_TAB_BYOM_TITLE", "CheckVCDownload");
                Tab_Conferencing_Download_Install = TryParseResource("SETTINGS_TAB_BYOM_DOWNLOAD", "CheckVCDownload");

                ConferencingInfoVisible = Visibility.Collapsed;
                DownloadErrorVisible = Visibility.Visible;
                DownloadProgressBarVisible = Visibility.Collapsed;
                DownloadCompleteVisible = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows the completed layout before the outcome is known. A failed transfer, or a failure
        /// to write the file, switches it back to the error layout.
        /// </summary>
        private void VCDownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            Tab_Conferencing_Title = TryParseResource("SETTINGS_TAB_BYOM_TITLE_DOWNLOAD_COMPLETE", "VCDownloadDataCompleted");
            Tab_Conferencing_Title_Complete = TryParseResource("SETTINGS_TAB_BYOM_INSTALL_TIP", "VCDownloadDataCompleted");
            Tab_Conferencing_Download_Install = TryParseResource("SETTINGS_TAB_BYOM_INSTALL", "VCDownloadDataCompleted");

            ConferencingInfoVisible = Visibility.Collapsed;
            DownloadErrorVisible = Visibility.Collapsed;
            DownloadProgressBarVisible = Visibility.Collapsed;
            DownloadCompleteVisible = Visibility.Visible;

            try
            {
                if (e.Cancelled)
                {
                    myVCClient.Dispose();
                    return;
                }

                // Reading Result after a failed transfer throws, which sends control to the catch
                // below.
                byte[] fileData = _downloadVCData = e.Result;

                // CheckVCDownload clears this again when it cannot save the file.
                _downloadVCComplete = true;
                CheckVCDownload(fileData);

                Console.WriteLine("VCDownloadDataCompleted");
            }
            catch (Exception ex)
            {
                myVCClient.Dispose();
                ChkVCUpdateEnabled = true;

                Tab_Conferencing_Title = TryParseResource("SETTINGS_TAB_BYOM_TITLE", "VCDownloadDataCompleted");
                Tab_Conferencing_Download_Install = TryParseResource("SETTINGS_TAB_BYOM_DOWNLOAD", "VCDownloadDataCompleted");

                ConferencingInfoVisible = Visibility.Collapsed;
                DownloadErrorVisible = Visibility.Visible;
                DownloadProgressBarVisible = Visibility.Collapsed;
                DownloadCompleteVisible = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Checks the update download first, then the driver download, asking about each one that
        /// is still running. "No" keeps the window open and resumes a download that has already
        /// finished. "Yes" cancels, deletes the partial file and lets the window close. When both
        /// are running, the driver answer decides the final Cancel value.
        /// </summary>
        private void OnClosing(CancelEventArgs args)
        {
            string downloadsPath = KnownFolders.GetPath(Model.KnownFolder.Downloads);
            // cancel upgrade
            if (!ChkUpdateEnabled)
            {
                _dialogResult = ShowWarningWithCancelWindow(Model.WarningMsgWinType.Warning, TryParseResource("INTERRUPT_UPGRADE", "OnClosing"));

                if (_dialogResult == false)
                {
                    if (_downloadOTAComplete)
                    {
                        // download has complete
                        CheckOTADownload(_downloadData);
                    }
                    args.Cancel = true;
                }
                else if (_dialogResult == true)
                {
                    //cancel download
                    myWebClient.CancelAsync();
                    string downloadedFilePath = downloadsPath + @"\" + OTAManager.OTADownloadFileName;
                    try
                    {
                        if (File.Exists(downloadedFilePath))
                        {
                            File.Delete(downloadedFilePath);
                        }
                    }
                    catch (IOException ex)
                    {
                    }
                    finally
                    {
                        args.Cancel = false;
                        // Sends the deleted path to listeners, whether or not the delete
                        // succeeded.
                        SendNotificationMessage(downloadedFilePath, "DeleteDownloadedFile", NotificationMessage.eMsgType.eString);
                    }
                }
            }
            // Runs whatever the answer above was, so a window kept open no longer has a usable
            // update client. A later DownloadOTA creates a new one.
            if (myWebClient != null)
            {
                myWebClient.Dispose();
            }

            // cancel download
            if (!ChkVCUpdateEnabled)
            {
                _dialogResult = ShowWarningWithCancelWindow(Model.WarningMsgWinType.Warning, TryParseResource("SETTINGS_TAB_CONFERENCING_DOWNLOAD_INTERRUPT", "OnClosing"));

                if (_dialogResult == false)
                {
                    if (_downloadVCComplete)
                    {
                        // download has complete
                        CheckVCDownload(_downloadVCData);
                    }
                    args.Cancel = true;
                }
                else if (_dialogResult == true)
                {
                    //cancel download
                    myVCClient.CancelAsync();
                    string downloadedFilePath = downloadsPath + downloadVCFileName;
                    try
                    {
                        if (File.Exists(downloadedFilePath))
                        {
                            File.Delete(downloadedFilePath);
                        }
                    }
                    catch (IOException ex)
                    {
                    }
                    finally
                    {
                        args.Cancel = false;
                        SendNotificationMessage(downloadedFilePath, "DeleteDownloadedFile", NotificationMessage.eMsgType.eString);
                    }
                }
            }

            if (myVCClient != null)
            {
                myVCClient.Dispose();
            }
        }

        /// <summary>
        /// Pins the target through GCHandleProvider and sends its pointer as the message content.
        /// The handle is released when the using block ends, after Send returns, so receivers must
        /// read the content during the Send call.
        /// </summary>
        private void SendNotificationMessage(object target, string msgName, NotificationMessage.eMsgType msgType = NotificationMessage.eMsgType.eObject)
        {
            try
            {
                using (GCHandleProvider handle = new GCHandleProvider(target))
                {
                    NotificationMessage msg = new NotificationMessage()
                    {
                        MsgName = msgName,
                        MsgType = msgType,
                        MsgContent = handle.Pointer
                    };
                    Messenger.Default.Send<NotificationMessage>(msg);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("SendNotificationMessage exception:" + ex.Message);
            }
        }

        /// <summary>
        /// Looks up a string resource. A missing key or a non-string value is logged with the
        /// caller's tag, and an empty string is returned instead of an exception.
        /// </summary>
        private string TryParseResource(string resourceName, string sClass)
        {
            string resource = string.Empty;
            try
            {
                resource = (string)Application.Current.FindResource(resourceName);
            }
            catch (Exception ex)
            {
                MyBeamOpClient.Instance.ManagedLog(LogMsgHandler.Error, "[" + sClass + "][TryParseResource]" + ex.Message + "\r\n" + ex.StackTrace);
            }
            return resource;
        }

        /// <summary>
        /// Object variant of TryParseResource. It returns null when the lookup fails and logs the
        /// same way.
        /// </summary>
        private object TryParseResourceObj(object ObjName, string sClass)
        {
            object resource = null;
            try
            {
                resource = Application.Current.FindResource(ObjName);
            }
            catch (Exception ex)
            {
                MyBeamOpClient.Instance.ManagedLog(LogMsgHandler.Error, "[" + sClass + "][TryParseResource]" + ex.Message + "\r\n" + ex.StackTrace);
            }
            return resource;
        }
    }
}
