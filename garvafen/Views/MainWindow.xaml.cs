/*
 * Code-behind for the main application window, whose constructor only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;
using garvafen.ViewModel;
using BeamOpNetManaged;
using garvafen.Model;

namespace garvafen.Views
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow
  {
    public MainWindow()
    {
      InitializeComponent();
    }
  }
}
