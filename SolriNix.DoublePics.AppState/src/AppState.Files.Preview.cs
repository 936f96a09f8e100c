/*
 * Decodes multi-frame images on a background task and holds the observable preview state of one
 * file. MultiImageDecodeHelper starts decoding as soon as it is constructed. Each frame is
 * published through its own TaskCompletionSource, so a reader blocks only until that particular
 * frame is ready. PreviewImageInfo exposes decode size, thumbnail, image, source file, orientation
 * and refresh flags as change-notifying properties. PreviewLoadOptions carries over the previously
 * shown image, or a deskewed pattern thumbnail, so a new info object has something to display at
 * once. FilterException sorts loading errors into ignored, warning or real failures.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.DoublePics;
using SolriNix.DoublePics.AppState.Brightness;
using SolriNix.DoublePics.AppState.Files;
using SolriNix.DoublePics.AppState.Native;
using SolriNix.DoublePics.AppState.Properties;
using SolriNix.DoublePics.AppState.ScanProcess;
using SolriNix.DoublePics.CorePatterns;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.EF.Tools46;
using SolriNix.Public.DoublePics.REST.Types;
using SolriNix.VirtualFileSystem;
using JetBrains.Annotations;
using NLog;
using static SolriNix.Common.PureNotifyPropertyChangedBase;
using static SolriNix.Common.PureNotifyPropertyChangedBaseExtensions;
using static SolriNix.DoublePics.ImageCommon;

namespace SolriNix.DoublePics.AppState
{
	internal sealed class MultiImageDecodeHelper : FileInformationBase.INonGarbageHelper
	{
		static readonly Logger logger = LogManager.GetCurrentClassLogger();

		readonly IImageExtractor decoder;
		readonly StreamWithVfsSource strm;
		/// <summary>
		/// One completion source per expected frame, indexed by frame number.
		/// </summary>
		readonly TaskCompletionSource<ExtractedFrameInfo>[] frames;

		public MultiImageDecodeHelper(IImageExtractor decoder, StreamWithVfsSource strm)
		{
			this.decoder = decoder;
			this.strm = strm;
			// The array is sized for frames 0 through ExpectedHighestFrameNumber, so a highest
			// frame number of 3 gives 4 slots.
			frames = new TaskCompletionSource<ExtractedFrameInfo>[decoder.ExpectedHighestFrameNumber + 1];
			for (var index = 0; index < frames.Length; index++)
			{
				frames[index] = new TaskCompletionSource<ExtractedFrameInfo>();
			}

			logger.Trace("Creating task for decoding {0} frames of {1}", FrameCount, strm.Source);
			// Decoding is started without being awaited, so the constructor returns at once and
			// the task alone disposes the stream.
			Task.Run(() => TaskProc());
		}

		/// <summary>
		/// Always true, because TaskProc disposes the stream when decoding ends.
		/// </summary>
		public bool HasTakenOverStreamOwnership => true;
		public int FrameCount => frames.Length;

		/// <summary>
		/// Blocks the caller until this frame is decoded; if decoding failed at or before this
		/// frame, Result throws an AggregateException wrapping that error.
		/// </summary>
		public ExtractedFrameInfo this[int index] => frames[index].Task.Result;

		private void TaskProc()
		{
			var sw = Stopwatch.StartNew();
			var index = 0;
			using (strm)
			{
				try
				{
					foreach (var frame in decoder.ExtractFrames(strm, null, null, CancellationToken.None))
					{
						// WPF only lets a bitmap created on this pool thread be used on other
						// threads, such as the UI thread, once it is frozen.
						frame.Frame.Freeze();
						frames[index++].SetResult(frame);
					}
					if (index < frames.Length)
						throw new InvalidDataException($"Decoder yielded only {index} of {frames.Length} expected frames.");
				}
				catch (Exception ex)
				{
					//mark remaining tasks as failed:
					for (int i = index; i < frames.Length; i++)
					{
						// Frames already published keep their results, and every frame from the
						// failing index onward reports the same exception.
						frames[i].SetException(ex);
					}
				}
				finally
				{
					// Runs even after a failure and logs how many frames were actually published;
					// the using block disposes the stream afterwards.
					logger.Debug("async-decoded {0} of {1} frames in {2:n1} ms to cache of {3}", index, FrameCount,
						sw.Elapsed.TotalMilliseconds, strm.Source);
				}
			}
		}
	}


	public sealed class PreviewImageInfo : GarbageCollectableDataHolder
	{
		/// <summary>
		/// Seeds a new PreviewImageInfo so it does not start out blank.
		/// </summary>
		internal struct PreviewLoadOptions
		{
			public readonly BitmapSource PreviousImage;
			public readonly bool ImageIsQuickPreview;
			public readonly double DecodeWidth, DecodeHeight;
			public readonly double DpiX, DpiY;

			public PreviewLoadOptions(
				PreviewImageInfo currentInfo,
				WeakReference<GarbageCollectableDataHolder<BitmapSource>> patternThumb,
				double decodeWidth, double decodeHeight,
				double dpiX, double dpiY,
				FileInformationBase caller)
			{
				PreviousImage = currentInfo?.Image;
				// With no current info, there is nothing to carry over and the image is not a
				// quick preview.
				ImageIsQuickPreview = currentInfo?.ImageIsQuickPreview ?? false;
				DecodeWidth = decodeWidth;
				DecodeHeight = decodeHeight;
				DpiX = dpiX;
				DpiY = dpiY;

				// The fallback applies only when there is no previous image and the weakly held
				// pattern thumbnail is still alive and has a value; the caller deskews it, and the
				// result is marked as a quick preview.
				if (PreviousImage == null && patternThumb.TryGetTarget(out var thumb) && thumb.Value != null)
				{
					PreviousImage = caller.DeskewPatternThumb(thumb.Value);
					ImageIsQuickPreview = true;
				}
			}
		}

		private double decodeWidth;
		private double decodeHeight;
		private BitmapSource thumb;
		private BitmapSource image;
		private PreviewImageSource source;
		private ImageOrientation orientation;
		private IVfsFile sourceFile;
		private bool imageIsQuickPreview;
		private bool sourceFileIsOriginalSource;
		private System.Drawing.Size? fullImageSize;
		private bool sourceFileExisted;
		private bool willRefreshSoon;

		internal PreviewImageInfo(FileInformationBase target, PreviewLoadOptions options, PreviewImageSource? forcedSource = null)
		{
			Target = target;
			decodeWidth = options.DecodeWidth;
			decodeHeight = options.DecodeHeight;
			image = options.PreviousImage;
			imageIsQuickPreview = options.ImageIsQuickPreview;
			DpiX = options.DpiX;
			DpiY = options.DpiY;
			// A null forcedSource leaves Source at the enum's default value.
			source = forcedSource.GetValueOrDefault();
		}

		internal double DpiX {get;}
		internal double DpiY {get;}

		internal object NonGarbageHelper { get; set; }

		/// <summary>
		/// Source is set before Thumbnail, so listeners reacting to the Thumbnail change already
		/// see the matching Source.
		/// </summary>
		internal void SetThumbnail(PreviewImageSource thumbSource, BitmapSource frame)
		{
			Source = thumbSource;
			Thumbnail = frame;
		}

		internal void SetImage(BitmapSource newImage, bool isQuickPreview)
		{
			Image = newImage;
			ImageIsQuickPreview = isQuickPreview;
		}

		internal void SetSourceFile(IVfsFile file, bool isOriginalSource, bool fileExists)
		{
			SourceFile = file;
			SourceFileIsOriginalSource = isOriginalSource;
			SourceFileExisted = fileExists;
		}

		/// <summary>
		/// HasDecodeSize is computed and has no setter, so its change must be announced explicitly
		/// after both dimensions are updated.
		/// </summary>
		internal void UpdateDecodeSize(double width, double height)
		{
			DecodeWidth = width;
			DecodeHeight = height;
			this.OnPropertyChanged(HasDecodeSizeProp);
		}

		/// <summary>
		/// Missing files or directories yield null, and other I/O or access errors are downgraded
		/// to WarningException. FileNotFoundException and DirectoryNotFoundException derive from
		/// IOException, so they must be tested before it.
		/// </summary>
		protected override Exception FilterException(Exception ex)
		{
			switch (ex)
			{
				case FileNotFoundException _:
				case DirectoryNotFoundException _:
					return null;
				case IOException _:
				case UnauthorizedAccessException _:
					return new WarningException(ex.Message, ex);
			}

			var comException = ex.InnerException as COMException;
			// Only a NotSupportedException wrapping a COMException with this exact error code is
			// replaced by that inner COMException; every other exception is returned unchanged.
			if (ex is NotSupportedException && comException != null && comException.ErrorCode == unchecked((int)0x88982F50))
				//This file cannot be opened because there are no source providers available to decode it.
				return comException;

			return ex;
		}
		
		#region Properties

		/// <summary>
		/// Cached property descriptors name each property in its change notification without
		/// rebuilding an expression on every set.
		/// </summary>
		static readonly PropCache<PreviewImageInfo, double> DecodeWidthProp = Prop<PreviewImageInfo, double>(() => pii => pii.DecodeWidth);
		public double DecodeWidth
		{
			get { return decodeWidth; }
			private set { this.ChangeAndNotify(ref decodeWidth, value, DecodeWidthProp, true); }
		}

		static readonly PropCache<PreviewImageInfo, double> DecodeHeightProp = Prop<PreviewImageInfo, double>(() => pii => pii.DecodeHeight);
		public double DecodeHeight
		{
			get { return decodeHeight; }
			private set { this.ChangeAndNotify(ref decodeHeight, value, DecodeHeightProp, true); }
		}

		static readonly PropCache<PreviewImageInfo, bool> HasDecodeSizeProp = Prop<PreviewImageInfo, bool>(() => pii => pii.HasDecodeSize);
		/// <summary>
		/// True only when both dimensions are positive, so a size of 0 × 200 counts as not set.
		/// </summary>
		public bool HasDecodeSize => DecodeWidth > 0 && DecodeHeight > 0;

		[NotNull]
		public FileInformationBase Target { get; }

		static readonly PropCache<PreviewImageInfo, IVfsFile> SourceFileProp = Prop<PreviewImageInfo, IVfsFile>(() => pii => pii.SourceFile);
		public IVfsFile SourceFile
		{
			get { return sourceFile; }
			private set { this.ChangeAndNotify(ref sourceFile, value, SourceFileProp, true); }
		}

		static readonly PropCache<PreviewImageInfo, bool> SourceFileIsOriginalSourceProp = Prop<PreviewImageInfo, bool>(() => pii => pii.SourceFileIsOriginalSource);
		public bool SourceFileIsOriginalSource
		{
			get { return sourceFileIsOriginalSource; }
			private set { this.ChangeAndNotify(ref sourceFileIsOriginalSource, value, SourceFileIsOriginalSourceProp, true); }
		}

		static readonly PropCache<PreviewImageInfo, bool> SourceFileExistedProp = Prop<PreviewImageInfo, bool>(() => pii => pii.SourceFileExisted);
		public bool SourceFileExisted
		{
			get { return sourceFileExisted; }
			private set { this.ChangeAndNotify(ref sourceFileExisted, value, SourceFileExistedProp, true); }
		}

		static readonly PropCache<PreviewImageInfo, System.Drawing.Size?> FullImageSizeProp = Prop<PreviewImageInfo, System.Drawing.Size?>(() => pii => pii.FullImageSize);
		public System.Drawing.Size? FullImageSize
		{
			get { return fullImageSize; }
			// FullImageSize, Source, Orientation and WillRefreshSoon can be set from inside this
			// assembly; the other properties change only through the Set and Update methods above.
			internal set { this.ChangeAndNotify(ref fullImageSize, value, FullImageSizeProp, true); }
		}

		static readonly PropCache<PreviewImageInfo, PreviewImageSource> SourceProp = Prop<PreviewImageInfo, PreviewImageSource>(() => pii => pii.Source);
		public PreviewImageSource Source
		{
			get { return source; }
			internal set { this.ChangeAndNotify(ref source, value, SourceProp, true); }
		}

		static readonly PropCache<PreviewImageInfo, BitmapSource> ThumbnailProp = Prop<PreviewImageInfo, BitmapSource>(() => pii => pii.Thumbnail);
		public BitmapSource Thumbnail
		{
			get { return thumb; }
			private set { this.ChangeAndNotify(ref thumb, value, ThumbnailProp, true); }
		}

		static readonly PropCache<PreviewImageInfo, ImageOrientation> OrientationProp = Prop<PreviewImageInfo, ImageOrientation>(() => pii => pii.Orientation);
		public ImageOrientation Orientation
		{
			get { return orientation; }
			internal set { this.ChangeAndNotify(ref orientation, value, OrientationProp, true); }
		}

		static readonly PropCache<PreviewImageInfo, bool> ImageIsQuickPreviewProp = Prop<PreviewImageInfo, bool>(() => pii => pii.ImageIsQuickPreview);
		public bool ImageIsQuickPreview
		{
			get { return imageIsQuickPreview; }
			private set { this.ChangeAndNotify(ref imageIsQuickPreview, value, ImageIsQuickPreviewProp, true); }
		}

		static readonly PropCache<PreviewImageInfo, bool> WillRefreshSoonProp = Prop<PreviewImageInfo, bool>(() => pii => pii.WillRefreshSoon);
		public bool WillRefreshSoon
		{
			get { return willRefreshSoon; }
			internal set { this.ChangeAndNotify(ref willRefreshSoon, value, WillRefreshSoonProp, true); }
		}

		static readonly PropCache<PreviewImageInfo, BitmapSource> ImageProp = Prop<PreviewImageInfo, BitmapSource>(() => pii => pii.Image);
		public BitmapSource Image
		{
			get { return image; }
			private set { this.ChangeAndNotify(ref image, value, ImageProp, true); }
		}

		#endregion
	}
}
