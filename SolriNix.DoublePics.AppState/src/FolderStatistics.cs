/*
 * Folds per-file statistics rows into one FolderStatistics per folder, then rolls those figures up
 * a folder tree supplied by the caller. Load streams rows ordered by folder id into a FolderSum
 * accumulator and yields each folder's totals, together with its distinct file ids, as soon as the
 * folder id changes. CalculateRecursiveStats must then run on the root: it first sums every
 * subtree bottom-up and computes each child's share among its siblings. Only then does it set
 * every node's share of the root's totals, because that step reads the RecursiveFileSize and
 * RecursiveFrameSize values filled in by the first pass.
 */
namespace SolriNix.DoublePics.AppState
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using SolriNix.DoublePics.StoreModel;

    public sealed partial class FolderStatistics
    {
        /// <summary>
        /// One row per file, flattened from the store before folders are summed.
        /// </summary>
        private sealed class PerFileStatistics
        {
            public long FileId { get; set; }

            public long FolderId { get; set; }

            public long FileSize { get; set; }

            public long FrameSize { get; set; }

            public int FrameCount { get; set; }

            public bool HasMd5 { get; set; }

            public bool IsDATA { get; set; }

            public bool IsMulti { get; set; }

            public bool HasError { get; set; }

            public bool IsCategorized { get; set; }

            /// <summary>
            /// A file counts as an image only when it has at least one frame.
            /// </summary>
            public bool IsImage
            {
                get { return this.FrameCount > 0; }
            }

            /// <summary>
            /// The full file size when the file is an image and zero otherwise, so summing it over
            /// a folder gives the bytes taken by images only.
            /// </summary>
            public long ImageSize
            {
                get
                {
                    return !this.IsImage
                        ? 0
                        : this.FileSize;
                }
            }
        }

        /// <summary>
        /// Running totals for a single folder; Include is called for each of its files, then
        /// BuildFolderStatistics once at the end.
        /// </summary>
        private sealed class FolderSum
        {
            private readonly bool loadCategoryStats;
            /// <summary>
            /// Distinct file ids, so FileCount counts each id once, while the sums and the other
            /// counters add every row passed to Include.
            /// </summary>
            private HashSet<long> fileIds = new HashSet<long>();
            private long fileSize;
            private long imageSize;
            private long frameSize;

            private int imageCount;
            private int frameCount;

            private int md5Count;
            private int dataCount;
            private int multiCount;
            private int errorCount;

            /// <summary>
            /// Flags: Categorized is set when any included file is categorized and Uncategorized
            /// when any is not, so a folder with both kinds carries both bits.
            /// </summary>
            private FolderCategoryState categoryState;

            public FolderSum(long folderId, bool loadCategoryStats)
            {
                this.FolderId = folderId;
                this.loadCategoryStats = loadCategoryStats;
            }

            public long FolderId { get; }

            public void Include(PerFileStatistics file)
            {
                this.DoInclude(file);
            }

            public Tuple<FolderStatistics, HashSet<long>> BuildFolderStatistics()
            {
                return this.DoBuildFolderStatistics();
            }

            public void CancelAsync()
            {
            }

            private void DoInclude(PerFileStatistics file)
            {
                this.fileIds.Add(file.FileId);

                this.fileSize += file.FileSize;
                this.imageSize += file.ImageSize;
                this.frameSize += file.FrameSize;
                this.frameCount += file.FrameCount;

                if (file.HasMd5)
                {
                    ++this.md5Count;
                }

                if (file.IsDATA)
                {
                    ++this.dataCount;
                }

                if (file.IsMulti)
                {
                    ++this.multiCount;
                }

                if (file.HasError)
                {
                    ++this.errorCount;
                }

                if (file.IsImage)
                {
                    ++this.imageCount;
                }

                // Category flags are left unset unless the caller asked for category statistics.
                if (!this.loadCategoryStats)
                {
                    return;
                }

                if (file.IsCategorized)
                {
                    if ((this.categoryState & FolderCategoryState.Categorized) == 0)
                    {
                        this.categoryState |= FolderCategoryState.Categorized;
                    }
                }
                else if ((this.categoryState & FolderCategoryState.Uncategorized) == 0)
                {
                    this.categoryState |= FolderCategoryState.Uncategorized;
                }
            }

            /// <summary>
            /// Hands the id set to the caller and then drops its own reference, so this must be the
            /// last call on the accumulator; an Include after it would fail on the null set.
            /// </summary>
            private Tuple<FolderStatistics, HashSet<long>> DoBuildFolderStatistics()
            {
                var fstats = new FolderStatistics
                {
                    FolderId = this.FolderId,
                    FileCount = this.fileIds.Count,
                    ImageCount = this.imageCount,
                    FrameCount = this.frameCount,
                    FileSize = this.fileSize,
                    ImageSize = this.imageSize,
                    FrameSize = this.frameSize,
                    Md5Count = this.md5Count,
                    DATACount = this.dataCount,
                    MultiCount = this.multiCount,
                    ErrorCount = this.errorCount,
                    CategoryState = this.categoryState
                };

                var result = Tuple.Create(fstats, this.fileIds);

                this.fileIds = null;
                return result;
            }
        }

        public long? FolderId { get; internal set; }

        public int FileCount { get; private set; }

        public int Md5Count { get; private set; }

        public int DATACount { get; internal set; }

        public int MultiCount { get; internal set; }

        public int ErrorCount { get; internal set; }

        public long FileSize { get; internal set; }

        public long FrameSize { get; internal set; }

        public long ImageSize { get; internal set; }

        public int ImageCount { get; private set; }

        public int FrameCount { get; private set; }

        public FolderCategoryState CategoryState { get; private set; }

        public bool HasParent { get; internal set; }

        /// <summary>
        /// Number of sub directory beneath this folder, used to limit searches.
        /// </summary>
        public int RecursiveSubDirCount { get; private set; }

        public int RecursiveFileCount { get; private set; }

        public int RecursiveMd5Count { get; private set; }

        public int RecursiveDATACount { get; private set; }

        public int RecursiveMultiCount { get; private set; }

        public int RecursiveErrorCount { get; private set; }

        public long RecursiveFileSize { get; private set; }

        public int RecursiveFrameCount { get; private set; }

        public long RecursiveFrameSize { get; private set; }

        public int RecursiveImageCount { get; private set; }

        public long RecursiveImageSize { get; private set; }

        public FolderCategoryState RecursiveCategoryState { get; private set; }

        public double RecursiveFileSizePercent { get; private set; }

        public double RecursiveFrameSizePercent { get; private set; }

        public double TotalDbFileSizePercent { get; private set; }

        public double TotalDbFrameSizePercent { get; private set; }

        /// <summary>
        /// True when some folder below this one has failed files, because the recursive count then
        /// exceeds the folder's own count; it stays false until CalculateRecursiveStats has run.
        /// </summary>
        public bool HasRecursiveErrors
        {
            get { return this.RecursiveErrorCount > this.ErrorCount; }
        }

        /// <summary>
        /// A lazy iterator: nothing is read until the caller enumerates, and each folder is yielded
        /// as soon as its last row has been read. loadProgress receives the files seen so far, the
        /// running sum of their frame counts and a completion flag; returning false stops reading.
        /// </summary>
        internal static IEnumerable<Tuple<FolderStatistics, HashSet<long>>> Load(
            DoublePicsEntities context,
            Func<int, int, bool, bool> loadProgress,
            bool loadCategoryStats)
        {
            FolderSum currentFolder = null;

            try
            {
                var perFileStats = BuildStatisticsQuery(context, loadCategoryStats);

                // Grouping relies on this ordering, because a folder is closed the first time a
                // different folder id appears; without it one folder could be yielded several
                // times with partial totals.
                var orderedPerFileStats = perFileStats.OrderBy(fs => fs.FolderId);

                var fileCounter = 0;
                var imageCounter = 0;

                foreach (var file in orderedPerFileStats)
                {
                    imageCounter += file.FrameCount;

                    // The row that gets a false answer is counted but not included; the loop
                    // stops, and the folder being summed is still yielded below with the rows
                    // taken so far.
                    if (!loadProgress(++fileCounter, imageCounter, false))
                    {
                        break;
                    }

                    // A change of folder id closes the previous folder. For example, rows for
                    // folders 3, 3, 7 yield folder 3 when the first row of folder 7 arrives.
                    if (currentFolder != null && currentFolder.FolderId != file.FolderId)
                    {
                        var finishedFolder = currentFolder.BuildFolderStatistics();
                        currentFolder = null;
                        yield return finishedFolder;
                    }

                    if (currentFolder == null)
                    {
                        currentFolder = new FolderSum(file.FolderId, loadCategoryStats);
                    }

                    currentFolder.Include(file);
                }

                // Yields the last folder, which no later folder id could close.
                if (currentFolder != null)
                {
                    var finishedFolder = currentFolder.BuildFolderStatistics();
                    currentFolder = null;
                    yield return finishedFolder;
                }

                // The final call reports the totals with the flag set to true, and its return
                // value is ignored.
                loadProgress(fileCounter, imageCounter, true);
            }
            finally
            {
                currentFolder?.CancelAsync();
            }
        }

        /// <summary>
        /// Must be called on the root of the tree. childrenRetrieval is used again in the second
        /// pass, so it has to return the same children both times.
        /// </summary>
        internal void CalculateRecursiveStats(Func<FolderStatistics, FolderStatistics[]> childrenRetrieval)
        {
            var calculationContext = new RecursiveCalculationContext(childrenRetrieval);
            calculationContext.CalculateRecursiveStats(this);
            calculationContext.PropagateTotalDbPercentages(this);
        }

        /// <summary>
        /// Sets each child's share of the summed recursive sizes of its siblings; the parent's own
        /// files are not part of the divisor. For example, children with 300 and 100 bytes get 0.75
        /// and 0.25. When the sum is zero, every share is zero.
        /// </summary>
        private static void CalculatePercentagesOfSubs(
            IEnumerable<FolderStatistics> subs,
            out long subSumRecursiveFileSize,
            out long subSumRecursiveFrameSize)
        {
            subSumRecursiveFileSize = subs.Sum(sub => sub.RecursiveFileSize);
            subSumRecursiveFrameSize = subs.Sum(sub => sub.RecursiveFrameSize);

            foreach (var sub in subs)
            {
                sub.RecursiveFileSizePercent = subSumRecursiveFileSize != 0
                    ? (double)sub.RecursiveFileSize / subSumRecursiveFileSize
                    : 0;

                sub.RecursiveFrameSizePercent = subSumRecursiveFrameSize != 0
                    ? (double)sub.RecursiveFrameSize / subSumRecursiveFrameSize
                    : 0;
            }
        }

        private sealed class RecursiveCalculationContext
        {
            private readonly Func<FolderStatistics, FolderStatistics[]> childrenRetrieval;
            private double totalDbFileSizeSum;
            private double totalDbFrameSizeSum;

            public RecursiveCalculationContext(Func<FolderStatistics, FolderStatistics[]> childrenRetrieval)
            {
                this.childrenRetrieval = childrenRetrieval;
            }

            /// <summary>
            /// Post-order: every child subtree is finished before its recursive sums are added into
            /// this node.
            /// </summary>
            public void CalculateRecursiveStats(FolderStatistics node)
            {
                var subs = this.childrenRetrieval(node);

                // Only a node whose FolderId is exactly 0 handles its children in parallel; a null
                // id is not equal to 0, so that node's children are handled one after another.
                if (node.FolderId == 0)
                {
                    Parallel.ForEach(subs, this.CalculateRecursiveStats);
                }
                else
                {
                    foreach (var subFolder in subs)
                    {
                        this.CalculateRecursiveStats(subFolder);
                    }
                }

                FolderStatistics.CalculatePercentagesOfSubs(subs, out var subSumRecursiveFileSize, out var subSumRecursiveFrameSize);

                // Recursive sizes are the node's own size plus the children's recursive sizes,
                // which were just summed for the percentages.
                node.RecursiveFileSize = node.FileSize + subSumRecursiveFileSize;
                node.RecursiveFrameSize = node.FrameSize + subSumRecursiveFrameSize;

                node.RecursiveFileCount = node.FileCount;
                node.RecursiveFrameCount = node.FrameCount;
                node.RecursiveImageCount = node.ImageCount;
                node.RecursiveMd5Count = node.Md5Count;
                node.RecursiveDATACount = node.DATACount;
                node.RecursiveMultiCount = node.MultiCount;
                node.RecursiveErrorCount = node.ErrorCount;
                node.RecursiveImageSize = node.ImageSize;
                // Starts with the direct child count; each child's own recursive count is added in
                // the loop, so every descendant folder is counted once.
                node.RecursiveSubDirCount = subs.Length;

                var isCategorized = true;
                const FolderCategoryState mixedState = FolderCategoryState.Categorized | FolderCategoryState.Uncategorized;

                foreach (var sub in subs)
                {
                    node.RecursiveFileCount += sub.RecursiveFileCount;
                    node.RecursiveFrameCount += sub.RecursiveFrameCount;
                    node.RecursiveImageCount += sub.RecursiveImageCount;
                    node.RecursiveMd5Count += sub.RecursiveMd5Count;
                    node.RecursiveDATACount += sub.RecursiveDATACount;
                    node.RecursiveMultiCount += sub.RecursiveMultiCount;
                    node.RecursiveErrorCount += sub.RecursiveErrorCount;
                    node.RecursiveImageSize += sub.RecursiveImageSize;
                    node.RecursiveSubDirCount += sub.RecursiveSubDirCount;

                    // Combines each child's recursive and own category flags; once both
                    // Categorized and Uncategorized are present, nothing more can be added, so the
                    // remaining children are skipped for this step.
                    if (isCategorized)
                    {
                        node.RecursiveCategoryState |= sub.RecursiveCategoryState | sub.CategoryState;
                        isCategorized = (node.RecursiveCategoryState & mixedState) != mixedState;
                    }
                }
            }

            /// <summary>
            /// The root's recursive sizes are the divisor for every node, so the root gets 1.0, and
            /// a child holding 250 of 1000 bytes gets 0.25. A root size of 0 gives every node 0.
            /// </summary>
            public void PropagateTotalDbPercentages(FolderStatistics node)
            {
                this.totalDbFileSizeSum = node.RecursiveFileSize;
                this.totalDbFrameSizeSum = node.RecursiveFrameSize;

                this.PropagateTotalDbPercentagesInternal(node);
            }

            private void PropagateTotalDbPercentagesInternal(FolderStatistics node)
            {
                // The sums are doubles, so the division is done in floating point rather than
                // integer division.
                node.TotalDbFileSizePercent = this.totalDbFileSizeSum != 0
                    ? node.RecursiveFileSize / this.totalDbFileSizeSum
                    : 0;
                node.TotalDbFrameSizePercent = this.totalDbFrameSizeSum != 0
                    ? node.RecursiveFrameSize / this.totalDbFrameSizeSum
                    : 0;

                foreach (var sub in this.childrenRetrieval(node))
                {
                    this.PropagateTotalDbPercentagesInternal(sub);
                }
            }
        }
    }
}
