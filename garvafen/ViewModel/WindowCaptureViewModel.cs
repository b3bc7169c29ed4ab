/*
 * Backs a capture-source picker with two tabs: tab 0 offers the desktop window as a single "Screen
 * 1" entry, and tab 1 offers a list of top-level application windows. Every property change is
 * routed through OnWindowCaptureViewModelPropertyChanged, which keeps IsSelected, IsBusy and
 * IsUpdating in step with the current tab and selection. Changing Page sets SelectedIndex; moving
 * to tab 1 starts UpdateWindowHandleAndWindowListAsync. That method gets window handles from
 * mybeamopclient, filters them, captures a thumbnail or icon for each, and fills both
 * WindowListUpdate and the staging list _tmp_windowlist. Other view models talk to this one only
 * through the MvvmLight Messenger, passing GCHandle pointers, and receive the chosen window handle
 * with ClientID as "UpdateCaptWinInfo".
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using garvafen.Model;
using garvafen.Views;
using BeamOp;
using Microsoft.Win32;

namespace garvafen.ViewModel
{
    /// <summary>
    /// Raises INotifyPropertyChanged events and also owns a dependency property (BkgBrush), and it
    /// reads WindowCaptureView.PageProperty through GetValue.
    /// </summary>
    class WindowCaptureViewModel : ViewModelBase, INotifyPropertyChanged
    {
        #region variable

        /// <summary>
        /// Tab page requested by the view, read once in the constructor by GetPageValue.
        /// </summary>
        private int _page;
        /// <summary>
        /// Setting Page also sets SelectedIndex to the same number through the property-changed
        /// handler, so a page change switches tabs and can start a window-list reload.
        /// </summary>
        public int Page 
        {
            get 
            { 
                return _page;
            }
            set 
            {
                _page = value;
                OnPropertyChanged("Page");
            }
        }

        /// <summary>
        /// Compared against the literal "Connected" in the property-changed handler. The setter
        /// raises no change notification.
        /// </summary>
        private string _connectStatus;
        public string ConnectStatus
        {
            get
            {
                return _connectStatus;
            }
            set
            {
                _connectStatus = value;
            }
        }

        private MyBeamOpClient mybeamopclient;
        /// <summary>
        /// Client identifier that "UpdateCaptureHwnd" or "UpdateClientID" messages set, and that is
        /// sent back with every "UpdateCaptWinInfo" and "GetWindowListDone" message.
        /// </summary>
        private uint ClientID;
        private ManagedContentID _cid;
        public ManagedContentID CID
        {
            get
            {
                return _cid;
            }
            set
            {
                _cid = value;
                OnPropertyChanged("CID");
            }
        }

        /// <summary>
        /// Screens shown on tab 0. The getter creates the collection on first read, so callers
        /// never see null through the property.
        /// </summary>
        private ObservableCollection<ScreenItem> _screenlistupdate;
        public ObservableCollection<ScreenItem> ScreenListUpdate
        {
            get
            {
                if (_screenlistupdate == null)
                {
                    _screenlistupdate = new ObservableCollection<ScreenItem>();
                }
                return _screenlistupdate;
            }
            set
            {
                _screenlistupdate = value;
                OnPropertyChanged("ScreenListUpdate");
            }
        }

        private ScreenItem _selectedScreenList;
        public ScreenItem SelectedScreenList
        {
            get
            {
                return _selectedScreenList;
            }
            set
            {
                // A null assignment is dropped, so once a screen is chosen the screen selection
                // cannot be cleared through this property.
                if (value == null) return;
                _selectedScreenList = value;
                OnPropertyChanged("SelectedScreenList");
            }
        }

        private ObservableCollection<WindowItem> _windowlistupdate;
        public ObservableCollection<WindowItem> WindowListUpdate
        {
            get
            {
                if (_windowlistupdate == null)
                {
                    _windowlistupdate = new ObservableCollection<WindowItem>();
                }
                return _windowlistupdate;
            }
            set
            {
                _windowlistupdate = value;
                OnPropertyChanged("WindowListUpdate");
            }
        }

        private WindowItem _selectedWindowList;
        public WindowItem SelectedWindowList
        {
            get
            {
                return _selectedWindowList;
            }
            set
            {
                _selectedWindowList = value;
                OnPropertyChanged("SelectedWindowList");
            }
        }

        private string _select_src;
        public string SelectSrc
        {
            get
            {
                return _select_src;
            }
            set
            {
                _select_src = value;
                OnPropertyChanged("SelectSrc");
            }
        }

        /// <summary>
        /// Enables the selection action in the view. It is recomputed by the property-changed
        /// handler whenever the tab, a list selection or IsUpdating changes.
        /// </summary>
        private bool _is_selected;
        public bool IsSelected
        {
            get 
            { 
                return _is_selected;
            }
            set 
            {
                _is_selected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        private bool _tab_app_win_selected;
        public bool TabAppWinSelected
        {
            get
            {
                return _tab_app_win_selected;
            }
            set
            {
                _tab_app_win_selected = value;
                OnPropertyChanged("TabAppWinSelected");
            }
        }

        private bool _tab_fullscreen_selected;
        public bool TabFullScreenSelected
        {
            get
            {
                return _tab_fullscreen_selected;
            }
            set
            {
                _tab_fullscreen_selected = value;
                OnPropertyChanged("TabFullScreenSelected");
            }
        }

        private bool _is_busy;
        public bool IsBusy
        {
            get
            {
                return _is_busy;
            }
            set
            {
                _is_busy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        /// <summary>
        /// Registered with a HighlightBrush default, so BkgBrush has a brush before any "BkgBrush"
        /// message arrives.
        /// </summary>
        public static readonly DependencyProperty BkgBrushProperty =
            DependencyProperty.Register("BkgBrush", typeof(SolidColorBrush), typeof(WindowCaptureViewModel), new PropertyMetadata(System.Windows.SystemColors.HighlightBrush));
        public SolidColorBrush BkgBrush
        {
            get { return (SolidColorBrush)GetValue(BkgBrushProperty); }
            set { SetValue(BkgBrushProperty, value); }
        }

        private System.Windows.Media.Color _bkgcolor;
        public System.Windows.Media.Color BkgColor
        {
            get
            {
                return _bkgcolor;
            }
            set
            {
                _bkgcolor = value;
                OnPropertyChanged("BkgColor");
            }
        }

        private bool _isupdating;
        public bool IsUpdating
        {
            get
            {
                return _isupdating;
            }
            set
            {
                _isupdating = value;
                OnPropertyChanged("IsUpdating");
            }
        }

        /// <summary>
        /// Staging list that the async loaders fill with every accepted window, including
        /// media-player windows that are not shown in WindowListUpdate. The window matching
        /// _defaultHandle is moved to index 0, and UpdateWindowListUI copies from this list.
        /// </summary>
        private ObservableCollection<WindowItem> _tmp_windowlist = new ObservableCollection<WindowItem>();

        private int _index = 0;
        public int SelectedIndex
        {
            get
            {
                return _index;
            }
            set
            {
                // The old index is captured before the field changes so the extended event can
                // report both values. The handler uses the pair to detect a switch between tabs 0
                // and 1.
                int oldIndex = _index;
                this._index = value;
                // The event is raised even when the value does not change, so setting the same
                // index again still re-runs the tab logic.
                OnPropertyChangedExt("SelectedIndex", oldIndex, value);
            }
        }

        private string _tab_fullscreen;
        public string TabFullScreen
        {
            get
            {
                return _tab_fullscreen;
            }
            set
            {
                _tab_fullscreen = value;
                OnPropertyChanged("TabFullScreen");
            }
        }

        private string _tab_appwin;
        public string TabAppWin
        {
            get
            {
                return _tab_appwin;
            }
            set
            {
                _tab_appwin = value;
                OnPropertyChanged("TabAppWin");
            }
        }

        /// <summary>
        /// Window handle from the last "UpdateCaptureHwnd" message. After a list rebuild, a window
        /// whose handle equals it is selected and moved to the front of _tmp_windowlist.
        /// </summary>
        private nint _defaultHandle = IntPtr.Zero;
        #endregion

        #region Public Method
        /// <summary>
        /// Queries WMI Win32_DesktopMonitor and counts the monitors whose Availability value equals
        /// 3.
        /// </summary>
        private int GetActiveMonitors()
        {
            int iCountActive = 0;
            System.Management.ObjectQuery oquery = new System.Management.ObjectQuery("SELECT * FROM Win32_DesktopMonitor");
            System.Management.ManagementObjectSearcher mosearcher = new System.Management.ManagementObjectSearcher(oquery);
            System.Management.ManagementObjectCollection moc = mosearcher.Get();

            foreach (System.Management.ManagementObject mo in moc)
            {
                UInt16 Availability = 0;
                // A monitor whose Availability cannot be read or cast to UInt16 is skipped and not
                // counted, instead of aborting the whole count.
                try
                {
                    Availability = (UInt16)(mo["Availability"]);
                }
                catch (Exception)
                {
                    continue;
                }
                if (Availability == 3)
                    iCountActive++;
            }
            return iCountActive;
        }

        /// <summary>
        /// Gets a ICommand for the WindowClosing case
        /// </summary>
        public ICommand WindowClosing
        {
            get
            {
                // A new RelayCommand is created on every read, so each binding that reads the
                // property gets its own command instance.
                return new RelayCommand(
                    new Action(this.WindowClosing_Execute),
                    new Func<bool>(this.WindowClosing_CanExecute));
            }
        }

        /// <summary>
        /// Release the screen and window lists before closing the window
        /// </summary>
        public void WindowClosing_Execute()
        {
            // Going through the property creates the collection if needed, so the foreach over the
            // backing field below never meets a null field.
            if (this.WindowListUpdate != null)
            {
                foreach (var windowlistupdateElement in _windowlistupdate)
                {
                    // Item fields are cleared before the list is cleared, which drops the
                    // references to the thumbnail image sources that each item holds.
                    windowlistupdateElement.WindowProp = null;
                    windowlistupdateElement.WindowThumb = null;
                    windowlistupdateElement.WindowName = null;
                }
                this.WindowListUpdate.Clear();
            }
            if (this.ScreenListUpdate != null)
            {
                foreach (var screenlistElement in _screenlistupdate)
                {
                    screenlistElement.ScreenHWND = new IntPtr(0);
                    screenlistElement.ScreenName = null;
                    screenlistElement.ScreenThumb = null;
                }
                this.ScreenListUpdate.Clear();
            }

            if (_tmp_windowlist != null)
            {
                foreach (var tmpwindowElement in _tmp_windowlist)
                {
                    tmpwindowElement.WindowProp = null;
                    tmpwindowElement.WindowThumb = null;
                    tmpwindowElement.WindowName = null;
                }
                _tmp_windowlist.Clear();

            }
            // Forces a full collection so the released thumbnails and window data are reclaimed
            // before the window goes away.
            System.GC.Collect();
        }

        /// <summary>
        /// Checks whether the window closing is executable
        /// </summary>
        /// <returns>Closing check always true</returns>
        public bool WindowClosing_CanExecute()
        {
            return true;
        }

#endregion

#region Public Method
        public WindowCaptureViewModel()
        {
            // Subscribed before any property is set, so the assignments later in the constructor
            // (Page through GetPageValue, SelectedScreenList) run through the tab and selection
            // logic.
            PropertyChanged += new PropertyChangedEventHandler(OnWindowCaptureViewModelPropertyChanged);

            mybeamopclient = MyBeamOpClient.Instance;
            if (mybeamopclient != null)
            {
                // _index is still 0 during construction, so this branch logs TAB_SYSTEM.
                if (SelectedIndex == 0)
                {
                    mybeamopclient.ManagedLogOp((int)LOG_OP.TAB_SYSTEM);
                }
                else
                {
                    mybeamopclient.ManagedLogOp((int)LOG_OP.TAB_APP_WIN);
                }
            }

            // Missing tab labels come back as an empty string from TryParseResource, so
            // construction continues without them.
            TabFullScreen = TryParseResource("ENTIRE_SCREEN", "WindowCaptureViewModel");
            TabAppWin = TryParseResource("APP_WINDOW", "WindowCaptureViewModel");
            SelectSrc = TryParseResource("SELECT", "WindowCaptureViewModel");

            // Messages of type NotificationMessage from any sender reach HandleMessage, which
            // expects MsgContent to be a GCHandle pointer.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<NotificationMessage>(this, HandleMessage);

            // Grabs the desktop window's current image to use as the thumbnail of the only screen
            // entry.
            Image PrimaryCapImage = CaptureScreen();
            int iActiveMons = GetActiveMonitors();

            ImageSource PrimaryScreenImage = ImageConverter.Convert(PrimaryCapImage);

            var primaryScreenItem = new ScreenItem
            {
                ScreenThumb = PrimaryScreenImage,
                ScreenName = "Screen 1",
                ScreenHWND = User32.GetDesktopWindow()
            };
            ScreenListUpdate.Add(primaryScreenItem);

            // Trace when Page is 0: SelectedIndex is set to 0, and SelectedScreenList is still
            // null, so IsSelected becomes false and IsUpdating becomes true. The assignment on the
            // next line then sets IsSelected back to true.
            GetPageValue();
            // The screen item is selected after GetPageValue, so the screen selection holds
            // whichever tab the page picked.
            SelectedScreenList = primaryScreenItem;
        }

        private void GetPageValue()
        {
            // Reading a dependency value must happen on the dispatcher's thread. Invoke runs the
            // read there and blocks until Page is set.
            System.Windows.Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                // The cast requires PageProperty to hold a boxed int on this object.
                Page = (int)this.GetValue(WindowCaptureView.PageProperty);
            }));
        }

        public void ScheduleExecute(Action action, int ExecutionTime)
        {
            // The continuation runs on a thread-pool thread after ExecutionTime milliseconds, so
            // an action that touches UI objects must marshal itself back to the dispatcher. The
            // task is not awaited.
            Task t = Task.Delay(ExecutionTime)
                         .ContinueWith((task) => action.Invoke());
        }

        private void OnWindowCaptureViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
             // Reads the new value by reflection, so every name raised through OnPropertyChanged
             // must be a public property of this class. Otherwise GetProperty returns null and
             // GetValue throws.
             var newvalue = sender.GetType().GetProperty(e.PropertyName).GetValue(sender);
             switch (e.PropertyName)
             {
                 case "Page":
                     // Page drives the tab index, and setting SelectedIndex re-enters this handler
                     // under "SelectedIndex".
                     this.SelectedIndex = (int)newvalue;
                     break;
 
                 case "TabFullScreenSelected":
                     // Selecting the full-screen tab marks a source as selected whatever
                     // ConnectStatus and Page are.
                     if ((bool)newvalue == true)
                     {
                         if (ConnectStatus != "Connected" && Page != 0)
                         {
                             IsSelected = true;
                         }
                         else
                         {
                             IsSelected = true;
                         }
                     }
                     break;
 
                 // Leaving the application-window tab clears IsSelected. Entering it changes
                 // nothing here, because the "SelectedIndex" case decides selection once the list
                 // is reloaded.
                 case "TabAppWinSelected":
                     if ((bool)newvalue == true)
                     {
                     }
                     else
                     {
                         IsSelected = false;
                     }
                     break;
 
                 case "SelectedIndex":
                     // The cast relies on SelectedIndex raising its change through
                     // OnPropertyChangedExt. A plain OnPropertyChanged("SelectedIndex") would
                     // leave e2 null.
                     var e2 = e as PropertyChangedExtendedEventArgs;
                     if (e2.OldValue != null && e2.NewValue != null)
                     {
                         // A switch between tab 0 and tab 1, in either direction, first clears
                         // IsSelected. The per-tab rules below then set it again.
                         if ((int)e2.OldValue == 0 && (int)e2.NewValue == 1)
                         {
                             this.IsSelected = false;
                         }
                         if ((int)e2.OldValue == 1 && (int)e2.NewValue == 0)
                         {
                             IsSelected = false;
                         }
                     }
                     if (e2.NewValue != null)
                     {
                         if ((int)e2.NewValue == 0)
                         {
                             // On tab 0 the only screen entry is the desktop window. Any non-null
                             // screen selection ends with IsSelected true, and only a null
                             // selection clears it.
                             if (mybeamopclient != null) mybeamopclient.ManagedLogOp((int)LOG_OP.TAB_SYSTEM);
                             if (this.SelectedScreenList == null)
                             {
                                 IsSelected = false;
                             }
                             else if (this.SelectedScreenList.ScreenHWND.ToInt64() == ((IntPtr)_defaultHandle).ToInt64())
                             {
                                 IsSelected = true;
                             }
                             else
                             {
                                 if (ConnectStatus != "Connected" && Page != 0)
                                 {
                                     IsSelected = true;
                                 }
                                 else
                                 {
                                     IsSelected = true;
                                 }
                             }
                             // Setting IsUpdating re-enters this handler, and when ConnectStatus
                             // is "Connected" the "IsUpdating" case sets IsSelected true again.
                             IsUpdating = true;
                         }
                         else if ((int)e2.NewValue == 1)
                         {
                             // IsBusy stays true until the list loader finishes, and the loader
                             // clears it only when the window list is non-empty.
                             IsBusy = true;
                             if (mybeamopclient != null) mybeamopclient.ManagedLogOp((int)LOG_OP.TAB_APP_WIN);
                             if (this.SelectedWindowList == null)
                             {
                                 // On tab 1 a source counts as selected only when a window other
                                 // than the default handle is chosen. A null selection or the
                                 // default window gives false.
                                 IsSelected = false;
                             }
                             else if (this.SelectedWindowList.WindowProp.hwnd.ToInt64() == ((IntPtr)_defaultHandle).ToInt64())
                             {
                                 IsSelected = false;
                             }
                             else
                             {
                                 IsSelected = true;
                             }
 
                             // The visible list is emptied before the reload, so stale entries are
                             // not shown while the new ones arrive one at a time.
                             if (this.WindowListUpdate != null)
                             {
                                 this.WindowListUpdate.Clear();
                             }
                             // Returns once the loader reaches its first await; the rest of the
                             // list is filled in later on the dispatcher.
                             UpdateWindowHandleAndWindowListAsync();
                         }
                     }
                     break;
 
                 case "SelectedScreenList":
                     // Any non-null screen choice enables selection. Null never reaches here,
                     // because the setter returns early on null.
                     if (SelectedScreenList != null)
                     {
                         IsSelected = true;
                     }
                     break;
 
                 case "SelectedWindowList":
                     // Any non-null window choice enables selection, including the default window,
                     // and null disables it.
                     if (SelectedWindowList == null)
                     {
                         IsSelected = false;
                     }
                     else if (SelectedWindowList.WindowProp.hwnd.ToInt64() == ((IntPtr)_defaultHandle).ToInt64())
                     {
                         IsSelected = true;
                     }
                     else
                     {
                         IsSelected = true;
                     }
                     break;
 
                 case "IsUpdating":
                     // IsSelected becomes true when updating starts while connected. Turning
                     // IsUpdating off does not change IsSelected.
                     if (IsUpdating == true && ConnectStatus == "Connected")
                     {
                         IsSelected = true;
                     }
                     break;
             }
         }


        /// <summary>
        /// Gets a ICommand for the SelectCaptureSrc case
        /// </summary>
        public ICommand SelectCaptureSrc
        {
            get
            {
                return new RelayCommand(
                    new Action(this.SelectCaptureSrc_Execute),
                    new Func<bool>(this.SelectCaptureSrc_CanExecute));
            }
        }

        /// <summary>
        /// Report the selected screen or window as the capture source
        /// </summary>
        public void SelectCaptureSrc_Execute()
        {
            // Tab 0 always reports the desktop window handle paired with ClientID, whichever
            // screen item is selected.
            if (SelectedIndex == 0)
            {
                if (mybeamopclient != null) mybeamopclient.ManagedLogOp((int)LOG_OP.SELECT);
                // Receivers read the tuple through the pinned handle during Send, so it only has
                // to stay valid for that call.
                var assetId = new Tuple<uint, IntPtr>(ClientID, User32.GetDesktopWindow());
                SendNotificationMessage(assetId, "UpdateCaptWinInfo", NotificationMessage.eMsgType.eTuple);
            }
            else
            {
                if (mybeamopclient != null) mybeamopclient.ManagedLogOp((int)LOG_OP.SELECT);
                // Tab 1 needs a selected window that carries its capture property. Without one,
                // the attempt is only written to the console.
                if (SelectedWindowList != null && SelectedWindowList.WindowProp != null)
                {
                    // A minimized window is restored before it is brought forward.
                    if (User32.IsIconic(SelectedWindowList.WindowProp.hwnd))
                    {
                        RestoreWindow(SelectedWindowList.WindowProp.hwnd);
                    }

                    BringWindowToFront(SelectedWindowList.WindowProp.hwnd);
                    // The payload pairs ClientID with the window handle. HandleMessage has no case
                    // for "UpdateCaptWinInfo", so it is meant for other listeners.
                    var assetId = new Tuple<uint, IntPtr>(ClientID, SelectedWindowList.WindowProp.hwnd);
                    SendNotificationMessage(assetId, "UpdateCaptWinInfo", NotificationMessage.eMsgType.eTuple);
                }
                else
                {
                    System.Console.WriteLine("[WindowCaptureViewModel]\t" + DateTime.Now.ToString("HH:mm:ss.fff")+"\tSelectedWindowList.WindowProp is null");
                }
            }
        }

        /// <summary>
        /// Checks whether the capture source selection is executable
        /// </summary>
        /// <returns>Always true</returns>
        public bool SelectCaptureSrc_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Gets a ICommand for the DirectSelectSrc case
        /// </summary>
        public ICommand DirectSelectSrc
        {
            get
            {
                return new RelayCommand(
                    new Action(this.DirectSelectSrc_Execute),
                    new Func<bool>(this.DirectSelectSrc_CanExecute));
            }
        }

        /// <summary>
        /// Report the selected screen or window as the capture source
        /// </summary>
        public void DirectSelectSrc_Execute()
        {
            this.SelectCaptureSrc_Execute();
        }

        /// <summary>
        /// Checks whether a capture source is selected on the current tab
        /// </summary>
        /// <returns>False when the current tab has no selection</returns>
        public bool DirectSelectSrc_CanExecute()
        {
            // Enables the command only when the current tab has a selection: a window on tab 1, a
            // screen on tab 0. Any other index is allowed.
            if (this.SelectedIndex == 1 && this.SelectedWindowList == null)
            {
                return false;
            }
            else if (this.SelectedIndex == 0 && this.SelectedScreenList == null)
            {
                return false;
            }
            else return true;
        }

        /// <summary>
        /// Dispatched synchronously at Background priority, so the call returns only after queued
        /// higher-priority dispatcher work and the foreground change have run. It reads
        /// SelectedWindowList, which must therefore be non-null.
        /// </summary>
        public void BringWindowToFront(IntPtr hwnd)
        {
            // Bring window to front
            System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
            new ThreadStart(delegate
            {
                User32.SetForegroundWindow(SelectedWindowList.WindowProp.hwnd);

            }));
        }

        public void RestoreWindow(IntPtr hwnd)
        {
            // Restore minimized window
            System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
            new ThreadStart(delegate
            {
                // Uses the asynchronous show call with SW_RESTORE, so the restore request is
                // posted to the target window's thread and this call does not wait for that window
                // to repaint.
                User32.ShowWindowAsync(new HandleRef(null, SelectedWindowList.WindowProp.hwnd), User32.SW_RESTORE);
            }));
        }

        public void BringMainWindowBacktoFront()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                new ThreadStart(delegate
                {
                    {
                        // Finds the first open window of type MainWindow and activates it. This
                        // requires one to exist, because FirstOrDefault returns null otherwise.
                        var mainWindow = Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow);
                        mainWindow.Activate();
                    }
                }
            ));
        }

        private static Random rand = new Random();
        private static readonly object _lock = new object();
        /// <summary>
        /// Builds a value in 0..65535 from two draws: Next(16384) gives 0..16383, shifting left by
        /// 2 gives 0..65532 in steps of 4, and OR-ing in Next(4) fills the low two bits.
        /// </summary>
        private static uint rnd16()
        {
            return (uint)(rand.Next(1 << 14) << 2 | rand.Next(1 << 2));
        }

        /// <summary>
        /// Copies the staged windows into the visible list one by one after the async loader has
        /// filled _tmp_windowlist. It then clears the busy and updating flags.
        /// </summary>
        public async void UpdateWindowListUI()
        {
            // ToArray takes a snapshot, so a reload that clears _tmp_windowlist while this loop is
            // awaiting does not break the enumeration.
            foreach (var tmp in _tmp_windowlist.ToArray())
            {
                // The one-millisecond await returns control to the dispatcher between items, so
                // the list grows visibly and the UI stays responsive.
                await Task.Delay(1);
                WindowListUpdate.Add(tmp);
            }
            IsBusy = false;
            IsUpdating = false;
        }

        // Update list of windows available for capture.
        public void UpdateWindowHandleAsync()
        {
            // Runs the whole rebuild synchronously on the UI thread at DataBind priority. This
            // variant fills only _tmp_windowlist, and WindowListUpdate is not touched here.
            System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.DataBind,
            new ThreadStart(delegate
            {
                if (mybeamopclient != null)
                {
                    // The length is read first so that an exact-size array can be passed to
                    // ManagedGetWindowList. A length of zero leaves every list and flag as it was.
                    int listlength = mybeamopclient.ManagedGetWindowListLength();
                    if (listlength != 0)
                    {
                        IntPtr[] windowlist = new IntPtr[listlength];
                        mybeamopclient.ManagedGetWindowList(windowlist);

                        if (_tmp_windowlist != null)
                        {
                            _tmp_windowlist.Clear();
                        }
                        // Add a new item to the list
                        bool bselected = false;
                        // Each handle is captured and named before the filters below run, so the
                        // capture work is also done for windows that end up skipped.
                        foreach (IntPtr hwnd in windowlist)
                        {
                            Image bitmap = CaptureWindow(hwnd);
                            ImageSource imgsource = ImageConverter.Convert(bitmap);
                            string windowtitle = GetWindowTitle(hwnd);
                            string processName = GetAppProcessName(hwnd);
                            WindowCaptureProperty tmpwindowproperty = new WindowCaptureProperty()
                            {
                                hwnd = hwnd
                            };
                            WindowCaptureProperty tmpCapProperty = new WindowCaptureProperty()
                            {
                                hwnd = hwnd
                            };
                            // GetAppProcessName throws if the window's process has already exited,
                            // which ends the whole rebuild.
                            if (processName.ToUpper(System.Globalization.CultureInfo.InvariantCulture) == "TASKMGR")
                            {
                                continue;
                            }
                            // Drops untitled windows, the exact titles listed here, and any title
                            // containing "Remote View".
                            if (string.IsNullOrEmpty(windowtitle) || windowtitle == "Start" || windowtitle == "Program Manager" || windowtitle == "BELVEFEN App" || windowtitle.Contains("Remote View"))
                            {
                                continue;
                            }
                            // When the client cannot supply capture properties for the window, its
                            // thumbnail is replaced by its icon fitted to 158×88, or null if no
                            // icon can be converted.
                            bool bstatus = mybeamopclient.ManagedGetCaptureWindowProperty(hwnd, tmpwindowproperty, tmpCapProperty);
                            if(!bstatus)
                            {
                                imgsource = CaptureWindowIcon(hwnd);
                            }
                            WindowItem windowlistitem = new WindowItem()
                            {
                                WindowThumb = imgsource,
                                WindowName = windowtitle,
                                WindowProp = tmpwindowproperty
                            };
                            _tmp_windowlist.Add(windowlistitem);

                            // The default window is moved to index 0 of the staging list and made
                            // the selection. If several windows shared the handle, the last one
                            // would win.
                            if (((IntPtr)_defaultHandle).ToInt64() == hwnd.ToInt64())
                            {
                                int index = _tmp_windowlist.IndexOf(windowlistitem);
                                _tmp_windowlist.Move(index, 0);
                                SelectedWindowList = windowlistitem;
                                bselected = true;
                            }
                        }
                        // With no default window in the list, the selection and IsSelected are
                        // cleared so no stale window stays chosen.
                        if (!bselected)
                        {
                            SelectedWindowList = null;
                            IsSelected = false;
                        }

                        // Sent after the staging list is complete. The Int64 message type
                        // describes the ClientID payload.
                        SendNotificationMessage(this.ClientID, "GetWindowListDone", NotificationMessage.eMsgType.eInt64);
                        IsUpdating = false;
                        IsBusy = false;
                    }
                }
            }
            ));
        }

        // Update list of windows available for capture.
        public void UpdateWindowHandle()
        {
            // Synchronous rebuild that writes straight into WindowListUpdate. It keeps the current
            // selection by handle instead of using _defaultHandle.
            if (mybeamopclient != null)
            {
                int listlength = mybeamopclient.ManagedGetWindowListLength();
                if (listlength != 0)
                {
                    IntPtr[] windowlist = new IntPtr[listlength];
                    mybeamopclient.ManagedGetWindowList(windowlist);

                    if (WindowListUpdate != null)
                    {
                        // The visible list is cleared in place, so bindings keep the same
                        // collection instance.
                        WindowListUpdate.Clear();
                    }
                    int capturewindowListLength = 0;
                    // Add a new item to the list
                    bool bselected = false;
                    foreach (IntPtr hwnd in windowlist)
                    {
                        Image bitmap = CaptureWindow(hwnd);
                        ImageSource imgsource = ImageConverter.Convert(bitmap);
                        string windowtitle = GetWindowTitle(hwnd);
                        WindowCaptureProperty tmpwindowproperty = new WindowCaptureProperty()
                        {
                            hwnd = hwnd
                        };
                        WindowCaptureProperty tmpCapProperty = new WindowCaptureProperty()
                        {
                            hwnd = hwnd
                        };
                        bool bstatus = mybeamopclient.ManagedGetCaptureWindowProperty(hwnd, tmpwindowproperty, tmpCapProperty);
                        if (!bstatus)
                        {
                            imgsource = CaptureWindowIcon(hwnd);
                        }
                        // This variant filters only by title, and only by empty or exact matches,
                        // so task manager and the other titles filtered elsewhere still appear.
                        if (string.IsNullOrEmpty(windowtitle) || windowtitle == "Start" || windowtitle == "Program Manager")
                        {
                            continue;
                        }
                        WindowItem windowlistitem = new WindowItem()
                        {
                            WindowThumb = imgsource,
                            WindowName = windowtitle,
                            WindowProp = tmpwindowproperty
                        };
                        WindowListUpdate.Add(windowlistitem);
                        // The previously selected window is swapped for its freshly built item
                        // when the handles match, so the selection survives a refresh with the new
                        // thumbnail.
                        if (SelectedWindowList != null)
                        {
                            if (SelectedWindowList.WindowProp.hwnd == hwnd)
                            {
                                SelectedWindowList = windowlistitem;
                                bselected = true;
                            }
                        }
                        capturewindowListLength++;
                    }
                    // If the previously selected window is gone or nothing was selected, the
                    // selection and IsSelected are cleared.
                    if (!bselected)
                    {
                        SelectedWindowList = null;
                        IsSelected = false;
                    }

                    SendNotificationMessage(this.ClientID, "GetWindowListDone", NotificationMessage.eMsgType.eInt64);
                    IsUpdating = false;
                }
            }
        }

        // Check whether the system runs Windows 11.
        public bool IsWin11()
        {
            // Example: version 10.0.19045 gives false and 10.0.22631 gives true, because only the
            // build number separates the two.
            return Environment.OSVersion.Version >= new Version(10, 0, 22000); //return true for Windows 11
        }

        /// <summary>
        /// Rebuilds both lists in one pass. All accepted windows go to _tmp_windowlist, and the
        /// visible list gets the same windows except that only the largest media-player window is
        /// kept.
        /// </summary>
        public void UpdateWindowHandleAndWindowListAsync()
        {
            // The async delegate is a ThreadStart, so Invoke returns at its first await. The
            // remaining items continue on the dispatcher's thread after each delay.
            System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.DataBind,
            new ThreadStart(async delegate
            {
                if (mybeamopclient != null)
                {
                    int listlength = mybeamopclient.ManagedGetWindowListLength();
                    if (listlength != 0)
                    {
                        IntPtr[] windowlist = new IntPtr[listlength];
                        mybeamopclient.ManagedGetWindowList(windowlist);
                        if (_tmp_windowlist != null)
                        {
                            _tmp_windowlist.Clear();
                        }
                        // Add a new item to the list
                        bool bselected = false;

                        // Task-manager windows are removed up front by process name, compared
                        // upper-cased with the invariant culture.
                        var tmpList = windowlist.Where(o => GetAppProcessName(o).ToUpper(System.Globalization.CultureInfo.InvariantCulture) != "TASKMGR").ToList();

                        // A window is dropped when its title contains any of these words, so
                        // "Start" also removes every title with "Start" inside it. The match is
                        // case-sensitive.
                        var words = new List<string> { "Start", "Program Manager", "BELVEFEN App","Remote View" };
                        var indexes = new List<int>();
                        for (int i = 0; i < tmpList.Count; i++)
                        {
                            if (words.Any(pattern => GetWindowTitle(tmpList[i]).Contains(pattern)))
                            {
                                indexes.Add(i);
                            }
                        }

                        // Removal runs from the highest index down, so earlier removals do not
                        // shift the positions still to be removed.
                        foreach (var index in indexes.OrderByDescending(x => x))
                        {
                            tmpList.RemoveAt(index);
                        }

                        // Finds the largest media-player window by area, and only that one is
                        // later shown in the visible list. Zero and IntPtr.Zero mean none has been
                        // found yet.
                        int max_area = 0;
                        IntPtr chosenHwnd = IntPtr.Zero;
                        
                        foreach (var hwnd in tmpList)
                        {
                            var title = GetWindowTitle(hwnd);
                            if (IsWin11())
                            {
                                // The Contains check with the trailing space guarantees at least
                                // 21 characters, so Substring(0, 20) stays in range and then
                                // checks that the title starts with the name.
                                if (title.Contains("Windows Media Player ") && title.Substring(0, 20) == "Windows Media Player")
                                {
                                    User32.RECT rect = new User32.RECT();
                                    User32.GetWindowRect(hwnd, ref rect);
                                    
                                    // Example: a window rectangle of left 0, top 0, right 800,
                                    // bottom 600 has area 480000 and replaces any smaller one.
                                    // Because the test is strict, the first of two equal windows
                                    // is kept.
                                    if ((rect.right - rect.left) * (rect.bottom - rect.top) > max_area)
                                    {
                                        max_area = (rect.right - rect.left) * (rect.bottom - rect.top);
                                        chosenHwnd = hwnd;
                                    }
                                }
                            }
                            else
                            {
                                // Before Windows 11 only the exact title counts as a media-player
                                // window.
                                if (title == "Windows Media Player")
                                {
                                    User32.RECT rect = new User32.RECT();
                                    User32.GetWindowRect(hwnd, ref rect);
                                    if ((rect.right - rect.left) * (rect.bottom - rect.top) > max_area)
                                    {
                                        max_area = (rect.right - rect.left) * (rect.bottom - rect.top);
                                        chosenHwnd = hwnd;
                                    }
                                }
                            }
                        }

                        foreach (IntPtr hwnd in tmpList)
                        {
                            string windowtitle = GetWindowTitle(hwnd);
                            // Windows with an empty title are skipped here, even though the word
                            // filter above let them through.
                            if (!(String.IsNullOrEmpty(windowtitle)))
                            {
                                Image bitmap = CaptureWindow(hwnd);
                                ImageSource imgsource = ImageConverter.Convert(bitmap);
                                // The GDI+ image is released right after conversion, because only
                                // the converted image source is kept.
                                bitmap.Dispose();
                                WindowCaptureProperty tmpwindowproperty = new WindowCaptureProperty()
                                {
                                    hwnd = hwnd
                                };
                                WindowCaptureProperty tmpCapProperty = new WindowCaptureProperty()
                                {
                                    hwnd = hwnd
                                };
                                // Capture properties are filled by the client. On failure the
                                // thumbnail becomes the window icon, fitted to 158×88, or null.
                                bool bstatus = mybeamopclient.ManagedGetCaptureWindowProperty(hwnd, tmpwindowproperty, tmpCapProperty);
                                if (!bstatus)
                                {
                                    imgsource = CaptureWindowIcon(hwnd);
                                }

                                WindowItem windowlistitem = new WindowItem()
                                {
                                    WindowThumb = imgsource,
                                    WindowName = windowtitle,
                                    WindowProp = tmpwindowproperty
                                };
                                _tmp_windowlist.Add(windowlistitem);
                                // Every media-player window reaches _tmp_windowlist, but only the
                                // one chosen by area is added to the visible list. Other windows
                                // are always added.
                                if (IsWin11())
                                {
                                    if (windowtitle.Contains("Windows Media Player ") && windowtitle.Substring(0, 20) == "Windows Media Player")
                                    {
                                        if (hwnd == chosenHwnd)
                                        {
                                            WindowListUpdate.Add(windowlistitem);
                                        }
                                    }
                                    else
                                    {
                                        WindowListUpdate.Add(windowlistitem);
                                    }
                                }
                                else
                                {
                                    if (windowtitle == "Windows Media Player")
                                    {
                                        if (hwnd == chosenHwnd)
                                        {
                                            WindowListUpdate.Add(windowlistitem);
                                        }

                                    }
                                    else
                                    {
                                        WindowListUpdate.Add(windowlistitem);
                                    }

                                }

                                // A window matching the handle from the last "UpdateCaptureHwnd"
                                // message is moved to index 0 of the staging list and selected.
                                // Its position in the visible list does not change.
                                if (((IntPtr)_defaultHandle).ToInt64() == hwnd.ToInt64())
                                {
                                    int index = _tmp_windowlist.IndexOf(windowlistitem);
                                    _tmp_windowlist.Move(index, 0);
                                    SelectedWindowList = windowlistitem;
                                    bselected = true;
                                }
                                // Yields to the dispatcher after each window, so items appear one
                                // by one and the UI keeps processing input during the rebuild.
                                await Task.Delay(1);
                            }
                        }
                        // With no default window in the list, the selection and IsSelected are
                        // cleared. Then the done message is sent and the busy flags are reset.
                        if (!bselected)
                        {
                            SelectedWindowList = null;
                            IsSelected = false;
                        }
                        SendNotificationMessage(this.ClientID, "GetWindowListDone", NotificationMessage.eMsgType.eInt64);
                        IsUpdating = false;
                        IsBusy = false;
                    }
                }
            }
            ));
        }

        private void HandleMessage(NotificationMessage msgobj)
        {
            // MsgContent must be a pointer made from a GCHandle that is still allocated.
            // SendNotificationMessage keeps it allocated only while Send runs, so Target is read
            // during this call.
            GCHandle data = (GCHandle)msgobj.MsgContent;
            switch (msgobj.MsgName)
            {
                case "BkgBrush":
                    {
                        // The colour is stored first because the brush is built from BkgColor.
                        BkgColor = (System.Windows.Media.Color)TabColorConverter.Convert(data.Target);
                        BkgBrush = new SolidColorBrush(BkgColor);
                    }
                    break;
                // Stores both the client and the default window handle, which the next list
                // rebuild uses to pick the pre-selected window.
                case "UpdateCaptureHwnd":
                    var tuplevalue = (Tuple<uint, IntPtr>)data.Target;
                    ClientID = tuplevalue.Item1;
                    _defaultHandle = tuplevalue.Item2;
                    break;
                case "UpdateClientID":
                    ClientID = (uint)data.Target;
                    break;
            }
        }

        /// <summary>
        /// Reads at most 255 characters plus the terminator, so longer titles are cut. A zero
        /// return, from no title or from an invalid handle, gives an empty string.
        /// </summary>
        public string GetWindowTitle(IntPtr hwnd)
        {
            // Fixed 256-character buffer for the title
            StringBuilder sb = new StringBuilder(256);
            if (User32.GetWindowText(hwnd, sb, 256) > 0)
            {
                // Title was read into the buffer
                return sb.ToString();
            }

            return string.Empty;
        }

        public Image CaptureScreen()
        {
            // The desktop window stands for the whole screen, so its rectangle sets the capture
            // size.
            return CaptureWindow(User32.GetDesktopWindow());
        }

        /// <summary>
        /// Renders a window into a new GDI bitmap the size of its window rectangle and returns a
        /// GDI+ copy. The caller owns the returned Image and should dispose it.
        /// </summary>
        public Image CaptureWindow(IntPtr handle)
        {
            // get te hDC of the target window
            IntPtr hdcSrc = User32.GetWindowDC(handle);
            // get the size
            User32.RECT windowRect = new User32.RECT();
            User32.GetWindowRect(handle, ref windowRect);
            
            // Example: a rectangle of left 100, top 50, right 900, bottom 650 gives an 800×600
            // bitmap.
            int width = windowRect.right - windowRect.left;
            int height = windowRect.bottom - windowRect.top;
            // create a device context we can copy to
            IntPtr hdcDest = GDI32.CreateCompatibleDC(hdcSrc);
            // create a bitmap we can copy it to,
            // using the window rectangle for the width/height
            IntPtr hBitmap = GDI32.CreateCompatibleBitmap(hdcSrc, width, height);
            // select the bitmap object
            IntPtr hOld = GDI32.SelectObject(hdcDest, hBitmap);
            // let the window render itself
            bool prt = User32.PrintWindow(handle, hdcDest, 2);
            // bitblt over if that failed
            if (!prt)
                GDI32.BitBlt(hdcDest, 0, 0, width, height, hdcSrc, 0, 0, GDI32.SRCCOPY);
            // restore selection
            GDI32.SelectObject(hdcDest, hOld);
            // clean up
            GDI32.DeleteDC(hdcDest);
            User32.ReleaseDC(IntPtr.Zero, hdcDest);
            User32.ReleaseDC(handle, hdcSrc);
            // get a .NET image object for it
            Image img = Image.FromHbitmap(hBitmap);
            // free up the Bitmap object
            GDI32.DeleteObject(hBitmap);
            // The GDI+ image made by FromHbitmap is separate from hBitmap, which is why the GDI
            // bitmap can be deleted before returning.
            return img;
        }

        public BitmapSource PngFromIcon(IntPtr hwnd)
        {
            // Use SendMessage with ICON_BIG to request the icon from the window
            Kernel32.CopyDataStruct dummy = new Kernel32.CopyDataStruct();
            // The icon request goes to the window's thread synchronously. A window that does not
            // answer keeps this call waiting.
            IntPtr hIcon = (IntPtr)User32.SendMessage(hwnd, 0x007F, 1, ref dummy);

            // If the window didn't return an icon, use the window class icon instead
            if (hIcon == IntPtr.Zero)
            {
                // Get the icon for the window's class
                hIcon = User32.GetClassLongPtr(hwnd, -14);
            }
            // If the window doesn't have an icon, return the default (WinLogo) icon
            if (hIcon == IntPtr.Zero)
            {
                hIcon = User32.LoadIcon(IntPtr.Zero, (IntPtr)32512);
            }
            // Windows didn't return an icon for the window.
            if (hIcon == IntPtr.Zero)
            {
                // No icon returned for this window
                return null;
            }
            // Tries the window's icon, then its class icon, then the system default, and converts
            // the first one found into a frozen bitmap fitted to 158×88.
            BitmapSource icon = null;
            BitmapSource fittedIcon = null;
            // Any exception thrown while converting or fitting the icon is caught, so the caller
            // gets null instead.
            try
            {
                // Convert the Icon to a ImageSource for use in WPF
                using (System.Drawing.Icon ico = System.Drawing.Icon.FromHandle(hIcon))
                {
                    icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon
                        (
                            ico.Handle,
                            new Int32Rect(0, 0, ico.Width, ico.Height),
                            BitmapSizeOptions.FromEmptyOptions()
                       );
                    ico.Dispose();
                }
                // hIcon belongs to the window, its class or the system, so it is not destroyed here.

                // Create a fitted image of given dimensions.
                if (icon != null)
                    fittedIcon = this.FitImage(icon, 158, 88);
            }
            catch
            {
                fittedIcon = null;
            }
            finally
            {
                icon = null;
                // A frozen bitmap is read-only and can be used from threads other than the one
                // that created it.
                if (fittedIcon != null)
                    fittedIcon.Freeze();
            }
            return fittedIcon;
        }

        /// <summary>
        /// Fits image into desired height and width.
        /// </summary>
        /// <param name="input">source image</param>
        /// <param name="width">desired width</param>
        /// <param name="height">desired height</param>
        /// <returns>the fitted image</returns>
        public BitmapSource FitImage(BitmapSource input, int width, int height)
        {
            // An input that already has the target size is returned as is, with no conversion.
            if (input.PixelWidth == width && input.PixelHeight == height)
                return input;
            // Converting to Bgra32 gives 4 bytes per pixel, which the stride computation below
            // relies on.
            if (input.Format != PixelFormats.Bgra32 || input.Format != PixelFormats.Pbgra32)
                input = new FormatConvertedBitmap(input, PixelFormats.Bgra32, null, 0);
            double resize = Math.Min((double)width / (double)input.PixelWidth, (double)height / (double)input.PixelHeight);
            // The scale is capped at 1, so small icons are centred without enlarging. Example: a
            // 32×32 icon in 158×88 gives min(4.94, 2.75) = 2.75, capped to 1, with offsets 63 and
            // 28.
            if (resize > 1) resize = 1;
            // Example for shrinking: a 316×88 image gives scale 0.5, a 158×44 result, and offsets
            // 0 and 22, which centres it vertically.
            int ofsX = (int)Math.Round((width - input.PixelWidth * resize) / 2.0);
            int ofsY = (int)Math.Round((height - input.PixelHeight * resize) / 2.0);
            var tmpBitmap = new TransformedBitmap(input, new ScaleTransform(resize, resize));
            // Stride is the scaled width times the bytes per pixel, so one row of the scaled
            // bitmap is copied per stride.
            int p = tmpBitmap.PixelWidth * (tmpBitmap.Format.BitsPerPixel / 8);
            WriteableBitmap bmp = new WriteableBitmap(width, height, input.DpiX, input.DpiY, input.Format, null);
            byte[] data = new byte[tmpBitmap.PixelHeight * p];
            tmpBitmap.CopyPixels(data, p, 0);
            // Pixels outside the written rectangle stay at the new bitmap's initial zeros, which
            // are transparent in Bgra32.
            bmp.WritePixels(new Int32Rect(0, 0, tmpBitmap.PixelWidth, tmpBitmap.PixelHeight), data, p, ofsX, ofsY);
            return bmp;
        }

        public string GetAppProcessName(IntPtr hwnd)
        {
            uint dwProcessId = 0;
            User32.GetWindowThreadProcessId(hwnd, out dwProcessId);
            // GetProcessById throws when no process with that ID is running, for example when the
            // window's process has exited.
            Process proc = Process.GetProcessById((int)dwProcessId);
            return proc.ProcessName;
        }

        /// <summary>
        /// Looks for a child window owned by a different process than the top-level window and
        /// returns that process's executable path.
        /// </summary>
        public string GetModernAppProcessPath(IntPtr hwnd)
        {
            uint dwProcessId = 0;
            User32.GetWindowThreadProcessId(hwnd, out dwProcessId);
            var childhandles = User32.GetChildWindows(hwnd);
            uint childdwProcessId = 0;
            foreach (var item in childhandles)
            {
                User32.GetWindowThreadProcessId(item, out childdwProcessId);
                // The first child from another process wins. Opening its MainModule can throw if
                // that process cannot be accessed.
                if (childdwProcessId != dwProcessId)
                {
                    var proc = Process.GetProcessById((int)childdwProcessId);
                    return proc.MainModule.FileName;
                }
            }
            // Thrown when every child window belongs to the same process as the top-level window,
            // or when there are no children.
            throw new Exception("Cannot find a path to Modern App executable file");
        }

        /// <summary>
        /// Locates the app's package manifest next to its executable and loads the logo file that
        /// the manifest names. It returns null when there is no manifest or no matching logo file.
        /// </summary>
        public BitmapSource GetModernAppLogo(IntPtr hwnd)
        {
            var lpszAppPath = GetModernAppProcessPath(hwnd);
            var dir_path = Path.GetDirectoryName(lpszAppPath);
            var manifest_file = Path.Combine(dir_path, "AppxManifest.xml");
            if (File.Exists(manifest_file))
            {

                string xpath_logo;
                using (var stream = File.OpenRead(manifest_file))
                {
                    var manifest = System.Xml.Linq.XDocument.Load(stream);
                    // Element returns null when Properties or Logo is missing, and reading .Value
                    // then throws.
                    xpath_logo = manifest.Root.Element(System.Xml.Linq.XName.Get("Properties", "http://schemas.microsoft.com/appx/manifest/foundation/windows10"))
                                            .Element(System.Xml.Linq.XName.Get("Logo", "http://schemas.microsoft.com/appx/manifest/foundation/windows10"))
                                            .Value;
                }
                string logo_file = null;
                // The search pattern puts "*" between the logo's base name and its extension, so
                // scaled variants of the file also match.
                var match_files = Directory.GetFiles(Path.Combine(dir_path, Path.GetDirectoryName(xpath_logo)),
                                                            Path.GetFileNameWithoutExtension(xpath_logo) + "*" + Path.GetExtension(xpath_logo));
                for (int i = 0; i < match_files.Length; i++)
                {
                    var scale_logo = match_files[i];
                    logo_file = scale_logo;
                    // Imagining the first is the lowest scale
                    break;
                }
                // When no file matched, logo_file stays null and File.Exists(null) is false, so
                // the method returns null.
                if (File.Exists(logo_file))
                {
                    using (var stream = File.OpenRead(logo_file))
                    {
                        var bitmap_image = new BitmapImage();
                        bitmap_image.BeginInit();
                        bitmap_image.StreamSource = stream;
                        // OnLoad reads the whole image during EndInit, so the bitmap stays usable
                        // after the using block closes the stream.
                        bitmap_image.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap_image.EndInit();
                        return bitmap_image;
                    }

                }
            }
            return null;
        }

        /// <summary>
        /// Passes through to PngFromIcon, so the result is a 158×88 fitted icon or null.
        /// </summary>
        public ImageSource CaptureWindowIcon(IntPtr hwnd)
        {
            return PngFromIcon(hwnd);
        }

        /// <summary>
        /// The captured image is saved in the given format and is not disposed here.
        /// </summary>
        public void CaptureWindowToFile(IntPtr handle, string filename, ImageFormat format)
        {
            Image img = CaptureWindow(handle);
            img.Save(filename, format);
        }

        public void CaptureScreenToFile(string filename, ImageFormat format)
        {
            Image img = CaptureScreen();
            img.Save(filename, format);
        }

        #endregion

        #region Private

        /// <summary>
        /// Pins the target in a GCHandle for the duration of a synchronous Messenger send and
        /// passes the handle's pointer as the content. Receivers must read it before Send returns,
        /// because the handle is freed afterwards.
        /// </summary>
        private void SendNotificationMessage(object target, string msgName, NotificationMessage.eMsgType msgType = NotificationMessage.eMsgType.eObject)
        {
            try
            {
                // Create GCHandle within a using-block for automatic disposal.
                using (var pinnedTarget = new GCHandleProvider(target))
                {
                    // Send a pointer to the GCHandle through the messenger.
                    var msgobj = new NotificationMessage { MsgName = msgName, MsgType = msgType, MsgContent = pinnedTarget.Pointer };

                    // The Messenger delivers to registered receivers within this call, which is
                    // what keeps the pinned handle valid for them.
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(msgobj);
                }
            }
            catch (Exception e)
            {
                // Errors from pinning or sending are written to the console and not rethrown, so a
                // failed notification does not stop the caller.
                System.Console.WriteLine("SendNotificationMessage exception:" + e.Message);
            }
        }

        private string TryParseResource(string resourceName, string sClass)
        {
            string resStr = string.Empty;
            try
            {
                // Throws if the key is missing or the resource is not a string. Either error is
                // logged and the method returns an empty string.
                resStr = (string)Application.Current.FindResource(resourceName);
            }
            catch (Exception e)
            {
                // Reads a fresh instance instead of using the field, so logging works even when
                // called before the constructor has stored mybeamopclient.
                var mybeamopclient = MyBeamOpClient.Instance;
                mybeamopclient.ManagedLog((int)MY_LOG_LEVEL.ERROR, "[" + sClass + "][TryParseResource]" + e.Message + "\r\n" + e.StackTrace);
            }

            return resStr;
        }
        #endregion // Private
    }
}
