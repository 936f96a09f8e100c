/*
 * The per-file step a scan worker runs for a file with a frame extractor (probed and hashed
 * before it was queued). Every extracted frame gets its slot (created on first sight), then each
 * pattern of the run whose usage bit the slot lacks is computed from the frame's pixels and stored;
 * a pattern that fails is recorded as the slot's pattern error. A frame file found by RegEx movie
 * detection is recorded as the slot's external frame at its relative path, with the MD5 of its
 * file. Otherwise, unless the scan skips it, a video's encoded frame is cached as an external frame
 * under its MD5, which also becomes the slot's fast preview. The slot data and metadata go into
 * the folder's delayed changes, the run counts the frame, and at the end frames beyond the last one
 * extracted are trimmed. A cancel returns false with result code 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel.ScanProcess;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.AppState.ScanProcess {
	internal sealed partial class FileProcessingData {
		internal bool ProcessFile(SceneDetectionService sds, CancellationToken cancellationToken, out int resultCode, out ScanErrorSource errorSource) {
			resultCode = 0;
			errorSource = ScanErrorSource.Extracting;
			if (TriggerCancelRequest || cancellationToken.IsCancellationRequested || Extractor == null || Stream == null) {
				return false;
			}

			var runContext = Folder.ScanRunContext;
			var scanItem = Folder.ScanItem;
			int highestFrameIndex = -1;
			Stream.Position = 0;
			foreach (var frame in Extractor.ExtractFrames(Stream, sds, SetProgress, cancellationToken)) {
				if (TriggerCancelRequest || cancellationToken.IsCancellationRequested) {
					return false;
				}
				int index = ForcedMovieFrameIndex > 0 ? ForcedMovieFrameIndex : frame.FrameIndex;
				long slotNumber = Folder.GetOrCreateSlotNumber(File, index, out bool isNew, out long? thumbSlotNumber);
				long usageBits = isNew ? 0 : File.GetUsageBits(index);

				errorSource = ScanErrorSource.Pattern;
				Dictionary<Pattern, Tuple<Exception, ScanErrorSource>> errors = null;
				Pixel[] pixels = null;
				int width = 0, height = 0;
				foreach (var pattern in runContext.Patterns) {
					long bit = (long) pattern.Key.BitMask;
					var handler = pattern.Value.Handler as IPixelPatternHandler;
					if ((usageBits & bit) != 0 || handler == null) {
						continue;
					}
					try {
						if (pixels == null) {
							pixels = GetPixels(frame.Frame, out width, out height);
						}
						handler.StorePattern(slotNumber, pixels, width, height);
						usageBits |= bit;
					} catch (Exception ex) {
						(errors ?? (errors = new Dictionary<Pattern, Tuple<Exception, ScanErrorSource>>()))[pattern.Key] = Tuple.Create(ex, ScanErrorSource.Pattern);
					}
				}

				Guid? fastPreviewMd5 = null;
				if (ExternalRelativePath != null) {
					// a frame file of the movie frame subfolder (RegEx movie detection) is the external frame itself
					Folder.SetFileExternalImageFrame(File, slotNumber, ExternalRelativePath, Stream.Length, indexMd5);
				} else if (Extractor.CreateExternalImageFrameCache && !scanItem.SkipExternalImageFrameCache) {
					using (var frameStream = new MemoryStream()) {
						var encoder = new WmpBitmapEncoder();
						encoder.Frames.Add(frame.Frame);
						encoder.Save(frameStream);
						byte[] md5;
						using (var hasher = MD5.Create()) {
							md5 = hasher.ComputeHash(frameStream.ToArray());
						}
						frameStream.Position = 0;
						var relativePath = TryStoreExternalFrame(frameStream, index, md5);
						if (relativePath != null) {
							Folder.SetFileExternalImageFrame(File, slotNumber, relativePath, frameStream.Length, md5);
							fastPreviewMd5 = new Guid(md5);
						}
					}
				}

				Folder.SetFileSlotData(File, slotNumber, frame.Info, usageBits, fastPreviewMd5, thumbSlotNumber, errors);
				Folder.SetFileImageMetadata(File, slotNumber, MetadataInfo.TryCreate(frame.Frame));
				runContext.IncrementFramesExtracted();
				highestFrameIndex = Math.Max(highestFrameIndex, index);
			}

			if (TriggerCancelRequest || cancellationToken.IsCancellationRequested) {
				return false;
			}
			Folder.FileTrimOldFrames(File, highestFrameIndex, Extractor.AllFramesExtracted, Extractor.DecoderVersion);
			return true;
		}

		/// <summary>
		/// The frame's pixels as 32-bit BGRA, row by row.
		/// </summary>
		private static Pixel[] GetPixels(BitmapSource frame, out int width, out int height) {
			var source = frame.Format == PixelFormats.Bgra32 ? frame : new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
			width = source.PixelWidth;
			height = source.PixelHeight;
			var values = new uint[width * height];
			source.CopyPixels(values, width * 4, 0);
			var pixels = new Pixel[values.Length];
			for (int i = 0; i < values.Length; i++) {
				pixels[i].Value = values[i];
			}
			return pixels;
		}
	}
}
