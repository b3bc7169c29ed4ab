/*
 * Render wraps a raw 24-bit RGB buffer in a BitmapSource, draws it on a DrawingVisual and exposes
 * the result as drawingImage. Two converters then rasterize drawingImage: one returns a
 * RenderTargetBitmap, the other also PNG-encodes it into a BitmapImage. Render must run before
 * either converter, since both read drawingImage.
 */
using garvafen.Views;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace garvafen.Model
{
    public class VisualDrawRenderModel
    {
        private DrawingVisual drawingVisual;
        private DrawingContext drawingContext;
        /// <summary>
        /// Replaced with a new instance on every Render; earlier instances are left unchanged.
        /// </summary>
        public DrawingImage drawingImage;

        public VisualDrawRenderModel()
        {
            drawingVisual = new DrawingVisual();
        }

        public void Render(byte[] buffer, int imageWidth, int imageHeight)
        {
            // RenderOpen discards the visual's previous content. Disposing the context commits the
            // drawing, so Drawing is read only after the using block.
            using (drawingContext = drawingVisual.RenderOpen())
            {
                DrawImage(drawingContext, buffer, imageWidth, imageHeight);
            }
            drawingImage = new DrawingImage(drawingVisual.Drawing);
        }

        private void DrawImage(DrawingContext drawingContext, byte[] buffer,
                               int imageWidth, int imageHeight)
        {
            // Rgb24 stride is width × 3. For a 640×480 frame that is 1920 bytes per row, so buffer
            // needs at least 921,600 bytes or Create throws. At 96 DPI, the size in
            // device-independent units equals the size in pixels.
            BitmapSource bitmapSource = BitmapSource.Create(imageWidth, imageHeight,
                                       96, 96, System.Windows.Media.PixelFormats.Rgb24, null,
                                       buffer, imageWidth * 3);
            drawingContext.DrawImage(bitmapSource, new Rect(0, 0, imageWidth, imageHeight));
        }

        public System.Windows.Media.Imaging.BitmapImage
              ConvertDrawingImageToBitmapImage()
        {
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                drawingContext.DrawDrawing(drawingImage.Drawing);

            // The drawing's Width and Height are truncated to int for the pixel size.
            RenderTargetBitmap renderTargetBitmap =
              new RenderTargetBitmap(
                     (int)drawingImage.Width, (int)drawingImage.Height,
                     96, 96, System.Windows.Media.PixelFormats.Default);

            renderTargetBitmap.Render(drawingVisual);

            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the image does not depend on the
            // stream afterwards.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.StreamSource =
                        ConvertRenderTargetBitmapToMemoryStream(renderTargetBitmap);
            bitmapImage.EndInit();
            return bitmapImage;
        }

        private MemoryStream
             ConvertRenderTargetBitmapToMemoryStream(
                           RenderTargetBitmap renderTargetBitmap)
        {
            MemoryStream stream = new MemoryStream();
            BitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
            encoder.Save(stream);
            // Rewound so the BitmapImage decodes from the start of the PNG data.
            stream.Position = 0;
            return stream;
        }

        public RenderTargetBitmap
              ConvertDrawingImageToRenderTargetBitmap()
        {
            // Same rasterization as above, without the PNG round-trip.
            RenderTargetBitmap renderTargetBitmap =
              new RenderTargetBitmap((int)drawingImage.Width,
                   (int)drawingImage.Height,
                   96, 96, System.Windows.Media.PixelFormats.Default);

            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                drawingContext.DrawDrawing(drawingImage.Drawing);

            renderTargetBitmap.Render(drawingVisual);
            return renderTargetBitmap;
        }


    }
}
