/*
 * Wraps one scanned file, and optionally one of its image frames, as a bindable view model for the
 * duplicate-image UI. The constructor picks the frame (the slot), an external frame and a pattern
 * handler for thumbnails, and subscribes weakly to AppState events that mark the file, its folder
 * or its categories as changed. Existence is cached in existsCache and resolved lazily: from the
 * parent folder, from a queued disk check, or synchronously through Exists. Preview and decode
 * lookups try, in order, the MD5 preview store, the hash tree storage and finally the original
 * file.
 */
using SolriNix.Common;
using SolriNix.Common.InternalWorkerFabrik;
using SolriNix.DoublePics.AppState.ScanProcess;
using SolriNix.DoublePics.AppState.Search.Preparation;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.Core.Hashing;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools46;
using SolriNix.VirtualFileSystem;
using SolriNix.VirtualFileSystem.Interop.AlphaFS;
using JetBrains.Annotations;
using LinqKit;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using static SolriNix.Common.PureNotifyPropertyChangedBase;

namespace SolriNix.DoublePics.AppState
{
	/// <summary>
	/// Doubles as a single-file filter for searches and sorts within a folder by normalized name;
	/// across folders it orders by parent folder.
	/// </summary>
	public sealed class FileInformation: FileInformationBase, IFileFilterProvider, IComparable
	{
		#region static fields

		/// <summary>
		/// Cached property descriptors passed to OnPropertyChanged, so change notifications don't
		/// rebuild the expression on every raise.
		/// </summary>
		private static readonly PropCache<FileInformation> CategoryInfoProp = Prop<FileInformation, GenericObjectWrapper<object>>(() => fi => fi.CategoryInfo),
			FullPathProp = Prop<FileInformation, IVfsFile>(() => fi => fi.FullPath),
			FlaggedForProcessingProp = Prop<FileInformation, bool>(() => fi => fi.FlaggedForProcessing);

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		#endregion

		#region fields

		// This logic method can only be called in a fully set up database context
		private static object FileCategoryFromSlot(ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext wc, FileInformation fi)
		{
			// A detached File entity cannot be queried for categories in this context, so a
			// placeholder string is returned instead of a FileCategoryInfo.
			return (wc.DB.Entry(fi.File).State != System.Data.Entity.EntityState.Detached)
				? (object)new FileCategoryInfo(fi)
				: "-/-"; // to prevent async reloading of catInfo
		}

		/// <summary>
		/// Set only in the constructor; it stays null when the file has no slot or no pattern with
		/// thumbnails claims the slot, which makes HasPatternThumb false.
		/// </summary>
		private readonly IPatternHandler patternHandler;

		// only relevant to cache
		private readonly bool indexAgnostic;

		/// <summary>
		/// Unknown means "not yet resolved". It is filled by the parent folder, DoCheckExists or
		/// ResetCachedExistsValue, and reset to Unknown to force a recheck.
		/// </summary>
		private FileSystemExistence existsCache;

		#endregion

		#region construction

		// progressState eventually is used for pending count limit
		internal FileInformation([NotNull] File file, AppState appState, int? imageIndex, bool? thumbnailOverride = null, Pattern forcedPattern = null)
		{
			if (file == null)
				throw new ArgumentNullException(nameof(file));

			File = file;
			// With no image index given, the lowest-index frame is used and TrySpecialDecode never
			// attempts per-frame decoding.
			indexAgnostic = !imageIndex.HasValue;
		    AppState = appState;
		    ThumbnailOverride = thumbnailOverride;

			// Weak subscriptions keep the long-lived AppState from holding every FileInformation
			// alive.
			WeakEventManager<AppState, GenericObjectEventArgs<IReadOnlyCollection<long>>>.AddHandler(appState, nameof(AppState.FlaggedForProcessingChanged), FlaggedForProcessingChangedHandler);
			WeakEventManager<AppState, GenericObjectEventArgs<IReadOnlyCollection<long>>>.AddHandler(appState, nameof(AppState.FolderStatusChanged), FolderStatusChangedHandler);

			// A null AffectedFiles set means the change applies to all files.
			WeakEventManager<AppState, ImageCategoriesChangedEventArgs>.AddHandler(
				source: appState,
			    eventName: nameof(AppState.ImageCategoriesChanged),
			    handler: (sender, args) => { if (args.AffectedFiles == null || args.AffectedFiles.Contains(File)) InvalidateCategoryInfo(); }
			    );

			// For example, imageIndex 2 selects only the frame with Index 2, and Slot is null if
			// there is none; a null index takes the first frame by Index.
			var effectiveImages = imageIndex == null
				? file.Images.OrderBy(i => i.Index)
				: file.Images.Where(i => i.Index == imageIndex);
			Slot = effectiveImages.FirstOrDefault();

			// Without a slot, ExternalImageFrame and patternHandler both stay null.
			if (Slot == null)
				return;
			ExternalImageFrame = Slot.ExternalImageFrame;

			if (forcedPattern != null)
				patternHandler = appState.PatternCollection[forcedPattern.UniqueId]?.Handler;

			// directly search for a fitting pattern
			if (patternHandler == null || patternHandler.ThumbnailKind <= Thumbnails.Standard)
			{
				// This also runs when a forced pattern yields only standard thumbnails; if no
				// pattern with thumbs uses the slot, patternHandler ends up null.
				if (appState.PatternsWithThumbs != null)
					patternHandler = appState.PatternsWithThumbs.FirstOrDefault(pat => pat.Key.IsSlotUsed(Slot)).Value?.Handler;
			}
		}

		#endregion

		#region properties

		// overriding to avoid discriminator column in DB and losing information about ImageCount being 0 (File) or 1 (ExternalImageFrame)
		public override int? ImageCount
		{
			// Null while the file's statistics are not in AppState.FileStatCache.
			get { return FileStats?.FrameCount; }
		}

		/// <summary>
		/// &amp;&amp; binds before ||, so this is true for any frame with Index greater than 0, or
		/// when the statistics report more than one frame.
		/// </summary>
		public override bool IsMultiImage => Slot != null && Slot.Index > 0 || FileStats?.FrameCount > 1;

		public bool HasScanError { get { return File.ScanErrorId != null || FileStats?.PatternErrors > 0; } }

		[NotNull]
		public File File { get; }

		public FileStatistics FileStats
		{
			get { return AppState.FileStatCache.TryGetValue(File.FileId).Value; }
		}


		public override AppState AppState { get; }

		public override bool? ThumbnailOverride { get; }

		public bool FlaggedForProcessing
		{
			get { return AppState.IsFlaggedForProcessing(File); }
			set
			{
				// if already checked frame is invalid -> do not change flagging
				if (value == false ||  ExistsAsync != FileSystemExistence.Unavailable) 
					AppState.ChangeFlaggedForProcessing(new[] {File}, value);

				// Raised even when nothing changed, so a bound checkbox rereads the getter and
				// snaps back after a refused flag.
				OnPropertyChanged(FlaggedForProcessingProp);
			}
		}

		protected override Public.DoublePics.REST.Types.ImageOrientation OriginalOrientation => Slot?.Metadata?.OrientationField ?? base.OriginalOrientation;

		protected override bool HasPatternThumb => patternHandler != null && Slot != null;

		protected override double? OffsetValue => Slot?.Offset;

		public override bool HasExternalImageFrame { get { return ExternalImageFrame != null; } }

		public ExternalImageFrame ExternalImageFrame { get; }

		protected override string FileName => File.Name;

		// granular only to trigger existence check
		public override FileSystemExistence ExistsAsync
		{
			get
			{
				// The parent's result is reused only for plain folders (no ContainerDetails) whose
				// check has finished. Otherwise a disk check is queued and Unknown is returned
				// until it raises ExistsAsyncProp.
				if (existsCache == FileSystemExistence.Unknown)
				{
					var parentFolder = ParentFolder;
					if (parentFolder != null && parentFolder.Folder?.ContainerDetails == null)
					{
						var parentExistence = parentFolder.ExistsAsync;
						if (parentExistence != FileSystemExistence.Unknown && parentExistence != FileSystemExistence.Pending)
							existsCache = parentExistence;
					}

					if (existsCache == FileSystemExistence.Unknown)
						AsyncLoaderStack.AddWeakReferencedToDiskLoaderQueue(this, DoCheckExists);
				}

				return existsCache;
			}
		}

		public override FileSystemExistence Exists
		{
			get
			{
				// Checks on the calling thread; the result can still be Unknown, because
				// DoCheckExists bails out when the file's usage counter is 0.
				if (existsCache == FileSystemExistence.Unknown)
					DoCheckExists(this);
				return existsCache;
			}
		}

		public bool HasCheckedExists => existsCache != FileSystemExistence.Unknown;

		public ImageSlot Slot { get; }

		/// <summary>
		/// With ThumbnailOverride true, the dimensions come from the stored thumbnail metadata
		/// instead of the frame itself; height follows the same rule.
		/// </summary>
		public override int? ImageWidth => Slot == null 
			? (int?)null 
			: ThumbnailOverride == true
				? Slot.Metadata?.ThumbWidth
				: Slot.Width;

		public override int? ImageHeight => Slot == null 
			? (int?)null 
			: ThumbnailOverride == true
				? Slot.Metadata?.ThumbHeight
				: Slot.Height;

		public override string ImageFormat => Slot?.Format.LimitTo(7);

		public override bool HasSlot => Slot != null;

		public override int? SlotIndex => Slot?.Index;

		/// <summary>
		/// A file probed as an image or movie whose statistics report zero frames.
		/// </summary>
		public override bool JustData => (File.ProbedImage || File.ProbedMovie) && FileStats?.FrameCount == 0;

		public override GenericObjectWrapper<object> CategoryInfo
		{
			get
			{
				// Each read starts a new weakly referenced background load at DataBind priority;
				// InvalidateCategoryInfo raises the change so bindings read it again and reload.
				if (!AppState.FeatureSet.FeatureCategories)
					return null;

				var weakThis = this;

				return weakThis.AppState.ContextAccessor.CreateWeakReferencedAsyncTask<FileInformation, object>(
					$"load categoryinfo for: {weakThis}",
				     weakThis, FileCategoryFromSlot, DispatcherPriority.DataBind
					);
			}
		}

		public override FileHashInfoCollection HashStatus => new FileHashInfoCollection(this);

		public override IVfsFile FullPath => File.ToVfs();

		public override string FullPathString => FullPath?.ToString();

		public override long FileSize => File.Size;

		[CLSCompliant(false)] // WPF has no concept of unsigned datatypes
		public FolderInformation ParentFolder
		{
			// Null when there is no current folder-tree snapshot or the folder isn't in it.
			get { return AppState.FolderTreeController.CurrentSnapshot?.TryGetFolder(File.FolderId); }
		}

		#endregion

		#region interface implementations

		bool IFileFilterProvider.SupportsRecursive => false;

		public override string ToString() =>  "FiI for " + File.GetFullPathString();

		#endregion

		#region IComparable

		/// <summary>
		/// A non-FileInformation sorts before this one. Within a folder, names compare by current
		/// culture; otherwise ordering is delegated to the parent folders.
		/// </summary>
		int IComparable.CompareTo(object obj)
		{
			var fi = obj as FileInformation;
			if (fi == null)
				return 1;

			if (File.FolderId == fi.File.FolderId)
				return String.Compare(NormalizedName, fi.NormalizedName, StringComparison.CurrentCulture);

			return ((IComparable)ParentFolder).CompareTo(fi.ParentFolder);
		}

		#endregion

		#region service methods

		public void ToggleFlaggedForProcessing()
		{
			// Only way to show a known invalid frame is that the toggle button is selected via UI based on a getter earlier than the refresh
			// which marked this information invalid, therefore it is save to return without having done the flagging.
			if (existsCache == FileSystemExistence.Unavailable)
				return;

			// Passing null instead of a bool leaves the new state to
			// AppState.ChangeFlaggedForProcessing.
			AppState.ChangeFlaggedForProcessing(new[] { File }, null);
			OnPropertyChanged(FlaggedForProcessingProp);
		}

		Func<DoublePicsEntities, Expression<Func<File, bool>>> IFileFilterProvider.GetFileFilter(bool recursive)
		{
			if (recursive)
				throw new NotSupportedException("Recursive is not supported!");

			// The id is copied to a local so the expression tree captures a plain long rather than
			// this instance; the context argument is ignored.
			var id = File.FileId;
			return _ => file => file.FileId == id;
		}

		IFileFilterProvider IFileFilterProvider.HandleFolderTreeSnapshotChange(FolderTreeSnapshot newSnapShot)
		{
			var file = File;

			// Check for a) file still existing & b) same folder (folderId could be the same but it is now a new tree node object with new retrieval preconditions
			var folder = newSnapShot.TryGetFolder(file.FolderId);
			// Folder entities are compared by reference, so a folder reloaded under the same id
			// counts as different and drops this filter.
			if (folder == null || folder.Folder != file.ParentFolder)
				return null;

			// same image file object with new snapshot
			return new FileInformation(file, newSnapShot.AppState, null);
		}

		#endregion

		#region internal methods

		// special roots might have no import dir.
		private static void DoCheckExists(FileInformation fi)
		{
			// Static so the disk loader queue can hold this instance only weakly and pass it back.
			var file = fi.File;

			// no longer interested cause list already done or not set? => no gui access going on by us
			if (fi.existsCache != FileSystemExistence.Unknown || file == null || file.DetachPreventingUsageCounter == 0)
				return;

			fi.existsCache = file.Exists();
			fi.OnPropertyChanged(ExistsAsyncProp);
		}

	    internal void ResetCachedExistsValue()
	    {
		    // A file without a parent folder is permanently Unavailable; otherwise the cache goes
		    // back to Unknown so the next ExistsAsync read rechecks the disk.
		    if (File.ParentFolder == null)
		    {
			    existsCache = FileSystemExistence.Unavailable;
		    }
		    else
		    {
			    if (existsCache == FileSystemExistence.Unknown)
				    return;
			    existsCache = FileSystemExistence.Unknown;
		    }

			OnPropertyChanged(ExistsAsyncProp);
	    }

		private void FlaggedForProcessingChangedHandler(object sender, GenericObjectEventArgs<IReadOnlyCollection<long>> args)
		{
			if (!args.Data.Contains(File.FileId))
				return;

			ResetCachedExistsValue();
			OnPropertyChanged(FlaggedForProcessingProp);
		}

		private void FolderStatusChangedHandler(object sender, GenericObjectEventArgs<IReadOnlyCollection<long>> args)
		{
			// Folder status can change the path, so both path properties are re-raised along with
			// existence.
			if (!args.Data.Contains(File.FolderId))
				return;

			ResetCachedExistsValue();

			// decisive improvement, Full Path and all its string props could be changed
			OnPropertyChanged(FullPathProp);
			OnPropertyChanged(FullPathStringProp);
		}

		internal void InvalidateCategoryInfo()
		{
			OnPropertyChanged(CategoryInfoProp);
		}

		#endregion

		#region internals: support methods

		internal override BitmapFrame TrySpecialDecode(IImageExtractor decoder, StreamWithVfsSource strm, out INonGarbageHelper nonGarbageHelper)
		{
			// Special decoding applies only to an explicitly chosen, non-first embedded frame
			// within the decoder's expected range.
			if (indexAgnostic || Slot == null || HasExternalImageFrame || Slot.Index == 0 || Slot.Index > decoder.ExpectedHighestFrameNumber)
			{
				nonGarbageHelper = null;
				return null;
			}

			// One helper per file is shared through a weak reference; the lock makes concurrent
			// frame loads of the same file create only one helper.
			var cacheItem = AppState.MultiImageDecodeHelperCache.GetOrAdd(File.FileId, _ => new WeakReference<MultiImageDecodeHelper>(null));
			MultiImageDecodeHelper helper;
			lock (cacheItem )
			{
				if (!cacheItem.TryGetTarget(out helper))
				{
					helper = new MultiImageDecodeHelper(decoder, strm);
					cacheItem.SetTarget(helper);
				}

				// Returned to the caller to keep the helper alive, since the cache holds it only
				// weakly.
				nonGarbageHelper = helper;
			}

			// The expected frame count can exceed the real one; for example, Index 3 with 3
			// decoded frames makes the indexer throw.
			return Slot.Index < helper.FrameCount
				? helper[Slot.Index].Frame
				: null;
		}

		protected override BitmapSource LoadPatternThumbnail(System.Threading.CancellationToken cancellation)
		{
			// Nothing is loaded for a file no longer held by a usage counter or when the load was
			// cancelled.
			if (File.DetachPreventingUsageCounter == 0 || cancellation.IsCancellationRequested)
				return null;

			long slotNumber;
			// An override reads the thumbnail's own slot number from metadata; a missing number
			// means there is no thumbnail.
			if (ThumbnailOverride == true)
			{
				var meta = Slot.Metadata;
				if (meta?.ThumbSlotNumber == null)
					return null;
				slotNumber = Slot.Metadata.ThumbSlotNumber.Value;
			}
			else
			{
				slotNumber = Slot.SlotNumber;
			}

			return patternHandler.GetThumbnail(slotNumber);
		}

		protected override IHashTreeStorageFile TryGetHashTreeStorageFile()
		{
			var source = AppState.HashTreeStorageHashSource;
			// The Hashes bitmask from the statistics avoids a database query when the file has no
			// hash from the storage's source.
			if (source == null || FileStats == null || (FileStats.Hashes & source.HashSource.BitMask) == 0)
				return null;

			return TryGetHashTreeStorageFile(GetHashTreeStorageHash());
		}

		private byte[] GetHashTreeStorageHash()
		{
			// Runs in a database context so the Hashes collection can be loaded; SingleOrDefault
			// yields null when the file has no hash from that source.
			return AppState.ContextAccessor.ExecuteAgainstContext<byte[]>(
				$"query HST hash for file #{File.FileId}",
				wc =>
				{
					wc.DB.Entry(File).Collection(File.HashesExpression).LoadIfNotLoaded();
					return File.Hashes
						.Where(h => h.Source == AppState.HashTreeStorageHashSource.HashSource)
						.Select(h => h.Value)
						.SingleOrDefault();
				},
				DispatcherPriority.Normal
				);
		}

		protected override IVfsFile TryGetFastPreviewFile()
		{
			// filter out overriden thumbs
			if (ThumbnailOverride != null || Slot == null)
				return null;

			// A RelativePath of "*" means the external frame lives in the MD5-named .wdp preview
			// store.
			if (Slot.FastPreviewMd5 != null || ExternalImageFrame?.RelativePath == "*")
			{
				var normalizedFastPreviewMd5 = Slot.FastPreviewMd5 ?? ExternalImageFrame.Md5;
				var md5Bytes = normalizedFastPreviewMd5.ToByteArray();
				var cacheFile = new PreviewCacheStorageFile(
					AppState.PatternCollection.GetMd5StoreFileName(md5Bytes, ".wdp"),
					 md5Bytes
				    );

				if (cacheFile.Exists)
					return cacheFile;
			}

			// Falls back to the hash tree storage preview for this frame index, returned only if
			// it exists.
			var hashFile = TryGetHashTreeStorageFile();
			var hashStorageVfsFile = hashFile?.Source?.GetPreviewImageFile(Slot.Index);

			return hashStorageVfsFile != null && hashStorageVfsFile.Exists
				? hashStorageVfsFile
				: null;
		}

		protected override IVfsFile DetermineSlotFrameFullPath(bool preferImage, out bool isOriginalFile)
		{
			isOriginalFile = true;

			// The original file is used when there is no external frame path or the caller doesn't
			// prefer the image.
			if (String.IsNullOrWhiteSpace(ExternalImageFrame?.RelativePath) || !preferImage)
				return File.ToVfs();

			string path;
			if (ExternalImageFrame.RelativePath == "*")
			{
				isOriginalFile = false;
				var md5Bytes = ExternalImageFrame.Md5.ToByteArray();
				path = AppState.PatternCollection.GetMd5StoreFileName(md5Bytes, ".wdp");
				// When the store file is missing, the hash tree storage preview is tried;
				// otherwise the store path is returned even if the file doesn't exist.
				if (!Alphaleonis.Win32.Filesystem.File.Exists(path) && AppState.HashTreeStorage != null)
				{

					var hashStorageVfsFile = TryGetHashTreeStorageFile()?.Source?.GetPreviewImageFile(Slot.Index);
					if (hashStorageVfsFile != null && hashStorageVfsFile.Exists)
						return hashStorageVfsFile;
				}

				return new PreviewCacheStorageFile(path, md5Bytes);
			}

			// Without a parent folder, the relative path cannot be resolved, so the original file
			// is returned and isOriginalFile stays true.
			if (File.ParentFolder == null)
				return File.ToVfs();

			// The relative path is resolved against the parent folder's full path and wrapped as a
			// long-path file.
			path = System.IO.Path.Combine(File.ParentFolder.GetFullPathString(), ExternalImageFrame.RelativePath);
			isOriginalFile = false;

			return new LongPathVfsFile(path);
		}

		#endregion
	}
}
