/*
 * Maps stored folder and file records onto live file-system or virtual paths, and keeps a list of
 * the drives that are mounted right now. The static constructor fills the drives map and then
 * keeps it current from WMI events. Exists and ToVfs use that map to resolve a medium to the
 * drive's current root, or to report it as disconnected. FindOrCreateMedium works through a series
 * of database filters to match a volume to a stored Medium, creating one if none matches, then
 * updates its label, size, serial and root path. Folder and file records resolve recursively
 * through their parent folders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Management;
using SolriNix.Common.WMI;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.StoreModel;
using SolriNix.VirtualFileSystem;
using SolriNix.VirtualFileSystem.Interop.AlphaFS;
using SolriNix.VirtualFileSystem.Interop.Xceed;
using JetBrains.Annotations;
using LinqKit;
using Microsoft.VisualBasic.FileIO;
using Xceed.FileSystem;
using DriveType = System.IO.DriveType;

namespace SolriNix.DoublePics.LogicalModel
{
	public static class MediaManager
	{
		public static readonly Guid UserCreatedRootGuid = Guid.Empty;

		public static readonly Guid IntegrationJobsParserGuid = Guid.Parse("{5CEA5DAB-05BA-4081-B445-8425045AF405}");

		private const string UNC = "UNC";

		private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Key is (root directory file index, volume serial) and the value is the root path where
		/// that volume is mounted now. Both casts in TrackMedium must match the casts in
		/// FindOrCreateMedium, or lookups miss.
		/// </summary>
		private static readonly ConcurrentDictionary<Tuple<long, int>, string> drives =
			new ConcurrentDictionary<Tuple<long, int>, string>();

		/// <summary>
		/// May also be triggered if some local drive is unmounted.
		/// </summary>
		[CanBeNull]
		public static event EventHandler LogicalDisksChanged;

		static MediaManager()
		{
			// Drives that are not ready are skipped, so media present at startup but not ready are
			// treated as disconnected until a WMI creation event arrives.
			foreach (DriveInfo drive in DriveInfo.GetDrives())
			{
				if (!drive.IsReady)
					continue;
				TrackMedium(drive.RootDirectory.FullName);
			}
			// The query polls every 3 seconds for creation and deletion of logical disks and
			// excludes modification events, so the handler only ever sees mounts and removals.
			try
			{
				var mw = new ManagementEventWatcher(new WqlEventQuery("select * from __InstanceOperationEvent within 3"
				                                                      + @" where TargetInstance isa 'Win32_LogicalDisk' and __CLASS != '__InstanceModificationEvent'"));
				mw.EventArrived += LogicalDiskEventArrived;
				mw.Start();
			}
			catch (NotImplementedException ex)
			{
				// Mono has no WMI: drives mounted later are then not tracked.
				logger.Warn(ex, "no WMI, drive changes are not tracked: {0}", ex.Message);
			}
		}

		private static readonly Func<char, bool> CharIsControlDelegate = char.IsControl;

		[NotNull]
		public static string ReplaceControlCharacters([NotNull] string name)
		{
			// Fast path: a name without control characters is returned as the same instance and
			// nothing is logged.
			if (!name.Any(CharIsControlDelegate))
				return name;

			// Each control character is replaced one for one, so the length is kept; for example
			// "a\tb" becomes "a␣b".
			char[] nameChars = name.ToCharArray();
			for (int i = 0; i < nameChars.Length; i++)
			{
				if (char.IsControl(nameChars[i]))
					nameChars[i] = '␣';
			}

			string newName = new string(nameChars);

			logger.Warn("repaired name: '{0}' (from: '{1})'", newName, name);
			return newName;
		}

		/// <summary>
		/// May return <see cref="FileSystemExistence.Unknown"/> if the volume media is not currently recorded in the store.
		/// </summary>
		public static FileSystemExistence Exists([NotNull] this Folder folder)
		{
			var container = folder.ContainerDetails;
			// A folder that stands for a container file exists exactly when that file does.
			if (container?.File != null)
			{
				return container.File.Exists();
			}

			var parent = folder.ParentFolder;
			if (parent != null)
			{
				// Children inside a container cannot be checked on disk.
				if (parent.ContainerDetails != null)
				{
					return FileSystemExistence.UncheckableVirtual;
				}

				// Recurses up the parent chain. Only Unknown or Exists lets the check continue, so
				// a Missing or Disconnected ancestor decides the result for this folder.
				FileSystemExistence result = parent.Exists();
				if (result != FileSystemExistence.Unknown && result != FileSystemExistence.Exists)
					return result;
			}

			if (folder.RootDetails is Medium medium)
			{
				//check if drive with volume serial number is currently present, i.e. if some media row's folder tree's root folder has a corresponding hard disk root directory file id mounted
				if (medium.RootDirFileIndex != null && medium.VolumeSerialNumber != null && !medium.DefaultRootName.StartsWith(@"\\")
				    && !drives.ContainsKey(Tuple.Create(medium.RootDirFileIndex.Value, medium.VolumeSerialNumber.Value)))
				{
					return FileSystemExistence.Disconnected;
				}
			}

			if (folder.RootDetails is CustomParserRootFolder)
			{
				return FileSystemExistence.UncheckableVirtual;
			}

			// Falls back to probing the resolved path. For a medium, ToVfs picks the current mount
			// point or DefaultRootName.
			return folder.ToVfs().Exists ? FileSystemExistence.Exists : FileSystemExistence.Missing;
		}

		public static FileSystemExistence Exists([NotNull] this StoreModel.File file)
		{
			var parent = file.ParentFolder;
			if (parent != null)
			{
				if (parent.ContainerDetails != null)
				{
					return FileSystemExistence.UncheckableVirtual;
				}

				// Same ancestor rule as the folder overload.
				FileSystemExistence result = parent.Exists();
				if (result != FileSystemExistence.Unknown && result != FileSystemExistence.Exists)
					return result;
			}

			IVfsFile vfile = file.ToVfs();
			if (vfile != null)
				return vfile.Exists ? FileSystemExistence.Exists : FileSystemExistence.Missing;

			// Reached when ToVfs returns null, which in the code shown happens when the file has
			// no parent folder.
			return FileSystemExistence.NoParser;
		}

		[NotNull]
		public static IVfsFolder ToVfs([NotNull] this Folder folder)
		{
			if (folder.ContainerDetails is ContainerFileFolder container)
			{
				var xceed2GuidArrayZippedProject = Guid.Parse("e5944c15-3af7-47a8-b06a-19b122d9428f");
				// A container with this parser GUID is opened through its own file as an
				// XceedZipFileMedium. Any other parser gets an empty placeholder root.
				if (container.ParserGUID == xceed2GuidArrayZippedProject)
				{
					return new XceedZipFileMedium(container.File.ToVfs()).RootFolder;
				}

				return new UnregisteredCustomParserVfsMedium(container.ParserGUID).RootFolder;
			}
			if (folder.RootDetails is CustomParserRootFolder customParserRootFolder)
			{
				return new UnregisteredCustomParserVfsMedium(customParserRootFolder.ParserGUID).RootFolder;
			}
			if (folder.ParentFolder != null)
			{
				// Resolves recursively, with each level looking up its child by name under the
				// parent's resolved folder.
				return folder.ParentFolder.ToVfs().GetFolder(folder.Name);
			}
			if (folder.RootDetails == null)
			{
				// A parentless folder without root details becomes a detached in-memory folder.
				return new XceedVfsFolder(new MemoryFolder().GetFolder(folder.Name));
			}
			var medium = (Medium) folder.RootDetails;
			// Example: a medium recorded as E:\ whose serial and index are now tracked at F:\
			// resolves to F:\. An untracked medium, a UNC medium or one without a serial uses
			// DefaultRootName.
			if (medium.RootDirFileIndex == null || medium.VolumeSerialNumber == null
			    || medium.DefaultRootName.StartsWith(@"\\")
			    || !drives.TryGetValue(Tuple.Create(medium.RootDirFileIndex.Value, medium.VolumeSerialNumber.Value), out string path))
			{
				path = medium.DefaultRootName;
			}

			return new LongPathVfsFolder(path);
		}

		[CanBeNull]
		public static IVfsFile ToVfs([NotNull] this StoreModel.File file)
		{
			var parent = file.ParentFolder;
			IVfsFolder parentVfs = parent?.ToVfs();
			return parentVfs?.GetFile(file.Name);
		}

		public static bool Delete([NotNull] this StoreModel.File file, bool useRecyclebin)
		{
			try
			{
				IVfsFile vfsFile = file.ToVfs();
				// Files without a real path, such as entries inside containers, are never deleted
				// and give false.
				if (vfsFile == null || !vfsFile.HasFileSystemPath)
					return false;

				if (useRecyclebin)
				{
					// The recycle bin route needs a real path and goes through the Visual Basic
					// file API.
					FileSystem.DeleteFile(vfsFile.GetFileSystemPath(), UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
				}
				else
				{
					vfsFile.Delete();
				}
				return true;
			}
			catch (UnauthorizedAccessException)
			{
			}
			catch (FileNotFoundException)
			{
			}
			catch (DirectoryNotFoundException)
			{
			}
			catch (IOException)
			{
			}
			finally
			{
			}
			// Reached after any of the caught I/O or access exceptions, so false means either not
			// deleted or not deletable.
			return false;
		}

		/// <summary>
		/// Assumes that the anticipated target folder does not yet exist
		/// </summary>
		public static void RelocateFolder([NotNull] this DoublePicsEntities context, [NotNull] Folder folder, [NotNull] IVfsFolder targetDir)
		{
			// The medium and folder chain for the target's parent are found or created first, so
			// finalFolder is always a stored folder.
			context.FindOrCreateMedium(targetDir.ParentFolder, out Folder finalFolder, null);
			Folder conflicting = finalFolder.GetSubFolderByName(targetDir.Name);
			if (conflicting != null)
				throw new InvalidOperationException("A folder with name '" + targetDir.Name + "' already exists in new target location '" + finalFolder.GetFullPathString() + "'!");
			// The folder is renamed before it is moved, so RelocateTo works with the new name.
			folder.Name = targetDir.Name;
			folder.RelocateTo(finalFolder, context);
		}

		[NotNull]
		public static Folder FindOrCreateFolder([NotNull] this RootFolder root, [NotNull] IVfsFolder path, [CanBeNull] Action<Folder> creationNotification, [NotNull] IDbSet<Folder> folderSet)
		{
			// Reversing the chain puts the root first and Skip(1) drops it. The names then run
			// from the root's child down to path itself.
			var relativePath = path.EnumerateTowardsRoot().Reverse().Skip(1).Select(di => di.Name);
			return root.FindOrCreateFolder(relativePath, creationNotification, folderSet);
		}

		[NotNull]
		public static Medium FindOrCreateMedium([NotNull] this DoublePicsEntities context, [NotNull] IVfsFolder path, out Folder folder, [CanBeNull] Action<Folder> creationNotification)
		{
			IVfsFolder hardDriveRoot = path.GetRoot();
			if (hardDriveRoot == null)
				throw new NullReferenceException("Directory \"" + path + "\" has no root!");
			string rootFullName = hardDriveRoot.GetFileSystemPath();

			var filters = new List<Expression<Func<Medium, bool>>>();
			// Each fallback filter is joined via AndExtended with a check that both
			// VolumeSerialNumber and RootDirFileIndex are null. Media that already carry a
			// hardware identity can therefore only match through the exact serial and index
			// filter.
			void addFallbackFilter(Expression<Func<Medium, bool>> filter) => filters.Add(filter.AndExtended(m => m.VolumeSerialNumber == null && m.RootDirFileIndex == null));

			ByHandleFileInformation? fileInformation = ByHandleFileInformation.GetForFileOrDirectory(rootFullName);
			int volumeSerial;
			long fileIndex;
			if (fileInformation != null)
			{
				volumeSerial = (int) fileInformation.Value.VolumeSerialNumber;
				fileIndex = (long) fileInformation.Value.FileIndex;
				// Tried first because it identifies the volume no matter which letter it is
				// mounted at.
				filters.Add(m => m.VolumeSerialNumber == volumeSerial && m.RootDirFileIndex == fileIndex);
			}
			else
			{
				volumeSerial = 0;
				fileIndex = 0;
			}

			DriveInfo drive = TryCreateDriveInfo(rootFullName);
			if (drive != null)
			{
				string driveTypeString = (drive.DriveType).ToString();
				// Removable and optical media are matched by type, label and size before drive
				// letter, because the letter can change between mounts.
				if ((drive.DriveType == DriveType.CDRom || drive.DriveType == DriveType.Removable) && drive.IsReady)
				{
					addFallbackFilter(m => m.DriveType == driveTypeString && m.Folder.Name == drive.VolumeLabel && m.TotalSize == drive.TotalSize);
				}
				addFallbackFilter(m => m.DriveType == driveTypeString && m.DefaultRootName == drive.Name);
			}
			else
			{
				addFallbackFilter(m => m.DefaultRootName == rootFullName);
			}

			// Filters are tried lazily in order and the first that yields a medium wins. Only root
			// media (folder without a parent) are considered. SingleOrDefault throws if one filter
			// matches more than one medium.
			Medium medium = filters.Select(filter => context.Media.Where(m => m.Folder.ParentFolderId == null).SingleOrDefault(filter)).NonNull().FirstOrDefault();
			bool wasNew = medium == null;
			if (medium == null)
			{
				medium = context.Media.Create();
				medium.Folder = context.Folders.Create();
				if (drive != null)
				{
					// Sets network defaults first. For a real drive the type, format, label and
					// size are then overwritten.
					InitializeNewMedium(medium, drive.RootDirectory);
					medium.DriveType = drive.DriveType.ToString();
					if (drive.IsReady)
					{
						medium.DriveFormat = drive.DriveFormat;
						medium.Folder.Name = drive.VolumeLabel;
						medium.TotalSize = drive.TotalSize;
					}
					else
					{
						medium.DriveFormat = "NOT READY";
						medium.Folder.Name = "NOT READY";
					}
				}
				else
				{
					InitializeNewMedium(medium, new DirectoryInfo(hardDriveRoot.GetFileSystemPath()));
				}
				context.Media.Add(medium);
			}

			// The label of an existing medium follows the volume's current label whenever the
			// drive is ready.
			if (drive is { IsReady: true })
			{
				if (medium.Folder.Name != drive.VolumeLabel)
					medium.Folder.Name = drive.VolumeLabel;
			}
			else
			{
				if (medium.DriveType == UNC)
				{
					medium.DriveType = DriveType.Network.ToString();
				}
			}

			if (fileInformation != null)
			{
				// The serial and index are recorded only once, and a zero serial counts as no
				// value. This matches MigrateOldData, which turns stored 0/0 pairs into null.
				if (medium.VolumeSerialNumber == null && medium.RootDirFileIndex == null && volumeSerial != 0)
				{
					medium.VolumeSerialNumber = volumeSerial;
					medium.RootDirFileIndex = fileIndex;
				}
			}

			var diskFS = new DiskFreeSpace(rootFullName, useCache: false);
			var totalSize = (long) diskFS.TotalNumberOfBytes;
			// The size is updated only when the free-space query succeeded, so a failed query
			// keeps the stored value.
			if (!diskFS.Failed)
			{
				if (totalSize != medium.TotalSize)
					medium.TotalSize = totalSize;
			}

			if (medium.DefaultRootName != rootFullName)
				medium.DefaultRootName = rootFullName;

			// The new medium's root folder is reported before any subfolders FindOrCreateFolder
			// creates below it.
			if (wasNew && creationNotification != null)
				creationNotification(medium.Folder);
			folder = medium.FindOrCreateFolder(path, creationNotification, context.Folders);
			return medium;
		}

		public static void MigrateOldData([NotNull] this IDbSet<Medium> mediumQuery)
		{
			string networkType = DriveType.Network.ToString();
			// Legacy rows have "UNC" in both type and format. Only the type is changed, so the
			// format still marks them.
			foreach (Medium medium in mediumQuery.Where(m => m.DriveType == UNC && m.DriveFormat == UNC))
			{
				medium.DriveType = networkType;
			}

			foreach (Medium medium in mediumQuery.Where(m => m.VolumeSerialNumber == 0 && m.RootDirFileIndex == 0))
			{
				medium.VolumeSerialNumber = null;
				medium.RootDirFileIndex = null;
			}
		}

		[CanBeNull]
		[DebuggerHidden]
		[DebuggerStepThrough]
		[DebuggerNonUserCode]
		private static DriveInfo TryCreateDriveInfo(string driveName)
		{
			try
			{
				// The DriveInfo constructor throws ArgumentException for roots that are not drive
				// letters, such as UNC shares, and those give null here.
				return new DriveInfo(driveName);
			}
			catch (ArgumentException)
			{
			}
			return null;
		}

		private static void InitializeNewMedium([NotNull] Medium medium, [NotNull] DirectoryInfo root)
		{
			medium.DefaultRootName = root.FullName;
			medium.DriveFormat = UNC;
			medium.DriveType = DriveType.Network.ToString();
			medium.Folder.Name = root.Name;
		}

		private static void TrackMedium(string rootPath)
		{
			ByHandleFileInformation? fileInformation = ByHandleFileInformation.GetForFileOrDirectory(rootPath);
			if (fileInformation == null)
				return;
			ulong fileIndex = fileInformation.Value.FileIndex;
			int volumeSerial = (int) fileInformation.Value.VolumeSerialNumber;
			var rootFileAndVolumeSerialNumber = Tuple.Create((long) fileIndex, volumeSerial);
			// Overwrites any earlier path for the same volume, so a remount at a new letter
			// replaces the old mapping.
			drives[rootFileAndVolumeSerialNumber] = rootPath;
		}

		private static void LogicalDiskEventArrived(object sender, EventArrivedEventArgs e)
		{
			// DeviceID is a bare drive letter with a colon, so the backslash produces a root path
			// such as "E:\".
			string rootPath = new LogicalDisk((ManagementBaseObject) e.NewEvent.Properties["TargetInstance"].Value).DeviceID + @"\";
			if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
			{
				// Works on a snapshot and removes every volume recorded at that root, compared
				// case-insensitively.
				foreach (KeyValuePair<Tuple<long, int>, string> kvp in drives.ToArray())
				{
					if (kvp.Value.Equals(rootPath, StringComparison.OrdinalIgnoreCase))
						drives.TryRemove(kvp.Key, out string _);
				}
			}
			else
			{
				TrackMedium(rootPath);
			}
			// Raised for both mounts and removals.
			LogicalDisksChanged.Fire();
		}

		/// <summary>
		/// Placeholder medium for parsers that cannot be resolved here. Each read of RootFolder
		/// returns a new empty in-memory folder, and equality depends only on the parser GUID.
		/// </summary>
		private sealed class UnregisteredCustomParserVfsMedium : XceedVfsMedium
		{
			public UnregisteredCustomParserVfsMedium(Guid guid)
			{
				Guid = guid;
			}

			public Guid Guid { get; }

			public override IVfsFolder RootFolder
			{
				get
				{
					return new XceedVfsFolder(new MemoryFolder(), this);
				}
			}

			public override bool Equals(IVfsMedium other)
			{
				return other is UnregisteredCustomParserVfsMedium u2 && u2.Guid == Guid;
			}

			public override string ToString()
			{
				return "[!" + Guid + "!]";
			}

			protected override void Dispose(bool disposing) { }
		}
	}
}
