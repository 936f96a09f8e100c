/*
 * Probes a stream for an image the platform imaging decoders can read and, if one is found,
 * returns an extractor that later yields its frames one by one. Probe records the stream position
 * and a decoder's frame count. ExtractFrames seeks back to that position, decodes again and
 * streams the frames. Multi-frame GIFs go through ComposeGif, which redraws each frame onto a
 * full-size canvas so partial frames become complete pictures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.LogicalModel.ScanProcess;
using SolriNix.VirtualFileSystem;
using NLog;

namespace SolriNix.DoublePics.AppState.ScanProcess {
	internal sealed class ImageFileImageExtractor : IImageExtractor {
		internal const int DecoderVersion = 5;
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Pairs a frame to hand out with the decoded frame it came from; OriginalFrame is null
		/// when the composed picture merges more than one GIF frame.
		/// </summary>
		internal struct ComposedFrameInfo {
			public readonly BitmapFrame ComposedFrame;

			public readonly BitmapFrame OriginalFrame;
			public ComposedFrameInfo(BitmapFrame composedFrame, BitmapFrame originalFrame) {
				ComposedFrame = composedFrame;
				OriginalFrame = originalFrame;
			}
			public static ComposedFrameInfo CreateUncomposed(BitmapFrame frame) => new ComposedFrameInfo(frame, frame);
		}

		/// <summary>
		/// One GIF frame with its placement on the canvas, read from the frame's image descriptor,
		/// linked to the following frame so composition can look one frame ahead.
		/// </summary>
		private sealed class GifFrameInfo {
			public readonly BitmapFrame Frame;
			public readonly Rect Rect;
			public readonly BitmapMetadata Metadata;
			public readonly GifFrameInfo Next;
			public GifFrameInfo(BitmapFrame frame, GifFrameInfo next) {
				var mdata = (BitmapMetadata)frame.Metadata;
				var mdataImgdesc = (BitmapMetadata)mdata.GetQuery("/imgdesc");
				var rect = new Rect((ushort)mdataImgdesc.GetQuery("/Left"),
									(ushort)mdataImgdesc.GetQuery("/Top"),
									(ushort)mdataImgdesc.GetQuery("/Width"),
									(ushort)mdataImgdesc.GetQuery("/Height"));
				Frame = frame;
				Rect = rect;
				Metadata = mdata;
				Next = next;
			}
		}

		private readonly long streamOffset;
		private readonly string fileFormat;
		private bool allFramesExtracted;

		private ImageFileImageExtractor(BitmapDecoder decoder, long streamOffset) {
			this.streamOffset = streamOffset;
			// ReSharper disable once UseStringInterpolation
			fileFormat = "WIC: " + (decoder.CodecInfo?.FriendlyName?.NullIfEmpty() ?? "?");
			// Counted from the probing decoder; ExtractFrames sets HighestFrameNumber again from
			// its own decoder.
			ExpectedHighestFrameNumber = decoder.Frames.Count - 1;
		}

		string IImageExtractor.Fileformat => fileFormat;
		bool IImageExtractor.CreateExternalImageFrameCache => false;
		bool IImageExtractor.AllFramesExtracted => allFramesExtracted;
		int IImageExtractor.DecoderVersion => DecoderVersion;
		public int ExpectedHighestFrameNumber { get; }
		public int HighestFrameNumber { get; private set; }

		/// <summary>
		/// Returns null when the stream decodes to zero frames or when decoding fails with one of
		/// the two COM error codes the SwallowProbeException overloads accept; any other exception
		/// reaches the caller.
		/// </summary>
		public static IImageExtractor Probe([JetBrains.Annotations.NotNull] Stream stream) {
			if (stream == null) {
				throw new ArgumentNullException(nameof(stream));
			}
			BitmapDecoder decoder;
			// Saved so ExtractFrames can seek back here later, because the decoder built here is
			// not kept.
			var offset = stream.Position;
			try {
				decoder = CreateDecoder(stream);
				if (decoder == null) {
					throw new NullReferenceException("CreateDecoder returned null!");
				}
				if (decoder.Frames.Count == 0) {
					return null;
				}
			}
			catch (NotSupportedException ex) when (SwallowProbeException(ex)) {
				return null;
			}
			catch (FileFormatException ex) when (SwallowProbeException(ex)) {
				return null;
			}
			return new ImageFileImageExtractor(decoder, offset);
		}

		IEnumerable<ExtractedFrameInfo> IImageExtractor.ExtractFrames(StreamWithVfsSource stream, SceneDetectionService sds, ProgressCallback progressCallback, System.Threading.CancellationToken cancellationToken) {
			// Cleared first and set only after the loop finishes, so a cancelled run or an
			// enumeration the caller stops early leaves it false.
			allFramesExtracted = false;
			stream.Position = streamOffset;
			BitmapDecoder decoder = CreateDecoder(stream);
			int total = decoder.Frames.Count;
			HighestFrameNumber = total - 1;
			// Only GIFs with more than one frame are composed; a single GIF frame or any other
			// format is passed on as it was decoded.
			IEnumerable<ComposedFrameInfo> frames =
				decoder is GifBitmapDecoder && decoder.Frames.Count > 1
				? ComposeGif((GifBitmapDecoder)decoder)
				: decoder.Frames.Select(ComposedFrameInfo.CreateUncomposed);
			int index = 0;
			foreach (var frame in frames) {
				if (cancellationToken.IsCancellationRequested) {
					yield break;
				}
				// Progress is reported only for multi-frame files, as (index + 1) / total; for
				// example, the 3rd frame of 4 reports 0.75.
				if (total > 1) {
					progressCallback?.Invoke((double)(index + 1) / total, null);
				}
				// Merged GIF frames have no original frame, so their image information comes from
				// the composed canvas.
				var imageInfo = ImageInformation.Create(frame.OriginalFrame ?? frame.ComposedFrame, "16M-gif");
				if (frame.OriginalFrame != null && index == 0) {
					if (frame.OriginalFrame.PixelWidth != frame.ComposedFrame.PixelWidth
						|| frame.OriginalFrame.PixelHeight != frame.ComposedFrame.PixelHeight) {
						logger.Trace("{0} != {1}", frame.ComposedFrame, frame.OriginalFrame);
					}
				}
				yield return new ExtractedFrameInfo(frame.ComposedFrame, index, imageInfo);
				index++;
			}
			allFramesExtracted = true;
		}

		/// <summary>
		/// Each output frame is the previous canvas with the current frame drawn at its descriptor
		/// rectangle, sized to the logical screen width and height at 96 dpi. The starting canvas
		/// is plain gray.
		/// </summary>
		internal static IEnumerable<ComposedFrameInfo> ComposeGif(GifBitmapDecoder decoder) {
			var mdata = (BitmapMetadata)decoder.Metadata.GetQuery("/logscrdesc");
			var width = (ushort)mdata.GetQuery("/Width");
			var height = (ushort)mdata.GetQuery("/Height");
			var hasGlobalColorTable = (bool)mdata.GetQuery("/GlobalColorTableFlag");

			int delay;
			DrawingVisual dv = new DrawingVisual();
			using (DrawingContext dc = dv.RenderOpen()) {
				dc.DrawRectangle(Brushes.Gray, null, new Rect(0, 0, width, height));
			}
			RenderTargetBitmap emptyFrame = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Default);
			emptyFrame.Render(dv);
			BitmapSource lastFrame = emptyFrame;

			delay = 0;
			foreach (var frameInfo in GetGifFrames(decoder)) {
				dv = new DrawingVisual();
				using (DrawingContext dc = dv.RenderOpen()) {
					dc.DrawImage(ImageProcessor.EnsureWritable(lastFrame), new Rect(0, 0, width, height));
					dc.DrawImage(ImageProcessor.EnsureWritable(frameInfo.Frame), frameInfo.Rect);
				}
				RenderTargetBitmap newFrame = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Default);
				newFrame.Render(dv);

				var gce = (BitmapMetadata)frameInfo.Metadata.GetQuery("/grctlext");
				var disposal = (byte)0;
				if (gce != null) {
					// The GIF delay is stored in hundredths of a second, so a value of 5 gives 50
					// ms.
					var frameDelay = new TimeSpan(0, 0, 0, 0, ((ushort)gce.GetQuery("/Delay")) * 10);
					disposal = (byte)gce.GetQuery("/Disposal");
					// A frame with zero delay and disposal 1 whose next frame does not cover the
					// whole canvas is not yielded; it stays on the canvas and delay counts it. For
					// example, frames A (delay 0) and B (smaller than the canvas) produce one
					// output of A with B on top, and its OriginalFrame is null.
					if (frameDelay.Ticks == 0 && disposal == 1 && frameInfo.Next != null) {
						/* 1x1 empty GIF image */
						if (frameInfo.Next.Rect.Width < width || frameInfo.Next.Rect.Height < height) {
							lastFrame = newFrame;
							delay++;
							continue;
						}
					}
				}

				yield return new ComposedFrameInfo(BitmapFrame.Create(newFrame), delay == 0 ? frameInfo.Frame : null);
				delay = 0;

				// Disposal 2 resets the canvas to the gray start and disposal 3 keeps the canvas
				// from before this frame. Any other value, or a frame without a control extension,
				// keeps the result.
				if (gce != null) {
					if (disposal == 2) {
						lastFrame = emptyFrame;
					}
					else if (disposal != 3){
						lastFrame = newFrame;
					}
				}
				else {
					lastFrame = newFrame;
				}
			}
		}

		/// <summary>
		/// Accepts only a COM inner exception with this exact error code; every other case is
		/// rethrown by Probe.
		/// </summary>
		private static bool SwallowProbeException(FileFormatException ex) {
			var inner = ex.InnerException as COMException;
			return inner?.ErrorCode == -2003292409;
		}

		private static bool SwallowProbeException(NotSupportedException ex) {
			var inner = ex.InnerException as COMException;
			return inner?.ErrorCode == -2003292336;
		}

		/// <summary>
		/// Built from the last frame back to the first so each entry can be given its already-built
		/// successor; the last frame's Next is null.
		/// </summary>
		private static GifFrameInfo[] GetGifFrames(GifBitmapDecoder decoder) {
			var result = new GifFrameInfo[decoder.Frames.Count];
			GifFrameInfo next = null;
			for (int i = result.Length - 1; i >= 0; i--) {
				var frame = decoder.Frames[i];
				result[i] = next = new GifFrameInfo(frame, next);
			}
			return result;
		}

		/// <summary>
		/// OnLoad caches the decoded image in memory when it is loaded, and color profiles are
		/// ignored.
		/// </summary>
		[DebuggerStepThrough]
		private static BitmapDecoder CreateDecoder(Stream stream) =>
			BitmapDecoder.Create(stream,
								BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
								BitmapCacheOption.OnLoad);
	}
}
