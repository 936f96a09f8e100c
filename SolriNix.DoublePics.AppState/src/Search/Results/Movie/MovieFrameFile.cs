/*
 * Tracks, for one video file, which of its frames match frames of other videos, and builds the
 * detail view that lists those matches. Hits arrive through MovieFrameFilePairPart.TrackHit, which
 * forwards them to MovieFrameFile.TrackHit, and TrackPair registers each other movie with its
 * pair. Both mark any cached detail view dirty while holding the lock on detailView. The
 * DetailView getter rebuilds the view lazily: it loads the frame slots of this movie and of every
 * opponent through EnsureSlots, orders the opponents, and walks the frames into match items and
 * unmatched-space items. It then adds scene-offset items around directly consecutive matches.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Threading;

using NLog;

using SolriNix.Basal.Enumerables;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.Optimizers;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools46;

namespace SolriNix.DoublePics.AppState.Search.Results.Movie
    {
    public class MovieFrameFile : PureNotifyPropertyChangedBase
        {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Property selectors passed to the change-notification helpers, so that PropertyChanged
        /// names the matching property.
        /// </summary>
        private static readonly System.Linq.Expressions.Expression<Func<MovieFrameFile, double>> CoveragePercentExpression = mffp => mffp.CoveragePercent;
        private static readonly System.Linq.Expressions.Expression<Func<MovieFrameFile, int>> FrameHitCountExpression = mffp => mffp.FrameHitCount;
        private static readonly System.Linq.Expressions.Expression<Func<MovieFrameFile, int>> MovieHitCountExpression = mffp => mffp.MovieHitCount;
        private static readonly System.Linq.Expressions.Expression<Func<MovieFrameFile, bool>> ExpandSpaceExpression = mffp => mffp.ExpandSpace;
        private static readonly System.Linq.Expressions.Expression<Func<MovieFrameFile, MovieFrameFileDetails>> DetailViewExpression = mffp => mffp.DetailView;

        private readonly MovieFramesQueryOptimizer optimizer;
        private readonly long fileId;

        /// <summary>
        /// Number of slot rows of the file and the denominator of CoveragePercent.
        /// </summary>
        private readonly int frameCount;
        /// <summary>
        /// Highest frame index, read from the file or estimated in the constructor;
        /// GetFrameSuccessor uses it to extrapolate an end offset.
        /// </summary>
        private readonly int highestFrameNumber;
        private readonly bool zeroBased;

        /// <summary>
        /// Distinct frame indices of this movie hit by any pair, so a frame that matches several
        /// times counts once.
        /// </summary>
        private readonly HashSet<int> frameHits = new HashSet<int>();
        /// <summary>
        /// One pair per other movie; the Add in TrackPair throws if the same movie is tracked
        /// twice.
        /// </summary>
        private readonly Dictionary<MovieFrameFile, MovieFrameFilePair> movieHits = new Dictionary<MovieFrameFile, MovieFrameFilePair>();

        /// <summary>
        /// Weak reference, per frame index, to the FileInformation that CreateSpace built for it;
        /// an entry stays after its target is collected and is refilled on demand.
        /// </summary>
        private readonly Dictionary<int, WeakReference<FileInformation>> spaceCache = new Dictionary<int, WeakReference<FileInformation>>();

        /// <summary>
        /// Filled by EnsureSlots with the slot's offset and a scene number that counts slots from 1
        /// in index order, so the last slot's scene number equals the slot count.
        /// </summary>
        private struct FrameInfo
            {
            public Nullable<double> Offset;
            public int SceneNumber;
            }

        /// <summary>
        /// Keyed by frame index and filled only by EnsureSlots, so these are empty until the first
        /// detail view is built.
        /// </summary>
        private readonly Dictionary<int, FrameInfo> frames;
        /// <summary>
        /// Neighbouring frame indices in index order; the first frame has no predecessor and the
        /// last has no successor.
        /// </summary>
        private readonly Dictionary<int, int> framePredecessors;
        private readonly Dictionary<int, int> frameSuccessors;

        private double coveragePercent;
        private bool expandSpace;

        /// <summary>
        /// Used by the search; the private constructor on its own leaves optimizer null, as in
        /// CreateDumpView.
        /// </summary>
        internal MovieFrameFile(MovieFramesQueryOptimizer optimizer, long fileId, DoublePicsEntities context)
            : this(fileId, context)
            {
            this.optimizer = optimizer;
            }

        /// <summary>
        /// Pairs whose opponent is shown; TrackPair adds every new pair and the indexer toggles
        /// them.
        /// </summary>
        private readonly HashSet<MovieFrameFilePair> visibleOpponents = new HashSet<MovieFrameFilePair>();

        /// <summary>
        /// Holds the built view weakly so it can be collected and rebuilt; the reference object
        /// also serves as the lock for hit tracking and view caching.
        /// </summary>
        private readonly WeakReference<MovieFrameFileDetails> detailView = new WeakReference<MovieFrameFileDetails>(null);

        private MovieFrameFile(long fileId, DoublePicsEntities context)
            {
            this.fileId = fileId;

            // Throws when the file row is absent, so no instance exists for an unknown ID.
            File file = context.Files.Find(fileId);
            if (file == null)
                throw new ObjectNotFoundException(String.Format("File with ID {0} not found!", fileId));

            // imageSlots is a query, so Count, Min and Max each run their own query against the
            // database.
            System.Linq.IOrderedQueryable<ImageSlot> imageSlots = LoadSlotsOrdered(context, fileId);
            frameCount = imageSlots.Count();
            zeroBased = imageSlots.Min(sl => sl.Index) == 0;

            // Without a stored value, the highest slot index is used; when indices do not start at
            // 0 and there are several slots, it is pushed past the last slot by the average
            // spacing less one, at least 1. Example: slots 1, 11, 21 and 31 give ceil(30 / 3) - 1
            // = 9, so the result is 40.
            if (!file.HighestFrameIndex.HasValue)
                {
                // FALLBACK UND BUG-WA!
                highestFrameNumber = imageSlots.Max(sl => sl.Index);
                if (frameCount > 1 && !zeroBased) // gaps may have been lost
                    {
                    int average_distance = (int)Math.Ceiling((highestFrameNumber - 1) / (double)(frameCount - 1)) - 1;
                    highestFrameNumber += Math.Max(1, average_distance);
                    }
                }
            else
                {
                highestFrameNumber = file.HighestFrameIndex.Value;
                }

            // Only capacities are set here; EnsureSlots fills the contents.
            frames = new Dictionary<int, FrameInfo>(frameCount);
            framePredecessors = new Dictionary<int, int>(frameCount - 1);
            frameSuccessors = new Dictionary<int, int>(frameCount - 1);

            OpponentListExpanded = true;
            }

        public int HighestFrameNumber => highestFrameNumber;

        public FileInformation Info { get; private set; }

        /// <summary>
        /// Gets number of frames contained in this movie file
        /// </summary>
        public int FrameCount => frameCount;

        /// <summary>
        /// Gets the count of individual matches between this <see cref="MovieFrameFile"/> (or an individual frame of it) and any pair it participates in.
        /// </summary>
        public int FrameHitCount => frameHits.Count;

        /// <summary>
        /// Gets the number of different movies this <see cref="MovieFrameFile"/> matches at least once.
        /// </summary>
        public int MovieHitCount => movieHits.Count;

        /// <summary>
        /// Fraction of this movie's frames hit at least once, from 0 to 1 despite the name;
        /// TrackHit sets it.
        /// </summary>
        public double CoveragePercent
            {
            get { return coveragePercent; }
            private set { this.ChangeAndNotify(ref coveragePercent, value, CoveragePercentExpression); }
            }

        public bool ExpandSpace
            {
            get { return expandSpace; }
            // Raises change notification and drops the cached view on every assignment, even when
            // the value is unchanged, so that CreateRootItems runs again with the new setting.
            set
                {
                expandSpace = value;
                this.OnPropertyChanged(ExpandSpaceExpression);
                RefreshDetailView();
                }
            }

        /// <summary>
        /// Built on first read and again whenever the weak target is gone, which happens after
        /// collection, after RefreshDetailView, or after a new hit or pair. The build, including
        /// its database work, runs while the lock is held, so concurrent readers wait for a single
        /// build.
        /// </summary>
        public MovieFrameFileDetails DetailView
            {
            get
                {
                lock (detailView) // global sync for safety!
                    {
                    MovieFrameFileDetails view;
                    if (!detailView.TryGetTarget(out view) || view == null)
                        {
                        view = BuildDetailView();
                        detailView.SetTarget(view);
                        }

                    return view;
                    }
                }
            }

        public bool OpponentListExpanded { get; set; }

        internal long FileId => fileId;

        internal bool HasBeenAdded { get; private set; }

        internal int? LastSelectedFrame { get; set; }

        internal bool ZeroBasedIndexNumbering => zeroBased;

        internal MovieFramesQueryOptimizer Optimizer => optimizer;

        /// <summary>
        /// Shows or hides an opponent by its pair; adding a pair that is already present or
        /// removing one that is absent has no effect.
        /// </summary>
        internal bool this[MovieFrameOpponent opponent]
            {
            get { return visibleOpponents.Contains(opponent.Pair); }
            set
                {
                if (value)
                    {
                    visibleOpponents.Add(opponent.Pair);
                    }
                else
                    {
                    visibleOpponents.Remove(opponent.Pair);
                    }
                }
            }

        /// <summary>
        /// Builds a standalone instance with no optimizer and no tracked pairs, so every frame ends
        /// up in unmatched space, and ExpandSpace makes each frame its own space item. Once
        /// construction starts, the callback is told that cancelling is no longer possible; a null
        /// result with IsCanceled set means the work was cancelled before that point.
        /// </summary>
        public static MovieFrameFileDetails CreateDumpView(FileInformation fileInfo, IProgressCallback pcb)
            {
            MovieFrameFile frame;
            fileInfo.AppState.ContextAccessor.ExecuteAgainstContext(pcb, out frame, (context) =>
                {
                    pcb.NotifyNotCancelableAnyMore();
                    return new MovieFrameFile(fileInfo.File.FileId, context.DB);
                }, DispatcherPriority.Normal);

            if (frame == null && pcb.IsCanceled)
                throw new OperationCanceledException();

            frame.Info = fileInfo;
            frame.ExpandSpace = true;

            // Preselects the frame of the slot this file information points at, if there is one.
            if (fileInfo.Slot != null)
                frame.LastSelectedFrame = fileInfo.Slot.Index;

            return frame.BuildDetailView();
            }

        /// <summary>
        /// Carries the selection over when the primary movie switches. If the old primary's
        /// selected item knows which frame of this movie it matched, that frame becomes
        /// LastSelectedFrame and an existing view of this movie reselects it. The optimizer is told
        /// about the new selection in every case.
        /// </summary>
        public void SelectAsPrimary(MovieFrameFile switchSource)
            {
            MovieFrameFileDetails sourceDetail;
            lock (switchSource.detailView)
                switchSource.detailView.TryGetTarget(out sourceDetail);

            if (sourceDetail != null)
                {
                var source = sourceDetail.SelectedDetail as IMovieframeItemWithOpponentFramenumber;
                if (source != null)
                    {
                    Nullable<int> unswitchedOppFrame = source[this];
                    if (unswitchedOppFrame.HasValue)
                        {
                        LastSelectedFrame = unswitchedOppFrame;

                        lock (detailView)
                            {
                            MovieFrameFileDetails targetDetail;
                            if (detailView.TryGetTarget(out targetDetail) && targetDetail != null)
                                targetDetail.TrySelectLastSelectedFrame();
                            }
                        }
                    }
                }

            optimizer.SelectedMovie = this;
            }

        /// <summary>
        /// Single throws unless exactly one tracked opponent has this file information.
        /// </summary>
        public MovieFrameFile GetOpponent(FileInformation file) => movieHits.Keys.Single((movie) => movie.Info == file);

        /// <summary>
        /// Unlike NotifyDetailViewDirty, this does not flag the old view dirty; the change
        /// notification makes bindings read DetailView again, which rebuilds it.
        /// </summary>
        public void RefreshDetailView()
            {
            lock (detailView) // global sync for safety!
                {
                detailView.SetTarget(null);
                }

            this.OnPropertyChanged(DetailViewExpression);
            }

        /// <summary>
        /// Keeps the same movie from being queued twice; the flag is never reset here.
        /// </summary>
        internal void AddIfNotAdded(List<MovieFrameFile> queue)
            {
            if (HasBeenAdded)
                return;
            queue.Add(this);
            HasBeenAdded = true;
            }

        /// <summary>
        /// Null for the first frame and for any frame before EnsureSlots has run.
        /// </summary>
        internal int? GetFramePredecessor(int frame)
            {
            int pred;
            return !framePredecessors.TryGetValue(frame, out pred) ? (int?)null : pred;
            }

        /// <summary>
        /// The last frame has no successor, so its offset is extrapolated on the assumption that
        /// offsets grow linearly from frame 0. Example: frame 50 at offset 100 with highest frame
        /// 59 gives 2 per frame times 60, which is 120. frames[frame] throws for an index that
        /// EnsureSlots did not load.
        /// </summary>
        internal int? GetFrameSuccessor(int frame, out Nullable<double> offset)
            {
            int succ;
            if (!frameSuccessors.TryGetValue(frame, out succ))
                {
                offset = frames[frame].Offset;
                if (offset.HasValue)
                    {
                    var gap = offset.Value / frame;
                    offset = gap * (highestFrameNumber + 1);
                    }

                return null;
                }

            // in General: get the offset of the next one and return this one of "frame"
            offset = frames[succ].Offset;
            return succ;
            }

        /// <summary>
        /// Throws KeyNotFoundException for a frame that EnsureSlots did not load.
        /// </summary>
        internal int GetSceneNumber(int frame, out Nullable<double> offset)
            {
            var info = frames[frame];
            offset = info.Offset;

            return info.SceneNumber;
            }

        /// <summary>
        /// Turns a run of unmatched frame indices into one space item in ascending order, using the
        /// single-item constructor when there is only one frame. The caller's set is set to null
        /// even if construction throws, so the next unmatched frame starts a new run.
        /// </summary>
        internal MovieFrameSpace CreateSpace(ref HashSet<int> space)
            {
            try
                {
                var ordered = new List<FileInformation>(space.Count);
                foreach (int idx in space.OrderBySelf())
                    {
                    WeakReference<FileInformation> spaceInfoSource;

                    // Reuse of FileInfo instance, so that individual ImageHits are shared between instances of MovieFrameSpace
                    if (!spaceCache.TryGetValue(idx, out spaceInfoSource))
                        {
                        spaceInfoSource = new WeakReference<FileInformation>(null);
                        spaceCache.Add(idx, spaceInfoSource);
                        }

                    FileInformation fileInfo;
                    if (!spaceInfoSource.TryGetTarget(out fileInfo))
                        {
                        // Info must already be set, either by TrackHit or by CreateDumpView.
                        fileInfo = new FileInformation(Info.File, Info.AppState, idx);
                        spaceInfoSource.SetTarget(fileInfo);
                        }

                    ordered.Add(fileInfo);
                    }

                return (ordered.Count == 1)
                    ? new MovieFrameSpace(this, ordered.Single())
                    : new MovieFrameSpace(this, ordered)
                    ;
                }
            finally
                {
                space = null;
                }
            }

        /// <summary>
        /// Loads slot data only once; when frames is already filled, the call returns at once. Each
        /// slot gets the next scene number and is linked to the slot before it.
        /// </summary>
        internal void EnsureSlots(DoublePicsEntities context)
            {
            if (frames.Count > 0)
                return;

            ImageSlot prev = null;
            int sceneNumber = 0;
            foreach (ImageSlot current in LoadSlotsOrdered(context, fileId))
                {
                var frame = new FrameInfo { SceneNumber = ++sceneNumber, Offset = current.Offset };
                frames.Add(current.Index, frame);

                if (prev != null)
                    {
                    framePredecessors[current.Index] = prev.Index;
                    frameSuccessors[prev.Index] = current.Index;
                    }

                prev = current;
                }
            }

        /// <summary>
        /// Called through MovieFrameFilePairPart.TrackHit for every hit on this movie.
        /// </summary>
        internal void TrackHit(ImageHit hit)
            {
            // The first hit supplies the file information that the detail view and the spaces use.
            if (Info == null)
                Info = hit.FileInfo;

            // The view is flagged dirty even for a frame that was already counted; only a new
            // frame changes the count and the coverage. Example: the 25th distinct frame of 100
            // sets CoveragePercent to 0.25.
            lock (detailView)
                {
                NotifyDetailViewDirty();

                if (!frameHits.Add(hit.Image.Index))
                    return;
                }

            this.OnPropertyChanged(FrameHitCountExpression);
            CoveragePercent = frameHits.Count / (double)frameCount;
            }

        /// <summary>
        /// Registers another movie and its pair once; the pair starts out visible, and a second
        /// call for the same movie throws from Dictionary.Add.
        /// </summary>
        internal void TrackPair(MovieFrameFilePair pair, MovieFrameFile otherMovie)
            {
            if (otherMovie == this)
                throw new ArgumentException("Cannot be 'this'!", "otherMovie");

            lock (detailView)
                {
                NotifyDetailViewDirty();
                movieHits.Add(otherMovie, pair);
                visibleOpponents.Add(pair);
                }

            this.OnPropertyChanged(MovieHitCountExpression);
            }

        /// <summary>
        /// Wraps the root items and adds offset items. Before a match that opens the list or
        /// directly follows another match, it lists how many scenes each opponent skipped; after a
        /// final match it lists the scenes left in each opponent. A match that follows a space gets
        /// no offset item.
        /// </summary>
        private static IEnumerable<IMovieframeRootitem> InsertOpponentOnlySpace(IEnumerable<IMovieframeRootitem> source)
            {
            IMovieframeRootitem previousItem = null;

            MovieFrameMatch lastMatch = null;
            foreach (IMovieframeRootitem currentItem in source)
                {
                var currentMatch = currentItem as MovieFrameMatch;
                if (currentMatch != null)
                    {
                    // previousItem is null only for the first item; lastMatch is then null too, so
                    // the offsets count from scene 0.
                    if (lastMatch != null || previousItem == null)
                        {
                        var offsets = currentMatch.Opponents.Select(opp => GetSceneNumberOffset(opp, lastMatch))
                                                            .NonNull()
                                                            .ToList();

                        if (offsets.Any())
                            {
                            previousItem = new MovieFrameOpponentsWithScenes(offsets);
                            yield return previousItem;
                            }
                        }
                    }

                yield return currentItem;
                previousItem = currentItem;
                lastMatch = previousItem as MovieFrameMatch;
                }

            // Overruns are added only when the sequence ends with a match.
            if (lastMatch == null)
                yield break;

            var overruns = lastMatch.Opponents.Select(GetSceneOverrun)
                                              .NonNull()
                                              .ToList();

            if (overruns.Any())
                {
                yield return new MovieFrameOpponentsWithScenes(overruns);
                }
            }

        /// <summary>
        /// Counts the opponent's scenes after its first matching scene here. An opponent of 10
        /// frames matched at scene 7 gives 3, shown left-aligned; 0 means the match is at the
        /// opponent's last scene, and nothing is returned.
        /// </summary>
        private static Tuple<MovieFrameOpponent, int, TextAlignment> GetSceneOverrun(MovieFrameMatchOpponent currentOpp)
            {
            if (!currentOpp.Matches.Any())
                return null;

            int overrun = currentOpp.Opponent.Target.Movie.FrameCount - currentOpp.Matches[0].SceneNumberStart;
            if (overrun == 0)
                return null;

            return Tuple.Create(currentOpp.Opponent, overrun, TextAlignment.Left);
            }

        /// <summary>
        /// Counts the opponent's scenes skipped between the previous match and this one, finding
        /// the opponent in the previous match by ZerobasedIndex: starts 4 and then 7 give 7 - 4 - 1
        /// = 2, centred. With no previous match the count runs from scene 0 and is right-aligned,
        /// so a first match at scene 3 gives 2. Consecutive scenes give 0 and no entry.
        /// </summary>
        private static Tuple<MovieFrameOpponent, int, TextAlignment> GetSceneNumberOffset(MovieFrameMatchOpponent currentOpp, MovieFrameMatch lastMatch)
            {
            MovieFrameMatchOpponent lastOpp = lastMatch?.Opponents[currentOpp.Opponent.ZerobasedIndex];
            if (!currentOpp.Matches.Any() || (lastOpp != null && !lastOpp.Matches.Any()))
                return null;

            int offset = currentOpp.Matches[0].SceneNumberStart - (lastOpp?.Matches[0].SceneNumberStart ?? 0) - 1;
            if (offset == 0)
                return null;

            return Tuple.Create(currentOpp.Opponent, offset, lastOpp == null ? TextAlignment.Right : TextAlignment.Center);
            }

        /// <summary>
        /// Includes each slot's external frame and orders by index; EnsureSlots relies on this
        /// order for scene numbers and neighbours.
        /// </summary>
        private static System.Linq.IOrderedQueryable<ImageSlot> LoadSlotsOrdered(DoublePicsEntities context, long fileId)
            {
            return context.ImageSlots.Include(sl => sl.ExternalImageFrame)
                                     .Where(sl => sl.FileId == fileId)
                                     .OrderBy(sl => sl.Index)
                                     ;
            }

        /// <summary>
        /// Callers hold the lock on detailView. Clears the cached view so the next DetailView read
        /// rebuilds it, and flags the old instance dirty.
        /// </summary>
        private MovieFrameFileDetails NotifyDetailViewDirty()
            {
            MovieFrameFileDetails view;
            detailView.TryGetTarget(out view);
            detailView.SetTarget(null);

            if (view != null)
                view.FlagDirty();

            return view;
            }

        /// <summary>
        /// Needs Info, so it works only after a hit or CreateDumpView has set it.
        /// </summary>
        private MovieFrameFileDetails BuildDetailView()
            {
            logger.Debug("create new DetailView: {0} against {1}", Info.File.Name, MovieHitCount);

            return Info.AppState.ContextAccessor.ExecuteAgainstContext<MovieFrameFileDetails>(DbMessage.LoadDetailView.Translate2FS(Info.File.Name), (context) =>
                {
                    // The slots of this movie and of every opponent must be loaded before lookups
                    // and scene numbers are read.
                    PrepareDbData(context);

                    // Opponents with the most hit frames come first, then those with higher
                    // coverage, then by path. Each gets its position as ZerobasedIndex, which
                    // GetSceneNumberOffset uses to find the same opponent in the previous match.
                    MovieFrameOpponent[] opponents = movieHits.Values.Select(pair => new MovieFrameOpponent(this, pair))
                                                                     .OrderByDescending(o => o.Target.HitCount)
                                                                     .ThenByDescending(o => o.Target.CoveragePercent)
                                                                     .ThenBy(o => o.Target.Movie.Info.FullPathString)
                                                                     .ToArray();

                    for (int z = 0; z < opponents.Length; z++)
                        opponents[z].ZerobasedIndex = z;

                    // Both are iterators, so their items are produced only when
                    // MovieFrameFileDetails enumerates them.
                    IEnumerable<IMovieframeRootitem> rootItems = CreateRootItems(opponents);
                    rootItems = InsertOpponentOnlySpace(rootItems);

                    return new MovieFrameFileDetails(this, opponents, rootItems);
                }, DispatcherPriority.Normal);
            }

        private void PrepareDbData(ThreadedContextAccessor<DoublePicsEntities, SolriNix.DoublePics.LogicalModel.DoublePicsDb>.WorkContext context)
            {
            // Wir brauchen alle matchings plus Zeitdaten in durchsuchbarer Form
            EnsureSlots(context.DB);
            foreach (MovieFrameFile movieFile in movieHits.Keys)
                {
                movieFile.EnsureSlots(context.DB);
                }
            }

        /// <summary>
        /// Walks this movie's frames in the order EnsureSlots added them. A frame matched by any
        /// opponent yields a match item with one entry per opponent, left empty where that opponent
        /// has no match. Runs of unmatched frames are collected into space and emitted before the
        /// next match or at the end, or one frame at a time when ExpandSpace is on.
        /// </summary>
        private IEnumerable<IMovieframeRootitem> CreateRootItems(MovieFrameOpponent[] opponents)
            {
            int opponentCount = opponents.Length;
            var lookups = new ILookup<int, Tuple<ImageHit, int>>[opponentCount];
            for (int o = 0; o < opponentCount; o++)
                {
                MovieFrameOpponent movieFrameOpp = opponents[o];
                // Maps this movie's frame index to the matching hits for one opponent; a missing
                // key yields an empty sequence.
                lookups[o] = movieFrameOpp.Pair.CreateLookup(movieFrameOpp.Primary);
                }

            HashSet<int> space = null;
            // Reused for every frame to hold each opponent's matches until the match item is
            // built.
            var matchesArray = new IList<Tuple<ImageHit, int>>[opponentCount];
            foreach (int frame in frames.Keys)
                {
                int matchCount = 0;
                for (int o = 0; o < opponentCount; o++)
                    {
                    IList<Tuple<ImageHit, int>> matches = (IList<Tuple<ImageHit, int>>)lookups[o][frame];
                    matchesArray[o] = matches;
                    if (matches.Count > 0)
                        ++matchCount;
                    }

                if (matchCount > 0)
                    {
                    if (space != null)
                        {
                        // Emits the pending unmatched run before the match that ends it.
                        yield return CreateSpace(ref space);
                        }

                    // Ends up holding the hit from the last opponent that has matches for this
                    // frame.
                    ImageHit primary = null;
                    var matchOpponents = new MovieFrameMatchOpponent[opponentCount];
                    for (int o = 0; o < opponentCount; o++)
                        {
                        IList<Tuple<ImageHit, int>> matches = matchesArray[o];
                        MovieFrameOpponent opp = opponents[o];
                        matchOpponents[o] = matches.Count > 0
                                                ? opp.Primary.CreateMatchOpponent(frame, matches, opp, out primary)
                                                : new MovieFrameMatchOpponent(opp);    // null entry
                        }

                    yield return new MovieFrameMatch(this, primary, matchOpponents);
                    }
                else
                    {
                    if (space == null)
                        space = new HashSet<int>();
                    space.Add(frame);

                    if (ExpandSpace)
                        {
                        yield return CreateSpace(ref space);
                        }
                    }
                }

            if (space != null)
                {
                yield return CreateSpace(ref space);
                }
            }
        }

    /// <summary>
    /// One movie's side of a pair: counts the movie's frames hit by the opponent and forwards each
    /// hit to the movie for movie-wide totals.
    /// </summary>
    public class MovieFrameFilePairPart : PureNotifyPropertyChangedBase
        {
        private readonly MovieFrameFile movie;

        private static readonly Expression<Func<MovieFrameFilePairPart, double>> CoveragePercentExpression = mffp => mffp.CoveragePercent;
        private static readonly Expression<Func<MovieFrameFilePairPart, int>> HitCountExpression = mffp => mffp.HitCount;

        internal MovieFrameFilePairPart(MovieFrameFile movie)
            {
            this.movie = movie;
            }

        private double coveragePercent;

        /// <summary>
        /// Gets the number of individual frames of <see cref="Movie"/> which match at least once.
        /// </summary>
        public int HitCount => frameHits.Count;

        /// <summary>
        /// Share of the movie's frames with a qualified hit, as a fraction; the debug check stops
        /// when it goes above 1.
        /// </summary>
        public double CoveragePercent
            {
            get { return coveragePercent; }
            private set
                {
                if (value == coveragePercent)
                    return;

                DebuggerTools.BreakWhen(value > 1.0, "mehr als 100%???");
                coveragePercent = value;
                this.OnPropertyChanged(CoveragePercentExpression);
                }
            }

        /// <summary>
        /// Gets the movie file this part in related with
        /// </summary>
        public MovieFrameFile Movie => movie;

        /// <summary>
        /// Last hit recorded per frame index of Movie; HitCount counts these keys.
        /// </summary>
        private readonly Dictionary<int, ImageHit> frameHits = new Dictionary<int, ImageHit>();
        /// <summary>
        /// Frames whose hit counts towards coverage.
        /// </summary>
        private readonly HashSet<int> qualifiedHits = new HashSet<int>();

        /// <summary>
        /// A hit qualifies when there is no optimizer, when false positives are to be counted, or
        /// when either side's false-positive kind is undetermined. HitCount counts every frame and
        /// CoveragePercent only the qualified ones: 30 hit frames of which 20 qualify, in a
        /// 200-frame movie, give HitCount 30 and 0.1.
        /// </summary>
        internal void TrackHit(ImageHit hit, ImageHit opponent)
            {
            movie.TrackHit(hit);

            frameHits[hit.Image.Index] = hit;
            this.OnPropertyChanged(HitCountExpression);

            if (movie.Optimizer == null || movie.Optimizer.CountFalsePositives || hit.FalsePositiveKind == FalsePositiveKind.Undetermined || opponent.FalsePositiveKind == FalsePositiveKind.Undetermined)
                qualifiedHits.Add(hit.Image.Index);

            CoveragePercent = qualifiedHits.Count / (double)movie.FrameCount;
            }

        /// <summary>
        /// Returns null when there are no matches; otherwise the frame must already be in frameHits
        /// or the lookup throws, and the entry records whether that frame qualified.
        /// </summary>
        internal MovieFrameMatchOpponent CreateMatchOpponent(int frame, IList<Tuple<ImageHit, int>> matches, MovieFrameOpponent opponent, out ImageHit primary)
            {
            if (matches.Count == 0)
                {
                primary = null;
                return null;
                }

            primary = frameHits[frame];
            return new MovieFrameMatchOpponent(opponent, matches, primary, qualifiedHits.Contains(frame));
            }
        }
    }
