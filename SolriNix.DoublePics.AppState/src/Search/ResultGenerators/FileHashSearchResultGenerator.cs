/*
 * Runs a file-hash duplicate search. The constructor copies the scan repository capture, file
 * filter, hash acronym, size limits, image-data flag and description from the setup, so later
 * edits to the setup do not affect this run. CreateFileGroups initializes the captured repository,
 * loads the groups of files sharing a hash together with the set of involved folders inside a
 * database context, and then sorts every group in parallel with FileHitComparer. A null result
 * from the context call yields null without any sorting, and cancelling CancelToken stops the
 * parallel sort.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.Preparation;
using SolriNix.DoublePics.AppState.Search.Results;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.StoreModel;
using NLog;

namespace SolriNix.DoublePics.AppState.Search.ResultGenerators
{
	/// <summary>
	/// Generates all file hash search results.
	/// </summary>
	[CLSCompliant(false)]
	public partial class FileHashSearchResultGenerator : ResultGenerator<FileHashSearch>
	{
		private static readonly PropCache<FileHashSearchResultGenerator, int?> HitCountProp = Prop<FileHashSearchResultGenerator, int?>(() => fhsrg => fhsrg.HitCount);

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private static readonly PropCache<FileHashSearchResultGenerator, int?> GroupCountProp = Prop<FileHashSearchResultGenerator, int?>(() => fhsrg => fhsrg.GroupCount);

		private readonly ScanRepoCapture src;

		private readonly Expression<Func<File, bool>> fileFilter;

		private readonly string hashAcronym;

		private readonly bool loadImageData;

		private readonly long? minFileSize;

		private readonly long? maxFileSize;

		private int? hitCount;

		private int? groupCount;

		/// <summary>
		/// Initializes a new instance of the <see cref="FileHashSearchResultGenerator" /> class.
		/// </summary>
		/// <param name="target">The target.</param>
		/// <param name="setup">The setup.</param>
		public FileHashSearchResultGenerator(FileHashSearch target, FileHashSearchSetup setup)
			: base(target, null)
		{
			// No stored search is passed to the base, so StorageWasActiveOnStart is always false
			// for this generator.
			src = setup.CaptureScanRepo();
			fileFilter = setup.BuildFileFilter();
			// Captured once, because the setup moves on to the next search number after the
			// generator has been created.
			StoreDescription = setup.StoreDescription;

			hashAcronym = setup.HashAcronym;
			loadImageData = setup.LoadImageData;
			minFileSize = setup.MinimumFileSize;
			maxFileSize = setup.MaximumFileSize;
		}

		public override string StoreDescription { get; }

		public override bool CanPause => false;

        /// <summary>
        /// Gets the number of files having at least one hit.
        /// </summary>
        /// <value>
        /// The number of files with at least one hit.
        /// </value>
        public int? HitCount
        {
            get { return hitCount; }
            private set { this.ChangeAndNotify(ref hitCount, value, HitCountProp); }
        }

		public int? GroupCount
		{
			get { return groupCount; }
			private set { this.ChangeAndNotify(ref groupCount, value, GroupCountProp); }
		}

		internal IEnumerable<FileGroup> CreateFileGroups()
		{
			// The captured repository is initialized for this run first; then a slot
			// loader is built and handed to CollectFileGroups inside the context call.
			src.Initialize(AppState, CancelToken);
			var slotLoader = CreateSlotLoader();

			var resHitsList =
				AppState.ContextAccessor.ExecuteAgainstContext
				(
					DbMessage.LoadingFileHits2_LoadingHashing.Translate2FS(hashAcronym),
					workContext => CollectFileGroups(workContext, slotLoader),
					DispatcherPriority.Normal);

			// A null result from the context call ends the run without sorting.
			if(resHitsList == null)
				return null;

			// Item2 is the folder set for the hits; every hit's parent folder must be in it, or
			// the comparer's dictionary lookup throws.
			var comparer = new FileHitComparer(resHitsList.Item2);

			// sort the hits of each group by scope, folder and name
			Action<FileGroup> fileGroupModifier = grp =>
				grp.Sort(comparer);

			// Each group is sorted on its own, so the groups can be handled in parallel; a
			// cancelled token makes ForEach throw an OperationCanceledException.
			Parallel.ForEach(resHitsList.Item1,
					new ParallelOptions { CancellationToken = CancelToken },
					fileGroupModifier);

			return resHitsList.Item1;
		}

		/// <summary>
		/// Adds relevant information to the specified <see cref="System.Text.StringBuilder" />,
		/// which is used to track usage statistics of the current assembly (anonymously).
		/// </summary>
		/// <param name="sb">The <see cref="System.Text.StringBuilder" /> to use.</param>
		protected internal override void AddUsageStatisticsStartInfo(StringBuilder sb)
		{
			// Missing limits are written as 0 and long.MaxValue; with acronym 'H', no minimum,
			// maximum 5000 and image data loaded, the text is '[H] 0..5000 (LoImDa: True)'.
			sb.AppendFormat(CultureInfo.InvariantCulture, "[{0}] {1}..{2} (LoImDa: {3})",
				hashAcronym, minFileSize ?? 0, maxFileSize ?? long.MaxValue, loadImageData);
		}

		/// <summary>
		/// Orders file hits by scope, by the order of their folders and by name.
		/// </summary>
		private sealed class FileHitComparer : IComparer<FileHit>
		{
			private readonly Dictionary<FolderInformation, int> folderOrder;

			public FileHitComparer(HashSet<FolderInformation> folders)
			{
				folderOrder = new Dictionary<FolderInformation, int>(folders.Count);

				// Folders are numbered from 1 in the HashSet's enumeration order, and that order
				// decides the folder order within a group; the source is a set, so Add never meets
				// a duplicate.
				int index = 0;
				foreach(var folder in folders)
					folderOrder.Add(folder, ++index);
			}

			public int Compare(FileHit x, FileHit y)
			{
				// Example: two hits of the same scope in folders numbered 2 and 5 sort the
				// folder-2 hit first; only hits in the same folder fall through to a
				// case-insensitive ordinal comparison of their names.
				int result = x.Scope.CompareTo(y.Scope);
				if(result != 0)
					return result;

				var xInfo = x.FileInfo;
				var yInfo = y.FileInfo;

				result = folderOrder[xInfo.ParentFolder].CompareTo(folderOrder[yInfo.ParentFolder]);
				if(result != 0)
					return result;

				return string.Compare(xInfo.NormalizedName, yInfo.NormalizedName, StringComparison.OrdinalIgnoreCase);
			}
		}
	}
}
