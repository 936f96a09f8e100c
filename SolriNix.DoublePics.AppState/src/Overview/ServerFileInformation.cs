/*
 * Presents a file known to the server as a FileInformationBase for lists, thumbnails and previews.
 * An instance is built either from a search hit or from server FileInfo/SlotInfo data, and each
 * property reads whichever source is present. For hit-based instances the slot details are fetched
 * lazily while the thumbnail loads, and that step raises property-change notifications for the
 * values that become available. Previews and hash status come from hash-tree storage, keyed by the
 * slot's HashTreeID.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Threading;
using System.Windows.Media.Imaging;
using Alphaleonis.Win32.Filesystem;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Main;
using SolriNix.DoublePics.AppState.Search.Results;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.Core.Hashing;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.Repo;
using SolriNix.Public.DoublePics.REST;
using SolriNix.Public.DoublePics.REST.Types;
using SolriNix.Public.DoublePics.REST.Types.Filter;
using SolriNix.Public.DoublePics.REST.Types.HashTree;
using SolriNix.Public.DoublePics.REST.Types.Slots;
using SolriNix.VirtualFileSystem;
using JetBrains.Annotations;
using NLog;
using FileInfo = SolriNix.Public.DoublePics.REST.Types.Filter.FileInfo;
using Path = Alphaleonis.Win32.Filesystem.Path;


namespace SolriNix.DoublePics.AppState.Overview
{
	/// <summary>
	/// Instances built from FileInfo are always the nested subclass, which supplies AppState;
	/// hit-based instances take AppState from the hit's group.
	/// </summary>
	public class ServerFileInformation : FileInformationBase, IComparable
	{
		/// <summary>
		/// Null for hit-based instances until LoadPatternThumbnail assigns it.
		/// </summary>
		private FileInfo fileInfo;

		/// <summary>
		/// Categories are unknown at first, so the wrapper starts empty and is filled once slot
		/// details arrive.
		/// </summary>
		internal ServerFileInformation(ServerImageHit hitInfo)
		{
			this.HitInfo = hitInfo;
			this.CategoryInfo = new GenericObjectWrapper<object>(null);
		}

		private ServerFileInformation(FileInfo fileInfo)
		{
			this.fileInfo = fileInfo;
			this.CategoryInfo = new GenericObjectWrapper<object>(this.fileInfo.Categories);
		}

		public override FileSystemExistence Exists
		{
			get { return FileSystemExistence.DoesExist; }
		}

		public override IVfsFile FullPath => TryGetHashTreeStorageFile();

		/// <summary>
		/// Without FileInfo the path is built from the hit's server path, with "???" standing in
		/// for that path when there is no hit.
		/// </summary>
		public override string FullPathString => fileInfo?.FullPath ?? Path.Combine(HitInfo?.ServerPath ?? "???", FileName);

		/// <summary>
		/// -1 marks an unknown size, which is the value until FileInfo is present.
		/// </summary>
		public override long FileSize => fileInfo?.FileSize ?? -1;

		public override int? ImageWidth
		{
			get
			{
				var slotInfo = fileInfo as SlotInfo;
				return slotInfo == null ? HitInfo?.Storage.Width : slotInfo.Width;
			}
		}

		public override int? ImageHeight
		{
			get
			{
				var slotInfo = fileInfo as SlotInfo;
				return slotInfo == null ? HitInfo?.Storage.Height : slotInfo.Height;
			}
		}

		public override string ImageFormat
		{
			get
			{
				var slot = fileInfo as SlotInfo;
				return slot?.Format.LimitTo(7, "..");
			}
		}

		public override bool HasSlot => HitInfo != null || fileInfo is SlotInfo;

		public override bool IsMultiImage => ((fileInfo as SlotInfo)?.OtherImageCount ?? 0) > 0;

		public override int? ImageCount
		{
			get
			{
				var slot = fileInfo as SlotInfo;
				// Counts this image plus its others, so an OtherImageCount of 2 gives 3.
				return slot == null ? null : (int?) slot.OtherImageCount + 1;
			}
		}

		public override int? SlotIndex
		{
			get
			{
				var slot = fileInfo as SlotInfo;
				return slot == null ? HitInfo?.Storage?.ServerImageIndex : slot.Index;
			}
		}

		public override bool JustData => !HasSlot;

		public string ParentFolder => HitInfo?.ServerPath ?? Path.GetDirectoryName(fileInfo?.FullPath);

		public override GenericObjectWrapper<object> CategoryInfo { get; }

		public override FileHashInfoCollection HashStatus => this.FileInfo == null ? null : new FileHashInfoCollection(this);

		public override AppState AppState => HitInfo?.Group.AppState;

		/// <summary>
		/// When fileInfo is still null, GetOrCreatePatternThumbnail is called first.
		/// LoadPatternThumbnail is the member here that assigns fileInfo for hit-based instances.
		/// </summary>
		internal FileInfo FileInfo
		{
			get
			{
				if (fileInfo == null)
					GetOrCreatePatternThumbnail();
				return fileInfo;
			}
		}

		[CanBeNull]
		internal ServerImageHit HitInfo { get; }

		protected override string FileName => HitInfo?.Storage.Name ?? Path.GetFileName(fileInfo?.FullPath);

		protected override bool HasPatternThumb => true;

		protected override double? OffsetValue => (fileInfo as SlotInfo)?.Offset;

		/// <summary>
		/// Background loads are queued on the network loader queue instead of being started
		/// directly.
		/// </summary>
		protected override AsyncTaskStarter AsyncTaskStarter => (run, token) => AsyncLoaderStack.AddToNetworkLoaderQueue(this, fi => run());

		public static ServerFileInformation CreateForSlotInfo(FileInfo fileInfo, AppState appState)
		{
			return new FileInfoBasedServerFileInformation(fileInfo, appState);
		}

		/// <summary>
		/// Objects of other types return 1. Otherwise items are ordered by parent folder, then by
		/// normalized name, using the current culture with case taken into account.
		/// </summary>
		int IComparable.CompareTo(object obj)
		{
			var other = obj as ServerFileInformation;
			if (other == null)
				return 1;

			int cmp = string.Compare(ParentFolder, other.ParentFolder, StringComparison.CurrentCulture);
			if (cmp != 0)
				return cmp;

			return string.Compare(NormalizedName, other.NormalizedName, StringComparison.CurrentCulture);
		}

		/// <summary>
		/// A preview exists only for a SlotInfo carrying a HashTreeID while hash-tree storage is
		/// available; a preview file that does not exist yields null.
		/// </summary>
		protected override IVfsFile TryGetFastPreviewFile()
		{
			var slotInfo = fileInfo as SlotInfo;
			var storage = this.AppState.HashTreeStorage;
			if (slotInfo?.HashTreeID == null || storage == null)
				return null;

			var previewFile = storage.GetStorageFile(slotInfo.HashTreeID)?.GetPreviewImageFile(slotInfo.Index);
			return previewFile == null || !previewFile.Exists ? null : previewFile;
		}

		/// <summary>
		/// Slot data that already carries thumbnail bytes can be decoded without going through the
		/// server.
		/// </summary>
		protected override bool CanLoadPatternThumbnailLockFree() { return (this.fileInfo as SlotInfo)?.Thumb != null; }

		/// <summary>
		/// The order of preference is embedded thumbnail bytes, then a server thumbnail by slot
		/// number, then one by hit file ID and image index. Only the last path fetches slot details
		/// and raises change notifications for size, hash status and format. The OnLoad cache
		/// option copies the pixels so the memory stream can be disposed immediately.
		/// </summary>
		protected override BitmapSource LoadPatternThumbnail(CancellationToken cancellation)
		{
			var communicator = AppState.ServerConnection?.Communicator;
			if (communicator == null)
				return null;

			var storage = HitInfo?.Storage;
			var slot = this.fileInfo as SlotInfo;
			if (storage == null && slot == null)
				return null;

			if (slot != null)
				if (slot.Thumb != null)
				{
					using (var mem = new MemoryStream(slot.Thumb))
						return BitmapFrame.Create(mem, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
				}
				else
					return communicator.GetThumbnail(slot.SlotNumber);

			long newDataSize;
			var bs = communicator.GetThumbnail(storage.ServerFileId, storage.ServerImageIndex, out newDataSize);
			if (null == this.fileInfo)
			{
				var freshFileInfo = this.fileInfo = communicator.GetSlotInfo(storage.ServerFileId, storage.ServerImageIndex);
				if (freshFileInfo != null)
				{
					this.OnPropertyChanged(FileSizeProp);
					this.OnPropertyChanged(HashStatusProp);
					this.OnPropertyChanged(ImageFormatProp);
					this.CategoryInfo.DataObj = freshFileInfo.Categories;
				}
			}
			return bs;
		}

		protected override IVfsFile DetermineSlotFrameFullPath(bool preferImage, out bool isOriginalFile)
		{
			isOriginalFile = false;
			// A preview path is returned only when an image is preferred and the slot has an
			// Offset; the result is never marked as the original file.
			return !preferImage || !((this.fileInfo as SlotInfo)?.Offset).HasValue ? null : TryGetFastPreviewFile();
		}

		private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
		private static readonly PropCache<ServerFileInformation> HashStatusProp = Prop(() => (Expression<Func<ServerFileInformation, FileHashInfoCollection>>) (fi => fi.HashStatus));
		private static readonly PropCache<FileInformationBase> ImageFormatProp = Prop(() => (Expression<Func<FileInformationBase, string>>) (fi => fi.ImageFormat));

		/// <summary>
		/// Reads the FileInfo property rather than the field, so a hit-based instance may load its
		/// slot details first.
		/// </summary>
		protected override IHashTreeStorageFile TryGetHashTreeStorageFile() { return TryGetHashTreeStorageFile(this.FileInfo?.HashTreeID); }

		private sealed class FileInfoBasedServerFileInformation : ServerFileInformation
		{
			public FileInfoBasedServerFileInformation(FileInfo fileInfo, AppState appState)
				: base(fileInfo) { this.AppState = appState; }

			public override AppState AppState { get; }
		}
	}
}
