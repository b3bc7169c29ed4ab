/*
 * The parts of the view models that run without WPF: the commands that every button binds, and the
 * renderer that paints the tray menu.
 */
using System.Drawing;
using System.Windows.Forms;
using garvafen.ViewModel;
using Xunit;

namespace garvafen.Tests
{
    public class ViewModelTests
    {
        [Fact]
        public void CommandWithoutParameterAsksItsPredicate()
        {
            RelayCommand<string> command = new RelayCommand<string>(_ => { }, _ => false);

            Assert.False(command.CanExecute(null));
        }

        [Fact]
        public void TrayMenuRendererPaintsADropDownButtonsImage()
        {
            using (Bitmap canvas = new Bitmap(20, 20))
            using (Graphics g = Graphics.FromImage(canvas))
            using (ToolStripDropDownButton button = new ToolStripDropDownButton("Room", new Bitmap(8, 8)))
            {
                new TrayMenuRenderer().DrawItemImage(new ToolStripItemImageRenderEventArgs(g, button, button.Image, new Rectangle(0, 0, 8, 8)));
            }
        }
    }
}
