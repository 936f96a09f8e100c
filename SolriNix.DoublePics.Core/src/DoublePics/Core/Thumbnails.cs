/*
 * Thumbnails of pattern handlers for the WPF side: the kind that counts as a standard thumbnail,
 * and the bitmap of a slot's thumbnail. The bitmap is built from the handler's thumbnail pixels,
 * so handlers themselves never touch WPF types; null when the handler keeps no thumbnail. Not a
 * part, so that MEF's scan of this assembly (under Mono, without WPF) does not read GetThumbnail.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolriNix.DoublePics.Core
{
    [CLSCompliant(false)]
    [PartNotDiscoverable]
    public static class Thumbnails
    {
        public const PatternHandlerThumbnailKind Standard = PatternHandlerThumbnailKind.Standard;

        public static BitmapSource GetThumbnail(this IPatternHandler handler, long slotNumber)
        {
            var pixelHandler = handler as IPixelPatternHandler;
            var width = 0;
            var pixels = pixelHandler?.GetThumbnailPixels(slotNumber, out width);
            if (pixels == null)
                return null;

            // Pixel.Value reads as 0xAARRGGBB, which lies in memory as Bgra32.
            var bitmap = BitmapSource.Create(width, pixels.Length / width, 96, 96, PixelFormats.Bgra32, null, pixels.Select(p => p.Value).ToArray(), width * 4);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
