/*
 * Renders WPF visuals into PNG byte arrays at a chosen resolution and centers a drawing on a
 * filled background. It also searches a list of scale measures for the first one at which a
 * painted drawing fits a given area, optionally turned a quarter turn. Rendering sizes the bitmap
 * from the visual's content bounds, scaled by the target DPI over the 96 DPI WPF unit. It then
 * passes the bitmap to the PNG encoder overload. The unit helpers convert millimetres and
 * centimetres to WPF pixels and drive the fitting search, and the device-pixel conversion reads
 * the DPI actually applied to a displayed visual.
 */
namespace SolriNix.WPF.Controls {
    using System;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using NLog;

    public static class ImageTools {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Device-independent pixels per inch in WPF; every unit conversion and scale factor here
        /// is relative to it.
        /// </summary>
        public const double WpfDpi = 96.0;

        public static byte[] CreatePngBitmapByteArray(Visual visual, double targetDpi) {
            return CreatePngBitmapByteArray(visual, targetDpi, PixelFormats.Default);
        }

        public static byte[] CreatePngBitmapByteArray(Visual visual, double targetDpi, PixelFormat pixelFormat) {
            // Example: targetDpi 300 gives 3.125, so content bounds of 100x50 become a 313x157
            // pixel bitmap after rounding up below.
            var scaleFactor = targetDpi / WpfDpi;
            Rect rect = VisualTreeHelper.GetContentBounds(visual);
            int width = (int)Math.Ceiling(rect.Width * scaleFactor);
            int height = (int)Math.Ceiling(rect.Height * scaleFactor);

            // The bitmap carries targetDpi so it keeps the visual's physical size while holding
            // more pixels.
            var bitmap = new RenderTargetBitmap(width, height, targetDpi, targetDpi, pixelFormat);
            bitmap.Render(visual);
            return CreatePngBitmapByteArray(bitmap);
        }

        public static byte[] CreatePngBitmapByteArray(BitmapSource bitmap) {
            byte[] pngBitmap;
            // Writes a single-frame, non-interlaced PNG into memory and returns a copy of its
            // bytes; the stream is disposed after copying.
            var encoder = new PngBitmapEncoder {Interlace = PngInterlaceOption.Off};
            BitmapFrame outputFrame = BitmapFrame.Create(bitmap);
            encoder.Frames.Add(outputFrame);
            using (var stream = new MemoryStream()) {
                encoder.Save(stream);
                pngBitmap = stream.ToArray();
            }
            return pngBitmap;
        }

        public static DrawingVisual CreateCenteredVisual(Drawing drawing, double width, double height) {
            return CreateCenteredVisual(drawing, width, height, Brushes.White);
        }

        public static DrawingVisual CreateCenteredVisual(Drawing drawing, double width, double height, SolidColorBrush brush) {
            var visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen()) {
                context.DrawRectangle(brush, null, new Rect(0, 0, width, height));
                // Shifts the drawing so the center of its bounds lands on the area's center; e.g.
                // width 200 with bounds Left 10 and Width 100 gives an X offset of 40, placing the
                // drawing from 50 to 150.
                var transform = new TranslateTransform((width - drawing.Bounds.Width)/2 - drawing.Bounds.Left, (height - drawing.Bounds.Height)/2 - drawing.Bounds.Top);
                context.PushTransform(transform);
                try {
                    context.DrawDrawing(drawing);
                }
                finally {
                    // Popped in finally so the pushed transform stays balanced even if drawing
                    // throws.
                    context.Pop();
                }
            }
            return visual;
        }

        /// <summary>
        /// Tries each measure in the order OrderBySelf yields and returns true at the first one
        /// whose painting fits within maxWidth by maxHeight. When rotation is allowed, a painting
        /// that fits with width and height swapped also counts, and it is then repainted turned 90
        /// degrees. On false, finalMeasure holds the last measure tried and drawingGroup holds its
        /// unrotated painting; with no measures finalMeasure stays -1.
        /// </summary>
        public static bool FitWithFixedMeasures(DrawingGroup drawingGroup, MeasuredPaintHandler paintHandler, double maxWidth, double maxHeight, ScaleFitRotation rotation, System.Collections.Generic.IEnumerable<decimal> measures, out decimal finalMeasure) {
            var fits = false;
            finalMeasure = decimal.MinusOne;
            foreach (var dm in measures.OrderBySelf()) {
                finalMeasure = dm;
                // One unit of painted content becomes 1/dm millimetres; e.g. dm 2 gives 0.5 mm,
                // about 1.89 pixels per unit.
                var toPixel = MillimeterToPixel(decimal.ToDouble(decimal.One/dm));
                var scaleTransform = new ScaleTransform(toPixel, toPixel);
                // Opening the group replaces its previous contents, so each attempt measures only
                // its own painting.
                using (DrawingContext dc = drawingGroup.Open()) {
                    dc.PushTransform(scaleTransform);
                    paintHandler(dc, dm, false);
                    dc.Pop();
                }
                if (drawingGroup.Bounds.Width <= maxWidth && drawingGroup.Bounds.Height <= maxHeight) {
                    fits = true;
                    break;
                }
                if (rotation != ScaleFitRotation.None && drawingGroup.Bounds.Width <= maxHeight && drawingGroup.Bounds.Height <= maxWidth) {
                    var tg = new TransformGroup();
                    tg.Children.Add(scaleTransform);
                    // Scale comes first in the group and the rotation second; the true passed to
                    // the handler tells it the output is rotated.
                    tg.Children.Add(new RotateTransform(rotation == ScaleFitRotation.Clockwise ? 90 : -90));
                    using (DrawingContext dc = drawingGroup.Open()) {
                        dc.PushTransform(tg);
                        paintHandler(dc, dm, true);
                        dc.Pop();
                    }
                    fits = true;
                    break;
                }
            }
            return fits;
        }

        public static bool FitWithFixedMeasures(DrawingGroup drawingGroup, MeasuredPaintHandler paintHandler, FrameworkElement maxSize, ScaleFitRotation rotation, System.Collections.Generic.IEnumerable<decimal> measures, out decimal finalMeasure) {
            // Uses the element's current rendered size, which is zero before layout has run.
            return FitWithFixedMeasures(drawingGroup, paintHandler, maxSize.ActualWidth, maxSize.ActualHeight, rotation, measures, out finalMeasure);
        }

        public static double MillimeterToPixel(double millimeter) {
            // 25.4 millimetres per inch; e.g. 10 mm gives about 37.8 pixels.
            return millimeter*WpfDpi/25.4;
        }

        public static double CentimeterToPixel(double centimeter) {
            // 2.54 centimetres per inch, so 1 cm likewise gives about 37.8 pixels.
            return centimeter*WpfDpi/2.54;
        }

        public static Size ConvertToDevicePixels(Size input, Visual scope, bool accountForParentTransforms) {
            Double dpiX;
            Double dpiY;
            return ConvertToDevicePixels(input, scope, accountForParentTransforms, out dpiX, out dpiY);
        }

        public static Size ConvertToDevicePixels(Size input, Visual scope, bool accountForParentTransforms, out Double dpiX, out Double dpiY) {
            // A visual not connected to a presentation source has no device transform, so the
            // input is returned unchanged and 96 DPI is reported.
            var presentationSource = PresentationSource.FromVisual(scope);
            if (presentationSource == null || presentationSource.CompositionTarget == null) {
                dpiX = WpfDpi;
                dpiY = WpfDpi;
                return input;
            }
            var devicePxForWpfPx = presentationSource.CompositionTarget.TransformToDevice;
            // Multiplying as a vector applies scale and rotation but no translation; e.g. at 120
            // DPI the matrix scales by 1.25, so 100x100 becomes 125x125.
            var resultVector = (Vector)input*devicePxForWpfPx;

            if (accountForParentTransforms) {
                // Only affine transforms to the root come back as MatrixTransform; transforms of
                // other kinds are left out of the result.
                var rootTransform = scope.TransformToVisual(presentationSource.RootVisual) as MatrixTransform;
                if (rootTransform != null) {
                    resultVector *= rootTransform.Matrix;
                }
            }

            Size result = (Size)resultVector;
            // Effective DPI is the scale ratio times 96, which gives 120 in the example above; a
            // zero input dimension yields NaN or infinity for that axis.
            dpiX = result.Width/input.Width*WpfDpi;
            dpiY = result.Height/input.Height*WpfDpi;
            return result;
        }
    }
}
