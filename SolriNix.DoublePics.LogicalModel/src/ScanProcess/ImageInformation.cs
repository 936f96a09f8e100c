/*
 * Reads a frame's displayed size, pixel format and file-format name, and copies them onto an
 * ImageSlot. Create is the entry point. It returns null for a missing frame or for any failure
 * while reading, which it logs, so callers must handle a null result.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.StoreModel;
using SolriNix.Public.DoublePics.REST.Types;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.LogicalModel.ScanProcess
{
    public sealed class ImageInformation
    {
        public string Format { get; }
        public PixelFormat PixelFormat => (PixelFormat)pixelFormat;
        /// <summary>
        /// Boxed, so that the class (and the delayed slot data that calls it) loads where WPF
        /// imaging is missing, as under Mono.
        /// </summary>
        private readonly object pixelFormat;
        public int Height { get; }
        public int Width { get; }
        /// <summary>
        /// Not set by the constructor; it stays null until a caller sets it.
        /// </summary>
        public double? Offset { get; set; }

        /// <summary>
        /// Width and Height come from the frame after the orientation transform found in its
        /// metadata, so a quarter-turned frame reports them swapped. PixelFormat is read from the
        /// untransformed frame.
        /// </summary>
        private ImageInformation(BitmapFrame frame, string nullDecoderFallback)
        {
            ImageOrientation outOrientation = ImageOrientation.Normal;
var transform = ImageProcessor.GetDerotationTransformFromMetadata(frame, ref outOrientation);

BitmapSource corrected;

if (transform != null && transform.Children.Count > 0)
    corrected = new TransformedBitmap(frame, transform);
else
    corrected = frame;

this.Width  = corrected.PixelWidth;
this.Height = corrected.PixelHeight;


            pixelFormat = frame.Format;
            Format = GetFormatString(frame, nullDecoderFallback);
        }

        [CanBeNull]
        public static ImageInformation Create(BitmapFrame frame, string nullDecoderFallback)
        {
            if (frame == null)
                return null;
            try
            {
                return new ImageInformation(frame, nullDecoderFallback);
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "create ImageInformation");
                return null;
            }
        }

        public void UpdateImageInformation([NotNull]ImageSlot img)
        {
            img.Width = Width;
            img.Height = Height;
            // Narrowed to short for the slot.
            img.BitsPerPixel = (short)PixelFormat.BitsPerPixel;
            img.Format = Format;
            img.Offset   = Offset;
        }

        /// <summary>
        /// Tries these sources in order. First, the format name from the frame's metadata or the
        /// decoder's metadata; a read that throws is logged and skipped. Next, with no decoder, the
        /// caller's fallback or a marker. Next, with no codec info, a marker holding the decoder's
        /// text. Last, the codec's friendly name or its container format identifier.
        /// </summary>
        private static string GetFormatString([NotNull]BitmapFrame frame, string nullDecoderFallback)
        {
            var meta = frame.Metadata as BitmapMetadata ?? frame.Decoder?.Metadata;

            if (meta != null)
            {
                try
                {
                    return meta.Format;
                }
                catch (Exception ex)
                {
                    logger.Info(ex, "BitmapMetadata.Format failed!");
                }
            }


            if (frame.Decoder == null)
            {
                return nullDecoderFallback.NullIfEmpty()
                    ?? "!NO DECODER!";
            }
            if (frame.Decoder.CodecInfo == null)
                return "!" + frame.Decoder;
            return frame.Decoder.CodecInfo.FriendlyName.NullIfEmpty()
                ?? frame.Decoder.CodecInfo.ContainerFormat.ToString();
        }
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
