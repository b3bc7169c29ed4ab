/*
 * Two UI helpers live here. A WPF behavior lets an element be dragged with the left mouse button.
 * A WinForms menu renderer and its color table paint menus flat white, with a light grey highlight
 * and separators. DragBehavior wires its handlers in OnAttached: a press records the start point
 * and captures the mouse, each move adds the pointer's delta to the element's RenderTransform, and
 * a release ends the drag. TrayMenuRenderer is built on CustomColorTable, and WinForms calls its
 * overrides while painting, so members it leaves empty suppress that part of the default drawing.
 */
using System;
using System.Linq;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Drawing;
using System.Windows;

using System.Windows.Forms;

namespace garvafen.ViewModel
{
    public class DragBehavior : Microsoft.Xaml.Behaviors.Behavior<UIElement>
    {
        /// <summary>
        /// Set on press and cleared on release; mouse moves are ignored while it is false.
        /// </summary>
        private bool isDragging = false;
        private UIElement attachedElement;
        private Window parent;

        /// <summary>
        /// Pointer position relative to parent at the previous press or move, so each move yields
        /// only the step since then.
        /// </summary>
        private System.Windows.Point lastPosition;
        private System.Windows.Media.TranslateTransform translatePosition;

        /// <summary>
        /// Runs once when the behavior is attached; parent must be looked up here because every
        /// GetPosition call in the handlers measures against it.
        /// </summary>
        protected override void OnAttached()
        {
            //Gets a reference to the UIElement this behavior is attached to.
            attachedElement = this.AssociatedObject;
          
            //Finds the window that this control is anchored to.
            parent = System.Windows.Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is Views.MainWindow);

            //Hooks up the event handlers
            attachedElement.MouseLeftButtonDown += MouseIsDown;
            attachedElement.MouseLeftButtonUp += MouseIsUp;
            attachedElement.MouseMove+= MouseIsMoving;
        }

        private void MouseIsMoving(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (isDragging)
            {
                // Example: lastPosition (100,50) and currentPosition (110,45) give deltaH 10 and
                // deltaV -5, moving the element 10 right and 5 up on top of its existing
                // transform.
                System.Windows.Point currentPosition = e.GetPosition(parent);

                //Calculate the delta between the last place the mouse was relative to the parent, and the current place
                double deltaH = currentPosition.X - lastPosition.X;
                double deltaV = currentPosition.Y - lastPosition.Y;

                //Sets the new last position (For the next cycle)
                lastPosition = currentPosition;

                //Get the rendering offset of the selected element
                var renderTransform = attachedElement.RenderTransform;

                // The existing transform comes first and the step second, so the step is applied
                // in parent coordinates after any earlier offset.
                var transformGroup = new System.Windows.Media.TransformGroup();
                var tt = new System.Windows.Media.TranslateTransform();
                tt.X = deltaH;
                tt.Y = deltaV;
                translatePosition = tt;
                if (renderTransform != null)
                {
                    //Update the Transform group with both the current offset transformations and the move ones.
                    transformGroup.Children.Add(renderTransform);
                }
                transformGroup.Children.Add(tt);

                // Collapsing the group into one matrix means the next move wraps a single
                // MatrixTransform instead of nesting groups ever deeper.
                var matrixTransform = new System.Windows.Media.MatrixTransform();
                matrixTransform.Matrix = transformGroup.Value;

                // When the pointer is left of or above the parent's origin the element keeps its
                // old transform, but lastPosition has already moved on, so that step's delta is
                // not applied later.
                if(currentPosition.X < 0 || currentPosition.Y < 0) return;
                //Transform the attachedElement like you dragged it yourself.
                attachedElement.RenderTransform = matrixTransform;
            }
        }

        /// <summary>
        /// Releasing capture lets other elements receive mouse input again once the drag ends.
        /// </summary>
        private void MouseIsUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            isDragging = false;
            attachedElement.ReleaseMouseCapture();
        }

        private void MouseIsDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            isDragging = true;
            lastPosition = e.GetPosition(parent);
            // Capture keeps MouseMove and MouseUp arriving at this element even when a fast drag
            // carries the pointer outside its bounds.
            attachedElement.CaptureMouse();
        }
    }


    public class TrayMenuRenderer : ToolStripProfessionalRenderer
    {

        public TrayMenuRenderer() : base(new CustomColorTable())
        {

        }

        /// <summary>
        /// ContextMenuStrip derives from ToolStripDropDown, so the result is true exactly when
        /// toolStrip is a ToolStripDropDown, and false for a MenuStrip, a plain ToolStrip or null.
        /// </summary>
        internal bool NeedDrawLogo(ToolStrip toolStrip)
        {
            ToolStripDropDown toolStripDropDown = toolStrip as ToolStripDropDown;
            return (toolStripDropDown?.OwnerItem != null && toolStripDropDown.OwnerItem.Owner is MenuStrip) ||
                        (toolStrip is ContextMenuStrip ||
                        toolStrip is ToolStripDropDown);
        }


        /// <summary>
        /// Both gradient stops are the same grey, so this draws a solid 1 px line at mid-height
        /// inset 8 px on each side; for a 200 by 7 item the rectangle is (8, 3, 184, 1).
        /// </summary>
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            var g = e.Graphics;
            System.Drawing.Drawing2D.LinearGradientBrush b = new System.Drawing.Drawing2D.LinearGradientBrush(
                new System.Drawing.Point(0, 0),
                new System.Drawing.Point(e.Item.Width, 0),
                Color.FromArgb(179, 179, 179),
                Color.FromArgb(179, 179, 179)
            );
            g.FillRectangle(b, new Rectangle(8, e.Item.Height / 2, e.Item.Width - 16, 1));
            b.Dispose();
        }

        /// <summary>
        /// Left empty so no border is drawn around the strip.
        /// </summary>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
        }

        /// <summary>
        /// Only the hovered item gets a background, in the same grey (226) as MenuItemSelected;
        /// other items show the white fill from OnRenderToolStripBackground.
        /// </summary>
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            if (e.Item.Selected)
            {
                var r = new Rectangle(System.Drawing.Point.Empty, e.Item.Size);
                var scid = e.Item.Tag as Tuple<int?, string, string>;
                SolidBrush b = new SolidBrush(Color.FromArgb(226, 226, 226));
                e.Graphics.FillRectangle(b, r);
                b.Dispose();
            }
        }

        /// <summary>
        /// Menu strips and drop-downs get a plain white fill from the origin over the affected
        /// size; any other strip falls back to the base renderer and the color table.
        /// </summary>
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            var toolStrip = e.ToolStrip;
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.HighQuality;
            Rectangle affectBounds = e.AffectedBounds;

            if (toolStrip is MenuStrip)
            {
                SolidBrush b = new SolidBrush(Color.White);
                var rect = new Rectangle(0, 0, e.AffectedBounds.Width, e.AffectedBounds.Height);
                g.FillRectangle(b, rect);
                b.Dispose();
            }
            else
            if (toolStrip is ToolStripDropDown) {
                SolidBrush b = new SolidBrush(Color.White);
                Rectangle bounds = new Rectangle(0, 0, e.AffectedBounds.Width, e.AffectedBounds.Height);
                g.FillRectangle(b, bounds);
                b.Dispose();
            }
            else
            {
                base.OnRenderToolStripBackground(e);
            }
        }

        /// <summary>
        /// The "tray_menu_arrow" resource must exist and its string form must be an absolute URI,
        /// since FindResource and new Uri(string) both throw otherwise. The image is loaded and
        /// disposed on every paint.
        /// </summary>
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            var g = e.Graphics;
            var resourceName = System.Windows.Application.Current.FindResource("tray_menu_arrow").ToString();
            var Stream = System.Windows.Application.GetResourceStream(new Uri(resourceName)).Stream;
            Image i = Image.FromStream(Stream);
            // The image sits one image-width right of the arrow rectangle's X, and vertically at
            // half the leftover height plus 3; with height 20 and an 8 px image, Y is (20 - 8 + 6)
            // / 2 = 9.
            var r = new Rectangle(e.ArrowRectangle.X + i.Width, (e.ArrowRectangle.Height - i.Height + 6) / 2, i.Width, i.Height);
            var src = new Rectangle(0, 0, i.Width, i.Height);
            g.DrawImage(i, r, src, GraphicsUnit.Pixel);
            i.Dispose();
            Stream.Dispose();
        }


        /// <summary>
        /// EndEllipsis makes text too long for its rectangle end in an ellipsis rather than being
        /// cut off, and the transparent back color leaves the painted background visible.
        /// </summary>
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            TextRenderer.DrawText(
                e.Graphics,
                e.Text,
                e.TextFont,
                e.TextRectangle,
                e.TextColor,
                Color.Transparent,
                e.TextFormat | TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// Left empty so the image column is not painted and stays the drop-down's white.
        /// </summary>
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
        }

        /// <summary>
        /// Checked menu items draw no image here. Other menu items have their image shifted by
        /// logoWidth + 2: 10 px inside a drop-down, 2 px otherwise, leftwards when RightToLeft is
        /// Yes. Non-menu items use the default placement.
        /// </summary>
        protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs e)
        {
            var toolStrip = e.ToolStrip;
            var g = e.Graphics;
            if (e.Item is ToolStripMenuItem)
            {
                int logoWidth = this.NeedDrawLogo(toolStrip) ? 8 : 0;
                ToolStripMenuItem m = (ToolStripMenuItem)e.Item;

                if (m.Checked)
                    return;
                Rectangle r = e.ImageRectangle;
                if (e.Item.RightToLeft == RightToLeft.Yes)
                {
                    r.X -= logoWidth + 2;
                }
                else
                {
                    r.X += logoWidth + 2;
                }
                ToolStripItemImageRenderEventArgs newArgs = new ToolStripItemImageRenderEventArgs(g, e.Item, e.Image, r);
                base.OnRenderItemImage(newArgs);
            }
            else
            {
                base.OnRenderItemImage(e);
            }
        }



    }

    /// <summary>
    /// UseSystemColors only affects the colors this table does not override; every property
    /// overridden below returns its fixed value.
    /// </summary>
    public class CustomColorTable : ProfessionalColorTable
    {
        public CustomColorTable()
        {
            UseSystemColors = true;
        }

        public override Color ToolStripDropDownBackground => Color.White;
        public override Color ImageMarginGradientBegin => Color.White;
        public override Color ImageMarginGradientMiddle => Color.White;
        public override Color ImageMarginGradientEnd => Color.White;
        public override Color MenuBorder => Color.Black;
        public override Color MenuItemBorder => Color.White;
        /// <summary>
        /// 0xE2 is 226, matching the grey that OnRenderMenuItemBackground fills hovered items with.
        /// </summary>
        public override Color MenuItemSelected => Color.FromArgb(0xE2, 0xE2, 0xE2);
        public override Color MenuStripGradientBegin => Color.FromArgb(0xE2, 0xE2, 0xE2);
        public override Color MenuStripGradientEnd => Color.FromArgb(0xE2, 0xE2, 0xE2);
        public override Color MenuItemSelectedGradientBegin => Color.FromArgb(0xE2, 0xE2, 0xE2);
        public override Color MenuItemSelectedGradientEnd => Color.FromArgb(0xE2, 0xE2, 0xE2);
   
        /// <summary>
        /// Pressed items stay white, with no grey highlight.
        /// </summary>
        public override Color MenuItemPressedGradientBegin => Color.White;
        public override Color MenuItemPressedGradientEnd => Color.White;

        public override Color ToolStripBorder => Color.White;
        
        public override Color ToolStripContentPanelGradientBegin => Color.FromArgb(0xE2, 0xE2, 0xE2);
        public override Color ToolStripContentPanelGradientEnd => Color.FromArgb(0xE2, 0xE2, 0xE2);
        public override Color ToolStripGradientBegin => Color.FromArgb(0xE2, 0xE2, 0xE2);
        public override Color ToolStripGradientEnd => Color.FromArgb(0xE2, 0xE2, 0xE2);
  
        public override Color ToolStripGradientMiddle => Color.FromArgb(0xE2, 0xE2, 0xE2);
        public override Color ToolStripPanelGradientBegin => Color.FromArgb(0xE2, 0xE2, 0xE2);
        public override Color ToolStripPanelGradientEnd => Color.FromArgb(0xE2, 0xE2, 0xE2);

    }
}
