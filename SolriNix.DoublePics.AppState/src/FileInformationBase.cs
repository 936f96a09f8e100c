/*
 * Base class for file entries that loads images in the background for display and reports.
 * PreviewImage and FullImage each keep their result only through a weak reference and rebuild it
 * on demand. The preview path first opens the stream on the thread pool and may show a deskewed
 * pattern thumbnail at once. It then decodes, derotates, scales and colour-converts the picture,
 * pushing each stage into the holder through an update callback. Finished holders are kept alive
 * by a shared 500-slot ring of strong references, and preview size changes are batched by a 333 ms
 * timer before listeners are told.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.DoublePics.CS;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.Core.Hashing;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.Public.DoublePics.REST.Types;
using SolriNix.VirtualFileSystem;
using SolriNix.VirtualFileSystem.Interop.AlphaFS;
using NLog;
using GenericObjectWrapper = SolriNix.Common.GenericObjectWrapper<object>;

namespace SolriNix.DoublePics.AppState
{
	public abstract class FileInformationBase : PureNotifyPropertyChangedBase
	{
		/// <summary>
		/// Stream source for a cached preview; LoadPreviewImage detects this type to treat the
		/// decoded frame as an already-sized thumbnail.
		/// </summary>
		protected sealed class PreviewCacheStorageFile : LongPathVfsFile
		{
			public PreviewCacheStorageFile(string fullPath, byte[] md5)
				: base(fullPath, null)
			{
				Md5 = md5;
			}

			public byte[] Md5 { get; }

			/// <summary>
			/// Prints the MD5 in hex rather than the storage path, so logs identify the cache entry
			/// by content.
			/// </summary>
			public override string ToString()
			{
				return @"[PreviewCache]\" + Md5.ToHexString();
			}
		}

		/// <summary>
		/// When HasTakenOverStreamOwnership is true, the decoder keeps using the stream, so
		/// GetFullImage and LoadPreviewImage must not dispose it.
		/// </summary>
		internal interface INonGarbageHelper
		{
			bool HasTakenOverStreamOwnership { get; }
		}

		/// <summary>
		/// Returning false makes GetFullImage drop the stream and return null without decoding.
		/// </summary>
		public delegate bool ImageSourceValidation(IVfsFile file, bool isOriginalFile);

		protected static readonly PropCache<FileInformationBase> FullPathStringProp, ExistsAsyncProp, FileSizeProp, PreviewImageProp;

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Ring of strong references that keeps the most recent 500 holders from being collected
		/// even though instances only hold them weakly.
		/// </summary>
		private static readonly GarbageCollectableDataHolder[] circularGCpreventingCache;
		/// <summary>
		/// Debounces repeated SetPreviewSize calls; created without a due time, so it only fires
		/// after SetPreviewSize calls Change.
		/// </summary>
		private static readonly Timer delayedSizeChangedTimer;

		private static int
			circularGCpreventingCacheIndex;

		/// <summary>
		/// Instances waiting for a delayed PreviewImage notification; guarded by locking
		/// delayedSizeChangedTimer and swapped out whole by TimerCallback.
		/// </summary>
		private static HashSet<FileInformationBase> pendingDelayedSizeChanged;

		/// <summary>
		/// Captured once from the virtual AsyncTaskStarter during base construction, so an override
		/// must not rely on fields set in a derived constructor.
		/// </summary>
		private readonly AsyncTaskStarter patternThumbTaskStarter; 

		private readonly WeakReference<GarbageCollectableDataHolder<BitmapSource>>
			patternThumb = new WeakReference<GarbageCollectableDataHolder<BitmapSource>>(null);

		private readonly WeakReference<PreviewImageInfo>
			previewImage = new WeakReference<PreviewImageInfo>(null);

		private readonly WeakReference<FullImageInfo>
			fullImage = new WeakReference<FullImageInfo>(null);

		/// <summary>
		/// Caches the first non-null result of DetermineSlotFrameFullPath; a null result is not
		/// cached and is computed again on the next read.
		/// </summary>
		private IVfsFile slotFrameFullPath;

		/// <summary>
		/// Zero width and height mean no preview size has been requested yet; SetPreviewSize uses
		/// this to choose between immediate and delayed notification.
		/// </summary>
		private double previewDecodeHeight;
		private double previewDecodeWidth;
		private double previewDpiX = 96;
		private double previewDpiY = 96;

		static FileInformationBase ()
		{
			FullPathStringProp = Prop<FileInformationBase, string>(() => fib => fib.FullPathString);
			ExistsAsyncProp = Prop<FileInformationBase, FileSystemExistence>(() => fi => fi.ExistsAsync);
			FileSizeProp = Prop<FileInformationBase, long>(() => fi => fi.FileSize);
			PreviewImageProp = Prop<FileInformationBase, PreviewImageInfo>(() => fi => fi.PreviewImage);

			circularGCpreventingCache = new GarbageCollectableDataHolder[ 500];
			delayedSizeChangedTimer = new Timer(TimerCallback);
		}

		protected FileInformationBase ()
		{
			patternThumbTaskStarter = AsyncTaskStarter;
		}

		/// <summary>
		/// Releases this instance's ring slots, but only when the slot still holds the same holder,
		/// since a wrapped-around index may already have given the slot to another entry.
		/// </summary>
		~FileInformationBase ()
		{
			GarbageCollectableDataHolder<BitmapSource> thumbHolder;
			PreviewImageInfo previewHolder;

			patternThumb.TryGetTarget(out thumbHolder);
			previewImage.TryGetTarget(out previewHolder);

			lock (circularGCpreventingCache)
			{
				if (thumbHolder != null && circularGCpreventingCache[thumbHolder.CacheIndexTag] == thumbHolder)
				{
					circularGCpreventingCache[thumbHolder.CacheIndexTag] = null;
				}
				if (previewHolder != null && circularGCpreventingCache[ previewHolder.CacheIndexTag] == previewHolder)
				{
					circularGCpreventingCache[previewHolder.CacheIndexTag] = null;
				}
			}
		}

		public abstract FileSystemExistence			Exists { get; }
		public virtual FileSystemExistence			ExistsAsync { get { return Exists; } }
		public abstract IVfsFile					FullPath { get; }
		public abstract string						FullPathString { get; }
		public abstract long						FileSize { get; }
		public abstract FileHashInfoCollection		HashStatus { get; }
		public abstract GenericObjectWrapper		CategoryInfo { get; }
		/// <summary>
		/// Converts OffsetValue minutes to a TimeSpan after rounding to three decimals, e.g.
		/// 1.23456 becomes 1.235 minutes; null stays null.
		/// </summary>
		public TimeSpan?							Offset
		{
			get
			{
				var offs = OffsetValue;

				return offs == null ? (TimeSpan?)null : TimeSpan.FromMinutes(Math.Round(offs.Value, 3, MidpointRounding.AwayFromZero));
			}
		}
		public abstract int?						ImageWidth { get; }
		public abstract int?						ImageHeight { get; }
		public abstract string						ImageFormat { get; }
		public abstract bool						HasSlot { get; }
		public virtual bool							HasExternalImageFrame { get { return false; } }
		public abstract bool						JustData { get; }
		public abstract int?						SlotIndex { get; }
		public abstract int?						ImageCount { get; }
		public abstract bool						IsMultiImage { get; }
		public abstract AppState					AppState { get; }
		public string								NormalizedName => MediaManager.ReplaceControlCharacters(FileName);
		/// <summary>
		/// Math.BigMul multiplies as 64-bit so large sizes cannot overflow int, e.g. 4000 x 3000
		/// gives 12000000; the result is a pixel count, not divided by a million.
		/// </summary>
		public long?								MegaPixel
		{
			get
			{
				var width = ImageWidth;
				var height = ImageHeight;

				return width == null || height == null ? (long?)null : Math.BigMul(width.Value, height.Value);
			}
		}
		public IVfsFile								SlotFrameFullPath { get { return slotFrameFullPath ?? (slotFrameFullPath = DetermineSlotFrameFullPath(true, out var isOriginalFile)); } }
		/// <summary>
		/// Returns null for entries without a pattern thumbnail; otherwise the data is recreated
		/// through the captured task starter at Background priority and registered in the GC ring.
		/// </summary>
		public GarbageCollectableDataHolder<BitmapSource> PatternThumb
		{
			get
			{
				if (!HasPatternThumb)
				{
					return null;
				}
				return patternThumb.RecreateSimpleDataIfNeeded(LoadPatternThumbnail, patternThumbTaskStarter, AddToCircularGCpreventingCache, DispatcherPriority.Background);
			}
		}
		abstract protected string FileName { get; }
		abstract protected bool HasPatternThumb { get; }
		abstract protected double? OffsetValue { get; }

		/// <summary>
		/// Each read builds fresh load options, which may cancel a holder whose decode size is
		/// stale. ThumbnailOverride then forces the preview source: true gives the integrated
		/// thumbnail, false the downsized original, and null lets LoadPreviewImage decide. Loading
		/// runs on the CPU loader queue.
		/// </summary>
		public PreviewImageInfo						PreviewImage
		{
			[DebuggerStepThrough]
			get
			{
				PreviewImageSource? forcedSource;

				var options = BuildPreviewLoadOptions();

				switch (ThumbnailOverride)
				{
					case true: forcedSource = PreviewImageSource.IntegratedThumbnail; break;
					case false: forcedSource = PreviewImageSource.DownSizedOriginal; break;
					default: forcedSource = null; break;
				}

				return previewImage.RecreateDataIfNeeded(() => new PreviewImageInfo(this, options, forcedSource),
					(invoker, cancellation) => LoadPreviewImage(options, invoker, cancellation),
					(run, cancellation) => AsyncLoaderStack.AddToCpuLoaderQueue(this, _ => run()));
			}
		}
		/// <summary>
		/// Full-size image with no task starter argument; GetFullImage fills it through the update
		/// callback.
		/// </summary>
		public FullImageInfo						FullImage { get { return fullImage.RecreateDataIfNeeded(() => new FullImageInfo(this), GetFullImage, null); } }
		public virtual bool?						ThumbnailOverride { get { return null; } }
		protected virtual ImageOrientation			OriginalOrientation { get { return ImageOrientation.Normal; } }
		/// <summary>
		/// Default starter puts loading on the disk loader queue, unlike preview decoding, which
		/// goes to the CPU queue.
		/// </summary>
		protected virtual AsyncTaskStarter			AsyncTaskStarter { get { return (run, token) => AsyncLoaderStack.AddToDiskLoaderQueue(this, _ => run()); } }

		/// <summary>
		/// A size set for the first time raises PreviewImage at once. Later changes restart the 333
		/// ms timer, so a burst of resizes gives one notification per instance. An instance already
		/// pending is not checked again. If its current holder already matches the new size and DPI
		/// it is removed again; otherwise the holder is flagged WillRefreshSoon. With no live
		/// holder, the instance stays pending and is still notified.
		/// </summary>
		public void SetPreviewSize(Size size, double dpiX, double dpiY)
		{
			var previouslyHadSize = previewDecodeWidth > 0 || previewDecodeHeight > 0;

			previewDecodeHeight = size.Height;
			previewDecodeWidth = size.Width;
			previewDpiX = dpiX;
			previewDpiY = dpiY;

			if (previouslyHadSize)
			{
				lock (delayedSizeChangedTimer)
				{
					delayedSizeChangedTimer.Change(333, Timeout.Infinite);

					pendingDelayedSizeChanged = pendingDelayedSizeChanged ?? new HashSet<FileInformationBase>();

					PreviewImageInfo holder;

					if (pendingDelayedSizeChanged.Add(this) &&
						previewImage.TryGetTarget(out holder))
					{
						if (NeedsRefresh(holder))
						{
							holder.WillRefreshSoon = true;
						}
						else
						{
							pendingDelayedSizeChanged.Remove(this);
						}
					}
				}
			}
			else
			{
				this.OnPropertyChanged(PreviewImageProp);
			}
		}

		/// <summary>
		/// Drops every strong reference in the ring so cached holders can be collected, and
		/// restarts filling at slot 0.
		/// </summary>
		internal static void ClearCache()
		{
			lock (circularGCpreventingCache)
			{
				for (var i = 0; i < circularGCpreventingCache.Length; i++)
				{
					circularGCpreventingCache[i] = null;
				}

				circularGCpreventingCacheIndex = 0;
			}
		}

		/// <summary>
		/// Hook for derived types to decode a stream themselves. A null return falls back to the
		/// standard extractor, and a non-null helper can claim the stream.
		/// </summary>
		internal virtual BitmapFrame TrySpecialDecode(ScanProcess.IImageExtractor decoder, StreamWithVfsSource strm, out INonGarbageHelper nonGarbageHelper)
		{
			nonGarbageHelper = null;
			return null;
		}

		/// <summary>
		/// Tries sources in a fixed order: the fast preview file if allowed, then the slot frame
		/// path, then the hash tree storage copy. Only the slot frame path can report
		/// isOriginalFile true; a fallback always reports false. Opening is forward-only when an
		/// image is not preferred. Only a missing or inaccessible file leads to the fallback, and
		/// streamException keeps the last failure.
		/// </summary>
		[DebuggerStepThrough]
		internal StreamWithVfsSource GetStreamAndPath(bool useFastPreviewIfAvailable, out bool isOriginalFile, out Exception streamException, bool preferImage)
		{
			var fullPath = useFastPreviewIfAvailable ? TryGetFastPreviewFile() : null;

			if (fullPath != null)
			{
				isOriginalFile = false;
			}
			else
			{
				fullPath = DetermineSlotFrameFullPath(preferImage, out isOriginalFile);
			}

			streamException = null;

			var strm = TryCreateStream(fullPath, ref streamException, !preferImage);

			if (strm != null)
			{
				return strm;
			}

			var hashTreeStorageFile = TryGetHashTreeStorageFile();

			if (hashTreeStorageFile != null)
			{
				logger.Trace(@"{2}-HTS-redirect '{0}' -> {1}", FileName, hashTreeStorageFile.Name, streamException?.GetType().Name ?? @"NOSTREAM");
			}
			strm = TryCreateStream(hashTreeStorageFile, ref streamException, !preferImage);

			isOriginalFile = false;

			return strm;
		}

		/// <summary>
		/// Returns null when neither the full image nor a deskewed pattern thumbnail can be
		/// obtained, since any exception while fetching is swallowed. The fast preview may be used
		/// only when both limits are 512 or below.
		/// </summary>
		internal SolriNix.DoublePics.CS.ILazyLoadedBitmap AddImageResizedToReportBitmapCache(
			SolriNix.DoublePics.ForensicReports.BitmapCollectionCache thumbCache,
			int maxWidth, int maxHeight, int qualityLevel = 50)
		{
			var imageCloseHandle = (Stream)null;
			BitmapSource im;

			try
			{
				im = GetFullImage(ThumbnailOverride == true, maxWidth <= 512 && maxHeight <= 512, out imageCloseHandle);
				if (im == null)
				{
					BitmapSource pt;
					try { pt = GetOrCreatePatternThumbnail(); }
					catch { pt = null; }
					if (pt != null)
					{
						im = DeskewPatternThumb(pt);
					}
				}
			}
			catch
			{
				return null;
			}

			if (im == null)
			{
				return null;
			}

			// Keeps the stream GetFullImage handed over open until encoding has read the bitmap.
			using (imageCloseHandle)
			{
				var scaleX = (double)maxWidth / im.PixelWidth;
				var scaleY = (double)maxHeight / im.PixelHeight;
				// Fits inside the box and never enlarges: for 800x600 limits and a 4000x2000
				// image, scaleX is 0.2 and scaleY is 0.3, so 0.2 gives 800x400.
				var scale = Math.Min(scaleX, scaleY);

				if (scale < 1)
				{
					var scaleTransform = new ScaleTransform(scale, scale);

					im = new TransformedBitmap(im, scaleTransform);
				}

				var encoder = new JpegBitmapEncoder();

				encoder.Frames.Add(BitmapFrame.Create(im));
				encoder.QualityLevel = qualityLevel;

				using (var memStream = new MemoryStream())
				{
					encoder.Save(memStream);

					// The encoded JPEG bytes go into the report cache, whose returned lazy bitmap
					// is the result.
					return thumbCache.Append(memStream);
				}
			}
		}

		/// <summary>
		/// Stretches the small pattern thumbnail to the image's aspect ratio, starting from a
		/// factor of 6 on both axes. For 4000x3000 the ratio is 1.333, giving xFactor 8 and yFactor
		/// 6; for 3000x4000 the ratio is 0.75, giving xFactor 6 and yFactor 8. Unknown dimensions
		/// use ratio 1.
		/// </summary>
		protected internal BitmapFrame DeskewPatternThumb(BitmapSource pt)
		{
			var startFactor = 6d;

			// proportional
			var xFactor = startFactor;
			var yFactor = xFactor;

			var ratio = ImageWidth / (double?)ImageHeight ?? 1;

			if (ratio > 1)
			{
				xFactor = ratio * xFactor;
			}
			else
			{
				yFactor = yFactor / ratio;
			}

			return BitmapFrame.Create(new TransformedBitmap(pt, new ScaleTransform(xFactor, yFactor)));
		}

		/// <summary>
		/// Only missing-item, access and IO exceptions become a null stream with streamException
		/// set; any other exception propagates to the caller.
		/// </summary>
		protected static StreamWithVfsSource TryCreateStream(IVfsFile fullPath, ref Exception streamException, bool nonseekableForwardOnly)
		{
			if (fullPath == null)
			{
				streamException = null;

				return null;
			}

			try
			{
				var strm = fullPath.OpenRead(FileShare.ReadWrite, nonseekableForwardOnly);

				streamException = null;

				return strm;
			}
			catch (Exception ex) when (
				ex is DirectoryNotFoundException ||
				ex is FileNotFoundException ||
				ex is UnauthorizedAccessException ||
				ex is IOException ||
				ex is Xceed.FileSystem.ItemDoesNotExistException)
			{
				streamException = ex;

				return null;
			}
		}

		/// <summary>
		/// Synchronous counterpart of PatternThumb that also registers the holder in the GC ring.
		/// </summary>
		protected BitmapSource GetOrCreatePatternThumbnail()
		{
			return patternThumb.GetOrCreateData(LoadPatternThumbnail, AddToCircularGCpreventingCache);
		}

		/// <summary>
		/// Opens the stream preferring an image, optionally lets the caller reject the source, and
		/// decodes the frame. It then derotates by metadata, optionally applies the colour context,
		/// and copies the result into a writable bitmap. owningStream is the stream the caller must
		/// dispose after using the bitmap, or null if a special decoder took ownership. Every early
		/// exit disposes the stream in the finally block.
		/// </summary>
		protected BitmapSource GetFullImage(bool forceUseThumbnail, bool useFastPreviewIfAvailable, out Stream owningStream, ImageSourceValidation imgSrcValidate = null)
		{
			var strm = GetStreamAndPath(useFastPreviewIfAvailable, out var isOriginalFile, out var streamException, true);
			var resultWritten = false;

			try
			{
				if (strm != null && imgSrcValidate != null && !imgSrcValidate(strm.Source, isOriginalFile))
				{
					owningStream = null;

					return null;
				}

				var ngh = (INonGarbageHelper)null;
				var bmpFrame = strm == null ? null : GetBitmapFrameFromStream(strm, forceUseThumbnail, out ngh);

				if (bmpFrame == null)
				{
					owningStream = null;

					return null;
				}

				var orientation = ImageOrientation.Normal;
				var derotateTransform = ImageProcessor.GetDerotationTransformFromMetadata(bmpFrame, ref orientation);
				var derotated = new TransformedBitmap(bmpFrame, derotateTransform);

				var bmp = AppState.UserFeedback.UISettings.UseColorManagement
					? ImageProcessor.PreApplyColorContext(derotated, bmpFrame)
					: derotated;
				var writeableBitmap = ImageProcessor.CreateWritableBitmapFromPossiblyColorConvertedBitmap(bmp);

				owningStream = ngh != null && ngh.HasTakenOverStreamOwnership ? null : strm;

				resultWritten = true;

				return writeableBitmap;
			}
			finally
			{
				if (!resultWritten)
				{
					DisposableHelpers.DisposeAndSetNull(ref strm);
				}
			}
		}

		protected virtual IVfsFile TryGetFastPreviewFile()
		{
			return null;
		}

		protected virtual bool CanLoadPatternThumbnailLockFree()
		{
			return false;
		}

		abstract protected BitmapSource LoadPatternThumbnail(CancellationToken cancellation);
		abstract protected IVfsFile DetermineSlotFrameFullPath(bool preferImage, out bool isOriginalFile);

		protected virtual IHashTreeStorageFile TryGetHashTreeStorageFile()
		{
			return null;
		}

		/// <summary>
		/// Gives null when the hash is null, when no hash tree storage is available, or when no
		/// storage file matches.
		/// </summary>
		protected IHashTreeStorageFile TryGetHashTreeStorageFile(byte[] htsHash)
		{
			if (htsHash == null)
			{
				return null;
			}

			var storageFile = AppState.HashTreeStorage?.GetStorageFile(htsHash);

			return storageFile == null ? null : storageFile.GetVfsFile();
		}

		/// <summary>
		/// Runs on a timer thread. It takes the pending set under the lock and resets it, so calls
		/// arriving meanwhile start a new batch, then raises PreviewImage outside the lock.
		/// </summary>
		private static void TimerCallback(object state)
		{
			ICollection<FileInformationBase> fibs;

			lock (delayedSizeChangedTimer)
			{
				fibs = pendingDelayedSizeChanged;
				pendingDelayedSizeChanged = null;
			}

			if (fibs == null)
			{
				return;
			}

			foreach (var fib in fibs)
			{
				fib.OnPropertyChanged(PreviewImageProp);
			}
		}

		/// <summary>
		/// Factor that fits the transformed image into the decode box: a 160x120 thumbnail and a
		/// 200x150 box give min(1.25, 1.25) = 1.25, so above 1 means the image is smaller than
		/// needed.
		/// </summary>
		private static double CalcShrinkFactor(double decodeWidth, double decodeHeight, BitmapSource image, Transform transform)
		{
			image = new TransformedBitmap(image, transform);

			int width = image.PixelWidth, height = image.PixelHeight;

			return Math.Min(decodeWidth / width, decodeHeight / height);
		}

		/// <summary>
		/// Stores the holder in the next slot and tags it with that index for the finalizer. After
		/// slot 499 the index wraps to 0, so the 501st holder overwrites the first and lets it be
		/// collected.
		/// </summary>
		private static void AddToCircularGCpreventingCache(GarbageCollectableDataHolder holder)
		{
			lock (circularGCpreventingCache)
			{
				unchecked
				{
					circularGCpreventingCache[circularGCpreventingCacheIndex] = holder;
					holder.CacheIndexTag = circularGCpreventingCacheIndex;

					if (++circularGCpreventingCacheIndex >= circularGCpreventingCache.Length)
					{
						circularGCpreventingCacheIndex = 0;
					}
				}
			}
		}

		/// <summary>
		/// Exact comparison of decode size and DPI; any difference means the holder was decoded for
		/// another layout.
		/// </summary>
		private bool NeedsRefresh(PreviewImageInfo pif)
		{
			return pif.DecodeHeight != previewDecodeHeight ||
				pif.DecodeWidth != previewDecodeWidth ||
				pif.DpiX != previewDpiX ||
				pif.DpiY != previewDpiY;
		}

		/// <summary>
		/// If no preview image exists yet and the derived type allows lock-free loading, the
		/// pattern thumbnail is loaded synchronously. The thumbnail holder is kept alive with
		/// GC.KeepAlive until the options have captured the weak reference. A holder made for
		/// another size or DPI is cancelled and detached so the caller recreates it; a matching one
		/// has WillRefreshSoon cleared.
		/// </summary>
		private PreviewImageInfo.PreviewLoadOptions BuildPreviewLoadOptions()
		{
			GarbageCollectableDataHolder<BitmapSource> thumbHolder;

			PreviewImageInfo existingPreviewHolder;

			previewImage.TryGetTarget(out existingPreviewHolder);

			if (existingPreviewHolder?.Image == null && CanLoadPatternThumbnailLockFree())
			{
				if (!patternThumb.TryGetTarget(out thumbHolder) || thumbHolder.Value == null)
				{
					GarbageCollectableDataHolder.GetOrCreateData(patternThumb, LoadPatternThumbnail, holder => thumbHolder = holder);
				}
			}
			else
			{
				thumbHolder = null;
			}

			var options = new PreviewImageInfo.PreviewLoadOptions(existingPreviewHolder, patternThumb, previewDecodeWidth,
				previewDecodeHeight, previewDpiX, previewDpiY, this);

			GC.KeepAlive(thumbHolder);

			if (existingPreviewHolder != null)
			{
				if (NeedsRefresh(existingPreviewHolder))
				{
					existingPreviewHolder.Cancel();
					previewImage.SetTarget(null);
				}
				else
				{
					existingPreviewHolder.WillRefreshSoon = false;
				}
			}

			return options;
		}

		/// <summary>
		/// Each updateInvoker call returns false when the holder no longer accepts updates, and the
		/// method then stops. Opening the stream runs on the thread pool while a quick preview from
		/// the pattern thumbnail is shown. Stages run in order: source file, full size, thumbnail,
		/// orientation, then the final image scaled to the requested size and DPI.
		/// </summary>
		[DebuggerStepThrough]
		private void LoadPreviewImage(PreviewImageInfo.PreviewLoadOptions options, UpdateInvoker<PreviewImageInfo> updateInvoker, CancellationToken cancellation)
		{
			var uiSettings = AppState.UserFeedback.UISettings;

			var isOriginalFile = false;
			Exception streamException = null;
			var strmTask = Task.Run(() => GetStreamAndPath(true, out isOriginalFile, out streamException, true), cancellation);

			var patternThumbnail = new Lazy<BitmapSource>(() =>
			{
				if (!HasPatternThumb)
				{
					return null;
				}

				try
				{
					return GetOrCreatePatternThumbnail();
				}
				catch (Exception ex)
				{
					logger.Warn(ex, @"Swallowed error for GetOrCreatePatternThumbnail()!");

					return null;
				}
			});

			if (options.PreviousImage == null && patternThumbnail.Value != null)
			{
				// When stopping here the stream task is still running, so its exception is handed
				// over rather than left unobserved.
				if (!updateInvoker("SetImage (quickPreview:true)", pii => pii.SetImage(DeskewPatternThumb(patternThumbnail.Value), true)))
				{
					AppState.CatchFireAndForgetTaskException(strmTask, "GetStreamAndPath");
					strmTask.ContinueWith(t => t.Result?.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
					return;
				}
			}

			INonGarbageHelper nonGarbageHelper = null;
			WriteableBitmap bmp = null;

			var strm = strmTask.Result;

			try
			{
				var fileExists = strm != null;
				var fullPath = strm?.Source;

				if (!updateInvoker("SetSourceFile(fullPath, fullPath != null && isOriginalFile, fileExists)", pii =>
				{
					pii.SetSourceFile(fullPath, fullPath != null && isOriginalFile, fileExists);
				}))
				{
					return;
				}

				var isInCacheAccess = fullPath is PreviewCacheStorageFile;

				BitmapFrame bmpFrame;
				BitmapSource thumbBmp = null;

				// The file cannot be read, so the pattern thumbnail and the stored width and
				// height stand in for the decoded image.
				if (!fileExists)
				{
					if (HasPatternThumb && ImageWidth != null && ImageHeight != null)
					{
						if (!updateInvoker("FullImageSize", pii => pii.FullImageSize = new System.Drawing.Size(ImageWidth.GetValueOrDefault(), ImageHeight.GetValueOrDefault())))
						{
							return;
						}

						if (patternThumbnail.Value != null)
						{
							thumbBmp = patternThumbnail.Value;

							if (!updateInvoker("SetThumbnail(PatternThumb)", pii => pii.SetThumbnail(PreviewImageSource.PatternThumb, patternThumbnail.Value)))
							{
								return;
							}

							bmpFrame = DeskewPatternThumb(thumbBmp);
						}
						else
						{
							bmpFrame = null;
						}
					}
					else
					{
						bmpFrame = null;
					}

					nonGarbageHelper = null;
				}
				else
				{
					bmpFrame = GetBitmapFrameFromStream(strm, ThumbnailOverride == true, out nonGarbageHelper);

					if (bmpFrame != null && ThumbnailOverride == null)
					{
						var fullImageSize = new System.Drawing.Size(bmpFrame.PixelWidth, bmpFrame.PixelHeight);

						if (!updateInvoker("FullImageSize", pii => pii.FullImageSize = fullImageSize))
						{
							return;
						}
					}
				}

				if (bmpFrame == null)
				{
					updateInvoker("Source=NotAnImage", pii => pii.Source = PreviewImageSource.NotAnImage);
				}

				if (bmpFrame == null || cancellation.IsCancellationRequested)
				{
					return;
				}

				// Without a positive decode size and DPI only the thumbnail stages run; the method
				// returns before full scaling.
				var hasStandardPreview = options.DecodeWidth > 0 && options.DecodeHeight > 0 &&
					options.DpiX > 0 && options.DpiY > 0;

				// A cached preview is already sized, so its frame serves as the thumbnail and
				// permits upscaling later. The embedded micro thumbnail is only shown as a quick
				// image when nothing better is on screen.
				if (isInCacheAccess)
				{
					var microThumb = bmpFrame.Thumbnail;

					thumbBmp = bmpFrame;

					var thumbForGui = hasStandardPreview ? ImageProcessor.EnsureWritable(thumbBmp) : microThumb;

					thumbForGui?.Freeze();

					var originalOrientation = OriginalOrientation;

					if (!updateInvoker("SetThumbnail(CachedPreview)", pii =>
					{
						pii.SetThumbnail(PreviewImageSource.CachedPreview, thumbForGui);
						pii.Orientation = originalOrientation;

						if (microThumb != null && (options.PreviousImage == null || options.ImageIsQuickPreview))
						{
							pii.SetImage(microThumb, true);
						}
					}))
					{
						return;
					}
				}

				var orientation = ImageOrientation.Normal;
				var derotateTransform = ImageProcessor.GetDerotationTransformFromMetadata(bmpFrame, ref orientation);

				if (orientation != ImageOrientation.Normal)
				{
					updateInvoker("Orientation=" + orientation, pii => pii.Orientation = orientation);
				}

				var useThumbnailForResizing = isInCacheAccess;
				BitmapSource sourceBmp;

				if (thumbBmp == null)
				{
					if (ThumbnailOverride == false)
					{
						thumbBmp = null;
					}
					else
					{
						thumbBmp = bmpFrame.Thumbnail;
					}

					bool usingIntegratedThumb;

					if (thumbBmp != null)
					{
						var shrinkFactor = CalcShrinkFactor(options.DecodeWidth, options.DecodeHeight, thumbBmp, derotateTransform);

						// With 1.25 from the 160x120 example, AutomaticBasedOnSize rejects the
						// integrated thumbnail as too small. Always uses it and allows upscaling
						// it, and Never always decodes the original.
						switch (uiSettings.IntegratedThumbnailUsage)
						{
							case IntegratedThumbnailUsage.AutomaticBasedOnSize:
								usingIntegratedThumb = shrinkFactor <= 1;
								break;
							case IntegratedThumbnailUsage.Always:
								usingIntegratedThumb = true;
								useThumbnailForResizing = shrinkFactor > 1;
								break;
							case IntegratedThumbnailUsage.Never:
								usingIntegratedThumb = false;
								break;
							default:
								throw new ArgumentOutOfRangeException();
						}

						var thumbForGui = ImageProcessor.EnsureWritable(new TransformedBitmap(thumbBmp, derotateTransform));

						thumbForGui.Freeze();

						var thumbSource = usingIntegratedThumb ? PreviewImageSource.IntegratedThumbnail : PreviewImageSource.DownSizedOriginal;
						// While the original is decoded, the derotated thumbnail is shown as a
						// quick image unless a full image is already displayed.
						var useIntermediaryThumb = !usingIntegratedThumb && (options.PreviousImage == null || options.ImageIsQuickPreview);

						updateInvoker($"SetThumbnail({thumbSource})", pii =>
						{
							pii.SetThumbnail(thumbSource, thumbForGui);

							if (useIntermediaryThumb)
							{
								pii.SetImage(thumbForGui, true);
							}
						});
					}
					else
					{
						usingIntegratedThumb = false;

						var thumbSource = ThumbnailOverride == true ? PreviewImageSource.IntegratedThumbnail : PreviewImageSource.DownSizedOriginal;

						updateInvoker($"Source={thumbSource}", pii => pii.Source = thumbSource);
					}

					sourceBmp = usingIntegratedThumb ? thumbBmp : bmpFrame;
				}
				else
				{
					sourceBmp = bmpFrame;
				}

				if (!hasStandardPreview)
				{
					return;
				}

				// Brings the source to the expected pixel format before transforming.
				if (sourceBmp.Format != ImageProcessor.ExpectedPixelFormat)
				{
					sourceBmp = new FormatConvertedBitmap(sourceBmp, ImageProcessor.ExpectedPixelFormat, null, 50);
				}

				var transformedBmp = derotateTransform.Children.Count > 0 ? new TransformedBitmap(sourceBmp, derotateTransform) : sourceBmp;
				var overallScale = CalcShrinkFactor(options.DecodeWidth, options.DecodeHeight, transformedBmp, Transform.Identity);

				var dpiX = transformedBmp.DpiX;
				var dpiY = transformedBmp.DpiY;

				// A DPI of 0 from metadata is treated as 96 so the drawing rectangle below stays
				// finite.
				if (dpiX == 0)
				{
					dpiX = 96;
				}

				if (dpiY == 0)
				{
					dpiY = 96;
				}

				if (overallScale < 1 || overallScale > 1 && useThumbnailForResizing || dpiX != options.DpiX || dpiY != options.DpiY)
				{
					if (cancellation.IsCancellationRequested)
					{
						return;
					}

					// Shrinks whenever the image is too large, but enlarges only when resizing
					// from a thumbnail was allowed.
					if (overallScale < 1 || overallScale > 1 && useThumbnailForResizing)
					{
						var scaleTransform = new ScaleTransform(overallScale, overallScale, 0.5, 0.5);

						transformedBmp = new TransformedBitmap(transformedBmp, scaleTransform);
					}

					transformedBmp = ImageProcessor.EnsureWritable(transformedBmp);

					var resolutionTransformDrawingVisual = new DrawingVisual();

					using (var dc = resolutionTransformDrawingVisual.RenderOpen())
					{
						// Drawing at width times source DPI over target DPI re-renders the pixels
						// at the requested DPI. For example a 72 DPI source on a 96 DPI target is
						// drawn at 0.75 of its width.
						dc.DrawImage(transformedBmp, new Rect(0, 0,
							transformedBmp.Width * dpiX / options.DpiX,
							transformedBmp.Height * dpiY / options.DpiY));
					}

					var renderTargetBitmap = new RenderTargetBitmap(transformedBmp.PixelWidth, transformedBmp.PixelHeight,
						options.DpiX, options.DpiY, PixelFormats.Default);

					renderTargetBitmap.Render(resolutionTransformDrawingVisual);

					transformedBmp = renderTargetBitmap;
				}

				// A full image of the same pixel and device-independent size is already on screen,
				// so only the recorded decode size is updated.
				var alreadyProcessed = options.PreviousImage != null && !options.ImageIsQuickPreview &&
					options.PreviousImage.PixelWidth == transformedBmp.PixelWidth &&
					options.PreviousImage.PixelHeight == transformedBmp.PixelHeight &&
					Math.Abs(options.PreviousImage.Width - transformedBmp.Width) < 0.001 &&
					Math.Abs(options.PreviousImage.Height - transformedBmp.Height) < 0.001;

				if (alreadyProcessed)
				{
					updateInvoker($"UpdateDecodeSize({options.DecodeWidth}, {options.DecodeHeight})",
						pii => pii.UpdateDecodeSize(options.DecodeWidth, options.DecodeHeight));

					return;
				}

				var writable = uiSettings.UseColorManagement ? ImageProcessor.PreApplyColorContext(transformedBmp, bmpFrame) : transformedBmp;

				if (cancellation.IsCancellationRequested)
				{
					return;
				}

				bmp = ImageProcessor.CreateWritableBitmapFromPossiblyColorConvertedBitmap(writable);

				if (cancellation.IsCancellationRequested)
				{
					return;
				}

				bmp.Freeze();
			}
			finally
			{
				// The stream is disposed unless a special decoder now owns it; this runs before
				// the final update, which only needs the frozen bitmap.
				if (nonGarbageHelper == null || !nonGarbageHelper.HasTakenOverStreamOwnership)
				{
					strm?.Dispose();
				}
			}

			// The helper is stored with the image so it lives as long as the holder. The holder
			// goes into the GC ring to stay cached.
			updateInvoker("SetImage (quickPreview:false)", pii =>
			{
				pii.SetImage(bmp, false);
				pii.NonGarbageHelper = nonGarbageHelper;

				FileInformationBase.AddToCircularGCpreventingCache(pii);
			});
		}

		private void GetFullImage(UpdateInvoker<FullImageInfo> updateInvoker, CancellationToken cancellation)
		{
			var sw = Stopwatch.StartNew();

			BitmapSource bmp;

			Stream owningStream;

			// The validation callback reports the source file and returns the invoker's result, so
			// a holder that no longer accepts updates stops decoding early.
			bmp = GetFullImage(ThumbnailOverride == true, false, out owningStream, (file, originalFile) => updateInvoker("SetSourceFile", fii => fii.SetSourceFile(file, originalFile)));

			if (cancellation.IsCancellationRequested)
			{
				owningStream?.Dispose();
				return;
			}

			// The stream stays open until Freeze has copied the bitmap's data, then it is
			// disposed.
			using (owningStream)
			{
				bmp?.Freeze();
			}

			if (updateInvoker("SetImage", fii => fii.SetImage(bmp)))
			{
				logger.Trace("FULLIMAGE got/frozen BMP '{1}' after {0:n1} ms [{2}]", sw.Elapsed.TotalMilliseconds, bmp, FileName);
			}
		}

		private BitmapFrame GetBitmapFrameFromStream(StreamWithVfsSource strm, bool forceUseThumbnail, out INonGarbageHelper nonGarbageHelper)
		{
			// An empty stream is not probed at all, and an unrecognised one gives null.
			var decoderResult = strm.Length > 0 ? ScanProcess.ImageFileImageExtractor.Probe(strm) : null;

			if (decoderResult == null)
			{
				nonGarbageHelper = null;

				return null;
			}

			var bmpFrame = TrySpecialDecode(decoderResult, strm, out nonGarbageHelper);

			if (bmpFrame != null)
			{
				return bmpFrame;
			}

			// Only the first extracted frame is used.
			bmpFrame = decoderResult.ExtractFrames(strm, null, null, CancellationToken.None).First().Frame;

			if (!forceUseThumbnail)
			{
				return bmpFrame;
			}

			// When a thumbnail is forced but the file has none, null is returned instead of the
			// full frame.
			if (bmpFrame.Thumbnail == null)
			{
				return null;
			}

			var orientation = ImageOrientation.Normal;
			var derotateTransform = ImageProcessor.GetDerotationTransformFromMetadata(bmpFrame, ref orientation);

			// The embedded thumbnail gets the same derotation as its frame and keeps the frame's
			// colour contexts for later colour management.
			return BitmapFrame.Create(new TransformedBitmap(bmpFrame.Thumbnail, derotateTransform), null, null,
				ImageProcessor.TryGetColorContexts(bmpFrame));
		}
	}
}
