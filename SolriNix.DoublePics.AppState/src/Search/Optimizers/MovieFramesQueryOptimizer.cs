/*
 * Groups duplicate-frame hits by the pair of video files they link, and publishes the files whose
 * pair coverage exceeds MinimumMatchPercent. The prepare calls reset all state. The search then
 * visits frames ordered by file and index and compares every scan slot with every repository slot.
 * Each batch of groups reaches TrackSequentialGroups, which feeds hits into per-pair containers
 * built lazily through FilePairKey and GetOrCreateFile, and then posts newly qualifying files to
 * the app's synchronization context. NotifySearchCompleted logs counts and drops the dictionaries,
 * but the Movies collection stays.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.Results;
using SolriNix.DoublePics.AppState.Search.Results.Movie;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.DoublePics.AppState.Search.Optimizers
{
    [DataContract(Namespace = "http://schemas.solrinix.example/doublepics")]
    [Export(typeof (IImageSearchQueryOptimizer))]
    public class MovieFramesQueryOptimizer : PureNotifyPropertyChangedBase, IAdvancedImageSearchQueryOptimizer
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One container per unordered pair of file ids. An entry is created on first index through
        /// CreateNewFilePair.
        /// </summary>
        private IDictionary<FilePairKey, MovieFrameFilePair> filePairDictionary;

        /// <summary>
        /// Cache of file wrappers by file id, so all pairs that include a file share one
        /// MovieFrameFile.
        /// </summary>
        private IDictionary<long, MovieFrameFile> movieDictionary;

        /// <summary>
        /// Items are added only inside the callback that TrackSequentialGroups posts to the app's
        /// synchronization context.
        /// </summary>
        private ObservableCollection<MovieFrameFile> movies;

        private MovieFrameFile selectedMovie;

        public event GenericObjectEventHandler<object> ViewModelSelectionChanged;

        [DataMember]
        public double MinimumMatchPercent { get; set; }

        [DataMember]
        public bool CountFalsePositives { get; set; }

        internal ImageBasedSearch Search { get; private set; }

        internal IHitlistController HitlistController { get; private set; }

        #region IImageSearchQueryOptimizer Members

        public string DisplayName
        {
            get { return Message.GroupResultsInMovieNavigation.Translate(); }
        }

        public string HelpContextId
        {
            get { return "CockpitSearchResultMovieGrouping"; }
        }

        OptimizerRepoMode IImageSearchQueryOptimizer.RepoMode
        {
            get { return OptimizerRepoMode.Normal; }
        }

        bool IImageSearchQueryOptimizer.ScanAndRepoUseSameList
        {
            // The value is discarded, and GetInnerLoop never uses it.
            set
            {
                //ignore - not supported
            }
        }

        bool IImageSearchQueryOptimizer.ImagesCanOccurInMultipleGroups
        {
            // A frame can count toward several file pairs, since TrackSequentialGroups records
            // every root/candidate pair separately.
            get { return true; }
        }

        #endregion

        #region IHitsOnlyImageSearchQueryOptimizer Members

        public string ShortStringRepresentation
        {
            // For example, 30 and true give "MMP:30 CFP:☑".
            get { return string.Format("MMP:{0} CFP:{1}", MinimumMatchPercent, CountFalsePositives ? "☑" : "☐"); }
        }

        #endregion

        #region IAdvancedImageSearchQueryOptimizer Members

        INotifyPropertyChanged IAdvancedImageSearchQueryOptimizer.ViewModel
        {
            get { return this; }
        }

        #endregion

        #region IFileSearchFilter Members

        Expression<Func<SolriNix.DoublePics.StoreModel.File, bool>> IFileSearchFilter.BuildFileFilter()
        {
            // Only files with more than one image take part, so a single-image file never enters a
            // pair.
            return fi => fi.Images.Count > 1;
        }

        #endregion

        #region IImageSearchFilter Members

        Expression<Func<ImageSlot, bool>> IImageSearchFilter.BuildImageFilter()
        {
            return null;
        }

        IEnumerable<TinySlotInfo> IImageSearchQueryOptimizer.OptimizeQueryOrder(IQueryable<ImageSlot> input, bool isRepoScope, IPatternHandler patternHandler, CancellationToken cancelToken, Action<int> informativeProgressUpdater)
        {
            // Sorting by file and then frame index keeps each file's frames together and in frame
            // order.
            return TinySlotInfo.Transform(input.OrderBy(sl => sl.FileId).ThenBy(sl => sl.Index), cancelToken, informativeProgressUpdater);
        }

        IEnumerable<RepoLoopItem> IImageSearchQueryOptimizer.GetInnerLoop(TinySlotInfo slotOuter, RepoLoopItem[] preparedRepoSlots, int ctr)
        {
            // There is no pruning: every outer slot is compared with every prepared repository
            // slot.
            return preparedRepoSlots;
        }

        void IImageSearchQueryOptimizer.NotifySearchCompleted()
        {
            // Counts are reported as -1 when grouping was never initialized.
            AnonymousAppUsageCollector.Track(UsageStat.MovieGroupingDetails, 1, "P:{0} F:{1} M:{2}", filePairDictionary?.Count ?? -1, movieDictionary?.Count ?? -1, movies?.Count ?? -1);
            logger.Debug("total {0} file pairs", filePairDictionary?.Count ?? -1);
            logger.Info("total {0} files => {1} hit files", movieDictionary?.Count ?? -1, movies?.Count ?? -1);
            // The dictionaries are released, but movies is kept, so Movies and SelectedMovie still
            // work after the search.
            filePairDictionary?.Clear();
            filePairDictionary = null;
            movieDictionary?.Clear();
            movieDictionary = null;
        }

        bool IImageSearchQueryOptimizer.Supports(IPatternHandler patternHandler)
        {
            return true;
        }

        #endregion

        #region Helpers

        public ICollection<MovieFrameFile> Movies
        {
            get { return movies; }
        }

        public MovieFrameFile SelectedMovie
        {
            get { return selectedMovie; }
            set
            {
                selectedMovie = value;
                // Notifies bindings first, then raises ViewModelSelectionChanged with the new
                // file, which may be null.
                this.OnPropertyChanged(SelectedMovieExpression);
                ViewModelSelectionChanged.Fire(this, value);
            }
        }

        private static readonly Expression<Func<MovieFramesQueryOptimizer, MovieFrameFile>> SelectedMovieExpression = o => o.SelectedMovie;

        void IAdvancedImageSearchQueryOptimizer.PrepareForRun(List<TinySlotInfo> scanSlots, List<TinySlotInfo> repoSlots, CompareOptionsBase options, ImageBasedSearch searchController)
        {
            InitializeAdvancedGrouping(searchController);
        }

        void IAdvancedImageSearchQueryOptimizer.PrepareForLoadingStoredResult(ImageSearch search, ImageBasedSearch searchController)
        {
            InitializeAdvancedGrouping(searchController);
        }

        /// <summary>
        /// Shared by fresh runs and by loading stored results. It replaces all grouping state with
        /// empty containers and raises a change for Movies because the collection instance is new.
        /// </summary>
        private void InitializeAdvancedGrouping([NotNull] ImageBasedSearch searchController)
        {
            Search = searchController;
            if (searchController == null) throw new ArgumentNullException(nameof(searchController));
            movieDictionary = new Dictionary<long, MovieFrameFile>();
            filePairDictionary = new AutoConstructDictionary<FilePairKey, MovieFrameFilePair>(CreateNewFilePair);
            movies = new ObservableCollection<MovieFrameFile>();
            this.OnPropertyChanged(m => m.Movies);
        }

        private MovieFrameFilePair CreateNewFilePair(FilePairKey key)
        {
            return key.CreateContainer(this);
        }

        void IAdvancedImageSearchQueryOptimizer.EstablishHooks(IHitlistController controller)
        {
            HitlistController = controller;
        }

        void IAdvancedImageSearchQueryOptimizer.TrackSequentialGroups(ICollection<ImageGroup> groups)
        {
            // Created only when a pair first qualifies, so a batch with nothing new posts nothing.
            List<MovieFrameFile> queuedMovies = null;
            foreach (ImageGroup imageGroup in groups)
            {
                // Every hit in a group is paired with the group's first hit. A group whose first
                // hit is not an ImageHit is skipped.
                var root = imageGroup.FirstHit as ImageHit;
                if (root == null) continue;
                foreach (ImageHit candidate in imageGroup.Items.OfType<ImageHit>())
                {
                    // Hits from the root's own file are skipped. This also skips the root itself
                    // and keeps FilePairKey from throwing on equal ids.
                    if (root.Image.FileId == candidate.Image.FileId) continue;
                    var pairKey = new FilePairKey(root.Image.FileId, candidate.Image.FileId);
                    // Indexing creates the pair container on first use, loading both files unless
                    // they are already cached.
                    MovieFrameFilePair pair = filePairDictionary[pairKey];
                    pair.TrackHits(root, candidate);
                    // A pair that already qualified keeps collecting hits but is not queued again.
                    if (pair.HasBeenAdded) continue;

                    // Coverage is a fraction and the setting is a percentage, and a pair qualifies
                    // when either side strictly exceeds it. Example: with MinimumMatchPercent 30,
                    // coverages 0.25 and 0.4 give 40 > 30, so the pair qualifies, while exactly
                    // 0.3 does not.
                    if (Math.Max(pair.Part1.CoveragePercent, pair.Part2.CoveragePercent) * 100 <= MinimumMatchPercent) continue;
                    pair.TrackAdded();
                    // Queuing is skipped when both files are already added. Otherwise each file
                    // goes to AddIfNotAdded together with the queue.
                    if (!pair.Part1.Movie.HasBeenAdded || !pair.Part2.Movie.HasBeenAdded)
                    {
                        if (queuedMovies == null) queuedMovies = new List<MovieFrameFile>();
                        pair.Part1.Movie.AddIfNotAdded(queuedMovies);
                        pair.Part2.Movie.AddIfNotAdded(queuedMovies);
                    }
                }
            }
            if (queuedMovies != null)
            {
                // Additions to the observable collection are posted to the app's synchronization
                // context rather than made here, with the queued list passed as the post state.
                this.Search.AppState.SynchronizationContext.Post(
                    queuedMovies,
                    list =>
                    {
                        foreach (MovieFrameFile movieFrameFile in list)
                        {
                            movies.Add(movieFrameFile);
                        }
                    });
            }
        }

        private MovieFrameFile GetOrCreateFile(long fileId)
        {
            MovieFrameFile result;
            if (!movieDictionary.TryGetValue(fileId, out result))
            {
                // The first request for a file id loads its MovieFrameFile through the app's
                // database context, and later requests reuse the cached object.
                result = Search.AppState.ContextAccessor.ExecuteAgainstContext(DbMessage.LoadingMovieFileFromDb2F.Translate2FS(fileId), context => new MovieFrameFile(this, fileId, context.DB));
                movieDictionary.Add(fileId, result);
            }
            return result;
        }

        /// <summary>
        /// Unordered pair of distinct file ids. The constructor stores the smaller id first, so (7,
        /// 3) and (3, 7) become the same key, 3:7.
        /// </summary>
        private struct FilePairKey : IEquatable<FilePairKey>
        {
            private readonly long fileId1;

            private readonly long fileId2;

            private static readonly EqualityComparer<long> equalityComparer = EqualityComparer<long>.Default;

            public FilePairKey(long fileId1, long fileId2)
            {
                // Equal ids throw ArgumentException. TrackSequentialGroups removes same-file hits
                // before it builds a key.
                if (fileId2 == fileId1) throw new ArgumentException("Cannot be the same as fileId1!", nameof(fileId2));

                if (fileId2 > fileId1)
                {
                    this.fileId1 = fileId1;
                    this.fileId2 = fileId2;
                }
                else
                {
                    this.fileId1 = fileId2;
                    this.fileId2 = fileId1;
                }
            }

            public static bool operator ==(FilePairKey source, FilePairKey other)
            {
                return other.fileId1 == source.fileId1
                    && other.fileId2 == source.fileId2;
            }

            public static bool operator !=(FilePairKey source, FilePairKey other)
            {
                return source.fileId1 != other.fileId1
                    || source.fileId2 != other.fileId2;
            }

            /// <summary>
            /// Builds the container for this pair, fetching or loading both files in stored id
            /// order.
            /// </summary>
            public MovieFrameFilePair CreateContainer(MovieFramesQueryOptimizer optimizer)
            {
                MovieFrameFile file1 = optimizer.GetOrCreateFile(fileId1);
                MovieFrameFile file2 = optimizer.GetOrCreateFile(fileId2);

                return new MovieFrameFilePair(optimizer, file1, file2);
            }

            public bool Equals(FilePairKey other)
            {
                return other == this;
            }

            public override bool Equals(object value)
            {
                var typed = (FilePairKey) value;

                return Equals(typed);
            }

            public override int GetHashCode()
            {
                // Combines both ids with a fixed seed and multiplier. The unchecked block lets the
                // arithmetic wrap on overflow instead of throwing.
                int result = 0x7A2F0B42;
                unchecked
                {
                    result = (-1521134295 * result) + equalityComparer.GetHashCode(fileId1);
                    result = (-1521134295 * result) + equalityComparer.GetHashCode(fileId2);
                    return result;
                }
            }

            public override string ToString()
            {
                return fileId1 + ":" + fileId2;
            }
        }

        #endregion
    }
}
