/*
 * Holds one group of image hits from a search, guarding its list by locking on the list itself and
 * exposing it through a cached read-only wrapper. It derives state from the hits: the first hit,
 * whether every file is gone, and a lazily computed count of distinct categories. It pushes
 * false-positive changes to the database through the app state's context accessor and copies the
 * group's existing files into a folder. EnsurePrimaryFileAssigned expects the list to be filled
 * first, and FlagEmpty clears the primary file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Threading;

using SolriNix.Common;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.DoublePics.ForensicReports.HitList;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools46;
using SolriNix.WPF.Controls;

using NLog;

namespace SolriNix.DoublePics.AppState.Search.Results
{
	public class ImageGroup : PureNotifyPropertyChangedBase, IHitGroup
	{
		private const Int32 PreviewCount = 3;
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		protected static readonly Expression<Func<ImageGroup, Boolean>> AllFilesAreGoneExpression = ig => ig.AllFilesAreGone;
		private static readonly Expression<Func<ImageGroup, FileInformationBase>> PrimaryFileExpression = ig => ig.PrimaryFile;

		private static readonly Expression<Func<ImageGroup, Int32>> GroupNumberExpression = ig => ig.GroupNumber;

		/// <summary>
		/// The single backing store: Items, InternalList and IHitGroup.Items all view it, and
		/// members that enumerate it lock on it.
		/// </summary>
		private readonly List<ImageHitBase> list;

		// Access to Items is always done by the UI, basically on every pass, so we're caching this.
		// Also we want it to be thread-safe-ish.
		private readonly ReadOnlyCollection<ImageHitBase> readOnlyList;

		private FileInformationBase primaryFile;

		private Int32 groupNumber;

		private Int32? distinctCategoryCount;

		[CLSCompliant(false)]
		public ImageGroup(Int32 capacity, Int32 groupNumber, ImageBasedSearch search)
		{
			Search = search;
			GroupNumber = groupNumber;
			list = new List<ImageHitBase>(capacity);
			// The wrapper is a live view, so hits added later through InternalList show up in
			// Items without rebuilding it.
			readOnlyList = new ReadOnlyCollection<ImageHitBase>(list);
		}

		public Int32 GroupNumber
		{
			get
			{
				return groupNumber;
			}
			internal set 
			{
				this.ChangeAndNotify(ref groupNumber, value, GroupNumberExpression);
			}
		}

		public ImageHitBase FirstHit
		{
			get
			{
				lock (list)
				{
					// An empty group yields null; the first item must be an ImageHit or the cast
					// throws.
					return (list.Count > 0) ? (ImageHit)list[0] : null;
				}
			}
		}

		public AppState AppState
		{
			get
			{
				return Search.AppState;
			}
		}

		[CLSCompliant(false)]
		public ImageBasedSearch Search {get;}

		public ReadOnlyCollection<ImageHitBase> Items
		{
			get
			{
				return readOnlyList;
			}
		}

		IReadOnlyList<IHitItem> IHitGroup.Items
		{
			get
			{
				return Items;
			}
		}

		Int32 IHitGroup.ItemsCount
		{
			get
			{
				return readOnlyList.Count;
			}
		}

		public Boolean AllFilesAreGone
		{
			get
			{
				lock (list)
				{
					// All returns true for an empty list, so an empty group counts as all gone.
					return list.All(ih => ih.FileInfo.Exists == FileSystemExistence.Gone);
				}
			}
		}

		public FileInformationBase PrimaryFile
		{
			get
			{
				return primaryFile;
			}
			private set
			{
				this.ChangeAndNotify(ref primaryFile, value, PrimaryFileExpression);
			}
		}

		public Int32 DistinctCategoryCount
		{
			get
			{
				EnsureDistinctCategoriesCounted();

				return distinctCategoryCount ?? 0;
			}
		}

		/// <summary>
		/// Hands out the mutable list itself; writers outside this class bypass the lock unless
		/// they take it on this list.
		/// </summary>
		internal List<ImageHitBase> InternalList
		{
			get
			{
				return list;
			}
		}

		public Int32 FlagEntireGroupAsFalsePositives(FalsePositiveKind kind)
		{
			ReadOnlyCollection<ImageSlot> images;

			lock (list)
			{
				// The images are snapshotted under the lock, so the database update works on a
				// fixed set; items that are not ImageHit contribute nothing.
				images = (from ih in list.OfType<ImageHit>() select ih.Image).ToList().AsReadOnly();
			}

			return ChangeFalsePositiveKind(images, kind);
		}

		public Int32 ChangeFalsePositiveKind(IList<ImageSlot> images, FalsePositiveKind kind)
		{
			lock (list)
			{
				// The database change and the in-memory update run inside one accessor call,
				// labelled with the image count, while the list lock is held.
				return this.AppState.ContextAccessor.ExecuteAgainstContext(FormattableStringFactory.Create("FlagEntireGroupAsFalsePositives {{{0}}}", images.Count), context => {
					Int32 retval = ImageSlot.ChangeImageGroupFalsePositiveKind(context.DB, images, kind);
					// Every ImageHit after the first in the group is reassigned, whether or not
					// its image was in the given list; the return value is the count from the
					// database update.
					foreach (ImageHit ih in list.Skip(1).OfType<ImageHit>())
					{
						ih.ReassignFalsePositiveKind(kind);
					}

					return retval;
				}, DispatcherPriority.Normal);
			}
		}

		#region Copy other group members
		/// <summary>
		/// Copies the group's files that have an existing file-system path, in hit order or a
		/// re-sorted order, and returns the number planned, or 0 when fewer than two qualify.
		/// </summary>
		public Int32 CopyTo(DirectoryInfo targetDirectory, String groupStringformat, IProgressCallback pcb, NamedSortDescriptionCollection sortorderTransform, Boolean useSubDirs, Boolean invertSortOrder)
		{
			IEnumerable<ImageHitBase> hitOrderSlist;

			if (sortorderTransform != null)
			{
				// we received a sortorder transform spec. okay, here it goes ..
				// apply our own sort settings to a temp collection-view-source and use a different iterator.
				ListCollectionView temp = new ListCollectionView(InternalList);
				sortorderTransform.ApplyTo(temp, invertSortOrder);
				hitOrderSlist = temp.Cast<ImageHitBase>();
			}
			else
			{
				hitOrderSlist = InternalList;
			}

			FileInformationBase[] hitOrder = hitOrderSlist.Select(ih => ih.FileInfo).Where(fi => (fi?.SlotFrameFullPath != null) && fi.SlotFrameFullPath.HasFileSystemPath && fi.SlotFrameFullPath.Exists).ToArray();
			Int32 totalHits = hitOrder.Length;

			if (totalHits < 2)
			{
				return 0;
			}

			String prefix;

			if (useSubDirs)
			{
				prefix = String.Empty;

				String leadFileName = Path.GetFileNameWithoutExtension(hitOrder[0].NormalizedName) ?? "[namelessSlot]";
				String formattedDirName = leadFileName;

				Int32 counter = 1;

				// Example: lead name "IMG_1" with "IMG_1" and "IMG_1 (2)" already present makes
				// the counter go to 2, then 3, giving "IMG_1 (3)".
				while (Directory.Exists(Path.Combine(targetDirectory.FullName, formattedDirName)))
				{
					formattedDirName = String.Concat(leadFileName, " (", ++counter, ")");
				}

				targetDirectory = targetDirectory.CreateSubdirectory(formattedDirName);
			}
			else
			{
				// Example: group 7 with format "d4" gives "0007_", and every "0007_*.*" file is
				// deleted first, because the copy below refuses to overwrite.
				prefix = GroupNumber.ToString(groupStringformat) + "_";

				foreach (FileInfo fi in targetDirectory.EnumerateFiles(prefix + "*.*"))
				{
					logger.Trace("deleting file in way: {0} {1}", fi.Name, fi.Attributes);
					fi.Delete();
				}
			}

			// The width is at least 3 digits and comes from the full list count, not the filtered
			// one. Example: 50 items gives Log10 of about 1.7, ceiling 2, raised to 3, so "001";
			// 2000 items gives 4, so "0001".
			Int32 w = Math.Max((Int32)Math.Ceiling(Math.Log10(list.Count)), 3);
			String hitStringFormat = "d" + w;

			for (Int32 a = 0; a < hitOrder.Length; a++)
			{
				FileInformationBase fileInfo = hitOrder[a];

				// Cancellation is checked before each copy; files already copied stay, and the
				// method still returns the full planned count.
				if (pcb.IsCanceled)
				{
					break;
				}

				String rawFileName = prefix + (a + 1).ToString(hitStringFormat);
				pcb.SetProgressText(rawFileName);

				// Example: prefix "0007_", index 1 and "photo.jpg" give "0007_001_photo.jpg"; in a
				// subfolder it is "001_photo.jpg". An existing target makes CopyTo throw.
				String targetFile = Path.Combine(targetDirectory.FullName, rawFileName + "_" + fileInfo.NormalizedName);
				FileInfo fi2 = new FileInfo(fileInfo.SlotFrameFullPath.GetFileSystemPath());
				FileSystemTools.EnsureNotReadOnly(fi2.CopyTo(targetFile, false));
			}

			return hitOrder.Length;
		}
		#endregion

		internal void EnsurePrimaryFileAssigned(Boolean countDistinctCategories)
		{
			// list[0] throws on an empty list, so at least one hit must be added before this call.
			PrimaryFile = list[0].FileInfo;

			if (countDistinctCategories)
			{
				EnsureDistinctCategoriesCounted();
			}
		}

		internal void EnsureDistinctCategoriesCounted()
		{
			// Computed once and cached; hits added afterwards do not change the count.
			if (distinctCategoryCount != null)
			{
				return;
			}

			// Keys come from enabled top categories of every ImageHit, and the HashSet counts a
			// category value shared by several images only once.
			var categoryValueKeys = from ih in Items.OfType<ImageHit>()
									from ImageCategory imcat in ih.Image.ImageCategories
									where ImageCategory.IsEnabledAndTopPredicate(imcat)
									select CategoryValueKey.FromImageCategoryFunc(imcat);

			distinctCategoryCount = new HashSet<CategoryValueKey>(categoryValueKeys).Count;
		}

		internal virtual void FlagEmpty()
		{
			PrimaryFile = null;
		}
	}
}
