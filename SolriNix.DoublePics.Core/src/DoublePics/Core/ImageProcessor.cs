/*
 * WPF imaging helpers for decoded pictures: the turn a frame's metadata records (EXIF orientation,
 * in the JPEG/TIFF directory or as XMP) and the transform that undoes it, conversion from the
 * frame's embedded colour profile to sRGB, and writable copies in the pixel format the program
 * works with. Not a part, so that MEF's scan of this assembly (under Mono, without WPF) skips it.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SolriNix.Public.DoublePics.REST.Types;

namespace SolriNix.DoublePics.Core
{
    [CLSCompliant(false)]
    [PartNotDiscoverable]
    public static class ImageProcessor
    {
        public static readonly PixelFormat ExpectedPixelFormat = PixelFormats.Bgra32;

        /// <summary>
        /// Where the EXIF orientation tag (274) lies in the metadata of JPEG, of TIFF-like formats
        /// and in XMP.
        /// </summary>
        private static readonly string[] orientationQueries = { "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}", "/xmp/tiff:Orientation" };

        /// <summary>
        /// EXIF 6 (the picture must be turned a quarter clockwise to stand upright) gives Rotate90,
        /// 3 gives Rotate180 and 8 Rotate270; mirrored values count as their turn alone. Normal
        /// when the metadata records no orientation.
        /// </summary>
        public static ImageOrientation GetImageOrientationFromMetadata(BitmapMetadata metadata)
        {
            return TryGetOrientation(metadata) ?? ImageOrientation.Normal;
        }

        /// <summary>
        /// The transform that turns the frame upright; empty when the frame records no turn, in
        /// which case orientation keeps the value passed in.
        /// </summary>
        public static TransformGroup GetDerotationTransformFromMetadata(BitmapFrame frame, ref ImageOrientation orientation)
        {
            var result = new TransformGroup();
            var found = TryGetOrientation(frame.Metadata as BitmapMetadata);
            if (found == null)
                return result;

            orientation = found.Value;
            var angle = found == ImageOrientation.Rotate90 ? 90 : found == ImageOrientation.Rotate180 ? 180 : found == ImageOrientation.Rotate270 ? 270 : 0;
            if (angle != 0)
                result.Children.Add(new RotateTransform(angle));
            return result;
        }

        /// <summary>
        /// Null when the frame's format keeps no colour profiles.
        /// </summary>
        public static ReadOnlyCollection<ColorContext> TryGetColorContexts(BitmapFrame frame)
        {
            try
            {
                return frame.ColorContexts;
            }
            catch (NotSupportedException)
            {
                return null;
            }
        }

        /// <summary>
        /// Converts source from the first colour profile of frame to sRGB; without a profile it is
        /// returned as it is.
        /// </summary>
        public static BitmapSource PreApplyColorContext(BitmapSource source, BitmapFrame frame)
        {
            var contexts = TryGetColorContexts(frame);
            if (contexts == null || contexts.Count == 0)
                return source;
            return new ColorConvertedBitmap(source, contexts[0], new ColorContext(PixelFormats.Bgra32), ExpectedPixelFormat);
        }

        /// <summary>
        /// A writable copy in ExpectedPixelFormat, converting the format first where it differs.
        /// </summary>
        public static WriteableBitmap CreateWritableBitmapFromPossiblyColorConvertedBitmap(BitmapSource source)
        {
            return new WriteableBitmap(source.Format == ExpectedPixelFormat ? source : new FormatConvertedBitmap(source, ExpectedPixelFormat, null, 0));
        }

        /// <summary>
        /// The source itself when it is writable already, else a writable copy of it.
        /// </summary>
        public static WriteableBitmap EnsureWritable(BitmapSource source)
        {
            return source as WriteableBitmap ?? new WriteableBitmap(source);
        }

        private static ImageOrientation? TryGetOrientation(BitmapMetadata metadata)
        {
            if (metadata == null)
                return null;
            foreach (var query in orientationQueries)
            {
                object value;
                try
                {
                    value = metadata.ContainsQuery(query) ? metadata.GetQuery(query) : null;
                }
                catch (NotSupportedException)
                {
                    // the format has no such metadata block
                    continue;
                }

                switch (value == null ? 0 : Convert.ToInt32(value))
                {
                    case 1:
                    case 2:
                        return ImageOrientation.Rotate0;
                    case 3:
                    case 4:
                        return ImageOrientation.Rotate180;
                    case 5:
                    case 6:
                        return ImageOrientation.Rotate90;
                    case 7:
                    case 8:
                        return ImageOrientation.Rotate270;
                }
            }

            return null;
        }
    }
}
