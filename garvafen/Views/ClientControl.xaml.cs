/*
 * A WPF user control that mirrors one client device's fields from its DataContext view model. Each
 * field is a dependency property that the constructor binds TwoWay by name, so values flow both
 * ways without per-field code. Two properties have change callbacks: IsDeviceVisible sets the
 * control's own Visibility, and HasAudio is also written straight into a ClientControlViewModel
 * data context. Each instance registers with the shared MvvmLight Messenger, so every control
 * receives every NotificationMessage. HandleMessage marshals those updates onto the application
 * dispatcher and filters client IDs by ClientControlUID.
 */
using Messenger = GalaSoft.MvvmLight.Messaging.Messenger;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using garvafen.Model;
using garvafen.ViewModel;
namespace garvafen.Views
{
    public partial class ClientControl : UserControl
    {
        /// <summary>
        /// The registered name must match the wrapper property below, and the constructor's binding
        /// path reuses the same string to find the view model property. Renaming one means renaming
        /// all three, because a path that fails to resolve only produces a binding trace, not an
        /// exception.
        /// </summary>
        public static readonly DependencyProperty IpAddrv4Property =
            DependencyProperty.Register("IpAddrv4", typeof(string), typeof(ClientControl), new PropertyMetadata(string.Empty));

        /// <summary>
        /// The default is boxed as UInt16 because WPF checks the default value against the
        /// registered type. A bare 0 would box as int and make the registration fail; State and
        /// ClientID follow the same rule with Byte and UInt32.
        /// </summary>
        public static readonly DependencyProperty PortProperty =
            DependencyProperty.Register("Port", typeof(UInt16), typeof(ClientControl), new PropertyMetadata((UInt16)0));

        public static readonly DependencyProperty MacAddrProperty =
            DependencyProperty.Register("MacAddr", typeof(string), typeof(ClientControl), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ClientStatusProperty =
            DependencyProperty.Register("ClientStatus", typeof(string), typeof(ClientControl), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty IsFavoriteProperty =
            DependencyProperty.Register("IsFavorite", typeof(bool), typeof(ClientControl), new PropertyMetadata(false));

        public static readonly DependencyProperty IndexOfDevProperty =
            DependencyProperty.Register("IndexOfDev", typeof(int), typeof(ClientControl), new PropertyMetadata(0));

        public static readonly DependencyProperty IsMuteProperty =
           DependencyProperty.Register("IsMute", typeof(bool), typeof(ClientControl), new PropertyMetadata(false));

        /// <summary>
        /// DevNamePropertyChanged runs only when DeviceName actually changes, not when the empty
        /// default is first applied.
        /// </summary>
        public static readonly DependencyProperty DeviceNameProperty =
            DependencyProperty.Register("DeviceName", typeof(string), typeof(ClientControl),
            new PropertyMetadata(string.Empty, new PropertyChangedCallback(DevNamePropertyChanged)));

        public static readonly DependencyProperty DeviceNameIgnoreCaseProperty =
            DependencyProperty.Register("DeviceNameIgnoreCase", typeof(string), typeof(ClientControl), new PropertyMetadata(string.Empty));

        /// <summary>
        /// Callbacks fire only on a change, so the default false never calls
        /// VisiblePropertyChanged. If the bound view model also starts at false, the control keeps
        /// its initial Visibility until a true, or a false after a true, arrives.
        /// </summary>
        public static readonly DependencyProperty IsDeviceVisibleProperty =
            DependencyProperty.Register("IsDeviceVisible", typeof(bool), typeof(ClientControl),
            new PropertyMetadata(false, new PropertyChangedCallback(VisiblePropertyChanged)));

        /// <summary>
        /// The value is stored as UInt32 even though the NumofView wrapper exposes int, so the
        /// wrapper converts in both directions.
        /// </summary>
        public static readonly DependencyProperty NumofViewProperty =
            DependencyProperty.Register("NumofView", typeof(System.UInt32), typeof(ClientControl), new PropertyMetadata((System.UInt32)0));

        public static readonly DependencyProperty ManualCreatedProperty =
            DependencyProperty.Register("ManualCreated", typeof(bool), typeof(ClientControl), new PropertyMetadata(false));

        public static readonly DependencyProperty RemovedLaterProperty =
            DependencyProperty.Register("RemovedLater", typeof(bool), typeof(ClientControl), new PropertyMetadata(false));

        public static readonly DependencyProperty ClientControlUIDProperty =
            DependencyProperty.Register("ClientControlUID", typeof(string), typeof(ClientControl), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ModelNameProperty =
            DependencyProperty.Register("ModelName", typeof(string), typeof(ClientControl), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ProtoVerProperty =
           DependencyProperty.Register("ProtoVer", typeof(string), typeof(ClientControl), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ClientIDProperty =
            DependencyProperty.Register("ClientID", typeof(System.UInt32), typeof(ClientControl), new PropertyMetadata((System.UInt32)0));

        public static readonly DependencyProperty StateProperty =
            DependencyProperty.Register("State", typeof(Byte), typeof(ClientControl), new PropertyMetadata((Byte)0));

        public static readonly DependencyProperty TabColorProperty =
            DependencyProperty.Register("TabColor", typeof(ConnectTabColor), typeof(ClientControl), new PropertyMetadata(ConnectTabColor.off));

        public static readonly DependencyProperty IsModel201Property =
            DependencyProperty.Register("IsModel201", typeof(bool), typeof(ClientControl), new PropertyMetadata(false));

        /// <summary>
        /// Unlike the other flags, HasAudio defaults to true, so a control whose binding has
        /// produced no value reports audio as present.
        /// </summary>
        public static readonly DependencyProperty HasAudioProperty =
            DependencyProperty.Register("HasAudio", typeof(bool), typeof(ClientControl),
                new PropertyMetadata(true, new PropertyChangedCallback(OnHasAudioChanged)));


        /// <summary>
        /// Copies a new HasAudio value straight into the view model when the DataContext is a
        /// ClientControlViewModel. With any other data context, or none, only the binding, if it
        /// resolves, carries the change.
        /// </summary>
        private static void OnHasAudioChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

            if (d is ClientControl control && control.DataContext is ClientControlViewModel vm)
            {
                vm.HasAudio = (bool)e.NewValue;
            }
        }

        public ClientControl()
        {
            InitializeComponent();
            // InitializeComponent must run first, because RemoteView is null until the markup has
            // been loaded.
            RemoteView.PreviewMouseDoubleClick += RemoteView_PreviewMouseDoubleClick;

            // Bindings with only a path and no Source resolve against the control's inherited
            // DataContext, so they start working whenever one is set, even after construction.
            // TwoWay mode lets values written on the control, such as those from HandleMessage,
            // flow back to the view model.
            var ipaddrv4 = new Binding("IpAddrv4") { Mode = BindingMode.TwoWay };
            var port = new Binding("Port") { Mode = BindingMode.TwoWay };
            var macaddr = new Binding("MacAddr") { Mode = BindingMode.TwoWay };
            var clientstatus = new Binding("ClientStatus") { Mode = BindingMode.TwoWay };
            var isfavorite = new Binding("IsFavorite") { Mode = BindingMode.TwoWay };
            var indexofdev = new Binding("IndexOfDev") { Mode = BindingMode.TwoWay };
            var ismute = new Binding("IsMute") { Mode = BindingMode.TwoWay };
            var devicename = new Binding("DeviceName") { Mode = BindingMode.TwoWay };
            var devicenameIgnoreCase = new Binding("DeviceNameIgnoreCase") { Mode = BindingMode.TwoWay };
            var isdevicevisible = new Binding("IsDeviceVisible") { Mode = BindingMode.TwoWay };
            var numofview = new Binding("NumofView") { Mode = BindingMode.TwoWay };
            var manualcreated = new Binding("ManualCreated") { Mode = BindingMode.TwoWay };
            var removelater = new Binding("RemovedLater") { Mode = BindingMode.TwoWay };
            var clientcontrolUID = new Binding("ClientControlUID") { Mode = BindingMode.TwoWay };
            var ModelName = new Binding("ModelName") { Mode = BindingMode.TwoWay };
            var protoVer = new Binding("ProtoVer") { Mode = BindingMode.TwoWay };
            var clientID = new Binding("ClientID") { Mode = BindingMode.TwoWay };
            var state = new Binding("State") { Mode = BindingMode.TwoWay };
            var tabcolor = new Binding("TabColor") { Mode = BindingMode.TwoWay };
            var ismodel201 = new Binding("IsModel201") { Mode = BindingMode.TwoWay };
            var hasAudio = new Binding("HasAudio") { Mode = BindingMode.TwoWay };

            SetBinding(IpAddrv4Property, ipaddrv4);
            SetBinding(PortProperty, port);
            SetBinding(MacAddrProperty, macaddr);
            SetBinding(ClientStatusProperty, clientstatus);
            SetBinding(IsFavoriteProperty, isfavorite);
            SetBinding(IndexOfDevProperty, indexofdev);
            SetBinding(IsMuteProperty, ismute);
            SetBinding(DeviceNameProperty, devicename);
            SetBinding(DeviceNameIgnoreCaseProperty, devicenameIgnoreCase);
            SetBinding(IsDeviceVisibleProperty, isdevicevisible);
            SetBinding(NumofViewProperty, numofview);
            SetBinding(ManualCreatedProperty, manualcreated);
            SetBinding(RemovedLaterProperty, removelater);
            SetBinding(ClientControlUIDProperty, clientcontrolUID);
            SetBinding(ModelNameProperty, ModelName);
            SetBinding(ProtoVerProperty, protoVer);
            SetBinding(ClientIDProperty, clientID);
            SetBinding(StateProperty, state);
            SetBinding(TabColorProperty, tabcolor);
            SetBinding(IsModel201Property, ismodel201);
            SetBinding(HasAudioProperty, hasAudio);
            // Every ClientControl registers itself as a recipient, so each broadcast reaches all
            // instances. A handler has to ignore messages meant for other controls, as the
            // SetClientID case does.
            Messenger.Default.Register<NotificationMessage>(this, HandleMessage);
        }
        public string IpAddrv4
        {
            get { return (string)this.GetValue(IpAddrv4Property); }
            set { this.SetValue(IpAddrv4Property, value); }
        }

        public UInt16 Port
        {
            get { return (UInt16)this.GetValue(PortProperty); }
            set { this.SetValue(PortProperty, value); }
        }

        public string MacAddr
        {
            get { return (string)this.GetValue(MacAddrProperty); }
            set { this.SetValue(MacAddrProperty, value); }
        }
        public Byte State
        {
            get { return (Byte)this.GetValue(StateProperty); }
            set { this.SetValue(StateProperty, value); }
        }
        public string ClientStatus
        {
            get { return (string)this.GetValue(ClientStatusProperty); }
            set { this.SetValue(ClientStatusProperty, value); }
        }

        public bool IsFavorite
        {
            get { return (bool)this.GetValue(IsFavoriteProperty); }
            set { this.SetValue(IsFavoriteProperty, value); }
        }

        public int IndexOfDev
        {
            get { return (int)this.GetValue(IndexOfDevProperty); }
            set { this.SetValue(IndexOfDevProperty, value); }
        }
        public bool IsMute
        {
            get { return (bool)this.GetValue(IsMuteProperty); }
            set { this.SetValue(IsMuteProperty, value); }
        }
        public string DeviceName
        {
            get { return (string)this.GetValue(DeviceNameProperty); }
            set { this.SetValue(DeviceNameProperty, value); }
        }
        public string DeviceNameIgnoreCase
        {
            get { return (string)this.GetValue(DeviceNameIgnoreCaseProperty); }
            set { this.SetValue(DeviceNameIgnoreCaseProperty, value); }
        }
        public bool IsDeviceVisible
        {
            get { return (bool)this.GetValue(IsDeviceVisibleProperty); }
            set { this.SetValue(IsDeviceVisibleProperty, value); }
        }


        /// <summary>
        /// The getter unboxes to UInt32 before narrowing, because unboxing a boxed UInt32 directly
        /// to int throws InvalidCastException. The setter casts to UInt32 because SetValue rejects
        /// a boxed int for a UInt32 property. In an unchecked context, setting -1 stores
        /// 4294967295, and a stored 3000000000 reads back as -1294967296.
        /// </summary>
        public int NumofView
        {
            get { return (int)(UInt32)this.GetValue(NumofViewProperty); }
            set { this.SetValue(NumofViewProperty, (UInt32)value); }
        }

        public bool ManualCreated
        {
            get { return (bool)this.GetValue(ManualCreatedProperty); }
            set { this.SetValue(ManualCreatedProperty, value); }
        }

        public bool RemovedLater
        {
            get { return (bool)this.GetValue(RemovedLaterProperty); }
            set { this.SetValue(RemovedLaterProperty, value); }
        }

        public string ClientControlUID
        {
            get { return (string)this.GetValue(ClientControlUIDProperty); }
            set { this.SetValue(ClientControlUIDProperty, value); }
        }
        public string ModelName
        {
            get { return (string)this.GetValue(ModelNameProperty); }
            set { this.SetValue(ModelNameProperty, value); }
        }
        public string ProtoVer
        {
            get { return (string)this.GetValue(ProtoVerProperty); }
            set { this.SetValue(ProtoVerProperty, value); }
        }
        public UInt32 ClientID
        {
            get { return (UInt32)this.GetValue(ClientIDProperty); }
            set { this.SetValue(ClientIDProperty, value); }
        }

        public ConnectTabColor TabColor
        {
            get { return (ConnectTabColor)this.GetValue(TabColorProperty); }
            set { this.SetValue(TabColorProperty, value); }
        }
        public bool IsModel201
        {
            get { return (bool)this.GetValue(IsModel201Property); }
            set { this.SetValue(IsModel201Property, value); }
        }
        public bool HasAudio
        {
            get { return (bool)this.GetValue(HasAudioProperty); }
            set { this.SetValue(HasAudioProperty, value); }
        }
        /// <summary>
        /// The property is registered on ClientControl, so obj is always a ClientControl here and
        /// the as-cast does not yield null.
        /// </summary>
        private static void DevNamePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            if (obj != null)
            {
                ClientControl ctrl = obj as ClientControl;
                string devname = args.NewValue as string;
                // A null or empty name skips building the FormattedText. Otherwise the text takes
                // its flow direction, typeface and size from the Devicename element.
                if (!string.IsNullOrEmpty(devname))
                {
                    FormattedText text = new FormattedText(devname,
                        System.Globalization.CultureInfo.CurrentCulture,
                        ctrl.Devicename.FlowDirection,
                        new Typeface(ctrl.Devicename.FontFamily,
                        ctrl.Devicename.FontStyle,
                        ctrl.Devicename.FontWeight,
                        ctrl.Devicename.FontStretch),
                        ctrl.Devicename.FontSize, Brushes.White,new NumberSubstitution(), TextFormattingMode.Display
                        );

                }
            }
        }

        /// <summary>
        /// Maps the flag to Visibility: only a boxed true shows the control, while false or any
        /// non-bool value hides it.
        /// </summary>
        private static void VisiblePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            if (obj != null)
            {
                ClientControl ctrl = obj as ClientControl;

                // Hidden rather than Collapsed, so a hidden control still reserves its layout slot
                // and its neighbours do not shift.
                if (args.NewValue is bool isVisible && isVisible == true)
                    ctrl.Visibility = Visibility.Visible;
                else
                    ctrl.Visibility = Visibility.Hidden;

            }
        }

        /// <summary>
        /// Marks the tunnelling double-click as handled when it reaches RemoteView. Handlers
        /// further along the route, including those on elements inside RemoteView, then skip it
        /// unless they were registered with handledEventsToo.
        /// </summary>
        private void RemoteView_PreviewMouseDoubleClick(object s, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void HandleMessage(NotificationMessage msgobj)
        {
            // MsgContent is unboxed as a GCHandle before the name is checked, so every
            // NotificationMessage, whatever its MsgName, must carry a GCHandle. Any other type
            // throws InvalidCastException here, and null throws NullReferenceException.
            var handle = (GCHandle)msgobj.MsgContent;
            switch (msgobj.MsgName)
            {
                // This case has no UID filter, so it applies to every ClientControl. Invoke runs
                // the setter on the UI thread, because dependency properties can only be changed
                // on their dispatcher's thread. SetValue then fires VisiblePropertyChanged and,
                // through the TwoWay binding, updates the view model.
                case "SetDeviceVisible":
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        this.SetValue(IsDeviceVisibleProperty, true);
                    });
                    break;
                // This is the mirror of the case above: every instance is hidden, and the view
                // model's flag becomes false.
                case "SetDeviceInVisible":
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        this.SetValue(IsDeviceVisibleProperty, false);
                    });
                    break;
                case "SetNumofView":
                    // Target is read on the sending thread before marshalling, and it must hold a
                    // boxed UInt32, because a boxed int throws here. The count is applied to every
                    // control, not just one.
                    var num = (UInt32)handle.Target;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        this.SetValue(NumofViewProperty, num);
                    });
                    break;
                case "SetClientID":
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Target is read inside the lambda. Invoke is synchronous, so the sender
                        // does not resume until this read has finished. Item1 is the UID of the
                        // intended control, and Item2 is the ID to assign.
                        var cliTuple = (Tuple<string, UInt32>)handle.Target;
                        // Only the control whose UID matches takes the ID. For example, with
                        // controls whose UIDs are "A" and "B" and a tuple ("B", 7), only B's
                        // ClientID becomes 7 and A leaves its own unchanged.
                        if (this.ClientControlUID == cliTuple.Item1)
                        {
                            this.SetValue(ClientIDProperty, cliTuple.Item2);
                        }
                    });
                    break;
                // Unknown names are ignored, but only after the GCHandle unboxing above has
                // succeeded.
                default:
                    break;

            }
        }

    }
}
