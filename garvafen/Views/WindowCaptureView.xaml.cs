/*
 * Window that exposes a page number, a client id and a connection status as dependency properties.
 * The constructor binds each of them TwoWay to the same-named property of the DataContext and then
 * assigns the client id and status passed in. Closing the window by any means reports a
 * DialogResult of true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.ComponentModel;
using BeamOpNetManaged;
using garvafen.Model;

namespace garvafen.Views
{
  /// <summary>
  /// Interaction logic for WindowCaptureView.xaml
  /// </summary>
  public partial class WindowCaptureView
  {
    //page dependency property
    public static readonly DependencyProperty PageProperty =
      DependencyProperty.Register("Page", typeof(int), typeof(WindowCaptureView), new PropertyMetadata(0));

    //CID dependency property
    public static readonly DependencyProperty ClientIDProperty =
      DependencyProperty.Register("CID", typeof(uint), typeof(WindowCaptureView), new PropertyMetadata((uint)0));

    public WindowCaptureView(Window owner, uint cid, string connectStatus)
    {
      Owner = owner;
      try
      {
        InitializeComponent();
        //set Page binding
        const string propPage = "Page";
        // A Binding that has only a path and no source resolves against the DataContext, so Page
        // follows a Page property there.
        var pageBinding = new Binding(propPage) { Mode = BindingMode.TwoWay };
        this.SetBinding(PageProperty, pageBinding);

        //set cid biding
        const string propCID = "CID";
        var cidBinding = new Binding(propCID) { Mode = BindingMode.TwoWay };
        this.SetBinding(ClientIDProperty, cidBinding);
        // The value is assigned only after the binding is in place.
        CID = cid;

        const string propConnectStatus = "ConnectStatus";
        var statusBinding = new Binding(propConnectStatus) { Mode = BindingMode.TwoWay };
        this.SetBinding(ClientConnectStatusProperty, statusBinding);
        ConnectStatus = connectStatus;
      }
      catch (Exception)
      {
      }
    }

    void Window_Closing(object sender, CancelEventArgs e)
    {
      // Whether the window is closed by a button or from the title bar, ShowDialog returns true.
      this.DialogResult = true;
    }

    // Page Property
    public int Page
    {
      get { return (int)GetValue(PageProperty); }
      set { SetValue(PageProperty, value); }
    }

    //CID Property
    public uint CID
    {
      get { return (uint)GetValue(ClientIDProperty); }
      set { SetValue(ClientIDProperty, value); }
    }

    /// <summary>
    /// Registered as ConnectStatus, with an empty string as its default.
    /// </summary>
    public static DependencyProperty ClientConnectStatusProperty =
      DependencyProperty.Register("ConnectStatus", typeof(string), typeof(WindowCaptureView), new PropertyMetadata(string.Empty));

    public string ConnectStatus
    {
      get { return (string)GetValue(ClientConnectStatusProperty); }
      set { SetValue(ClientConnectStatusProperty, value); }
    }
  }
}
