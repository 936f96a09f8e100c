/*
 * Runs one image search on a long-running background task and delivers its result groups to the
 * UI, either batch by batch or as one complete collection, while watching whether the UI thread
 * keeps up. DispatchHitGroups is called from worker threads, queues each batch to the dispatcher
 * at idle priority and counts the batches still pending. More than 10 pending batches, or a batch
 * whose appending takes over 2 s, marks the dispatcher blocked; that also disables live update and
 * makes SequentialGroups return null, so bindings stop following each added item. The block clears
 * when the last queued batch has run, and both flags are reset when the search ends. A merger
 * context for meta groups exists only when images may occur in several groups and the view is
 * live.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.FolderContentSearch;
using SolriNix.DoublePics.AppState.Search.Optimizers;
using SolriNix.DoublePics.AppState.Search.ResultGenerators;
using SolriNix.DoublePics.AppState.Search.Results;
using SolriNix.DoublePics.AppState.Search.Storage;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools;
using SolriNix.Public.DoublePics.REST.Types;
using SolriNix.VirtualFileSystem;
using SolriNix.WPF.Controls;
using JetBrains.Annotations;
using NLog;
using SolriNix.DoublePics.Core;

namespace SolriNix.DoublePics.AppState.Search
{

    /// <summary>
    /// Encapsulates all knowledge about an individual search run.
    /// </summary>
    [CLSCompliant(false)]
    public class ImageBasedSearch : SearchBase<ImageSearchResultGenerator>
    {
        static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Cached property accessor used to raise change notifications for FlattenedHitsCount.
        /// </summary>
        static readonly PropCache<ImageBasedSearch, int> FlattenedHitsCountProp = Prop<ImageBasedSearch, int>(() => ibs => ibs.FlattenedHitsCount);
        static readonly Expression<Func<ImageBasedSearch, bool>> DispatcherBlockedExpression = ibs => ibs.DispatcherBlocked;
        static readonly Expression<Func<ImageBasedSearch, bool>> LiveUpdateDisabledExpression = ibs => ibs.LiveUpdateDisabled;
        /// <summary>
        /// Appended to only inside the UI-thread handler, or replaced wholesale by
        /// DispatchEntireHitGroups.
        /// </summary>
        ObservableCollection<ImageGroup> sequentialGroups = [];
        DirectCommand reenableLiveUpdateCommand;
        int flattenedHitsCount;
        /// <summary>
        /// Number of queued batches not yet finished; changed through Interlocked because a worker
        /// thread increments it and the UI thread decrements it.
        /// </summary>
        int dispatchQueueLength;
        bool dispatcherBlocked;
        bool liveUpdateDisabled;
        bool couldContainFalsePositives;

        public bool IsCategoryMergeUnvalidated { get; set; } = true;
        internal ImageBasedSearch([NotNull] Controller controller, [NotNull] ISearchExportMetaData metadata) : base(controller, metadata) { }

        public ObservableCollection<ImageGroup> SequentialGroups
        {
            get
            {
                // Returning null detaches bound views while the field keeps filling; notifying
                // SequentialGroups again reattaches them with the full collection.
                if (!dispatcherBlocked && !liveUpdateDisabled) return sequentialGroups;
                return null;
            }
        }

        /// <summary>
        /// Sums the InternalList counts of every dispatched group, so an image in two groups is
        /// counted twice.
        /// </summary>
        public int FlattenedHitsCount => flattenedHitsCount;

        public bool IncludeIntersectItemsForCategoryMerge { get; set; }

        public bool CouldContainFalsePositives
        {
            get => couldContainFalsePositives;
            internal set => this.ChangeAndNotify(ref couldContainFalsePositives, value, ibs => ibs.CouldContainFalsePositives);
        }

        public StoredOptions CurrentOptions => Loader.CurrentOptions;

        public ConsolidatedHitGroupMergerContext Consolidated { get; private set; }

        public bool DispatcherBlocked
        {
            get => dispatcherBlocked;
            private set
            {
                // The early return keeps an unchanged value from raising notifications and logging
                // again.
                if (value == dispatcherBlocked) return;
                this.ChangeAndNotify(ref dispatcherBlocked, value, DispatcherBlockedExpression);
                this.OnPropertyChanged(ibs => ibs.SequentialGroups);
                // The re-enable command is disabled while blocked, so its CanExecute must be
                // re-queried on the dispatcher.
                reenableLiveUpdateCommand?.OnCanExecuteChanged(AppState.Dispatcher);
                if (value)
                {
                    // Blocking latches LiveUpdateDisabled; clearing the block does not clear it,
                    // only the command, a drained queue with ShouldPause, or the end of the
                    // search.
                    LiveUpdateDisabled = true;
                }
                logger.Warn("DispatcherBlocked is now: " + value);
            }
        }
        public bool LiveUpdateDisabled
        {
            get => liveUpdateDisabled;
            private set
            {
                if (this.ChangeAndNotify(ref liveUpdateDisabled, value, LiveUpdateDisabledExpression))
                {
                    this.OnPropertyChanged(ibs => ibs.SequentialGroups);
                }
            }
        }
        /// <summary>
        /// Created lazily; the user can turn live update back on only while the dispatcher is not
        /// blocked.
        /// </summary>
        public ICommand ReenableLiveUpdateCommand => reenableLiveUpdateCommand ??= new DirectCommand(_ =>
            {
                LiveUpdateDisabled = false;
            }, _ => !DispatcherBlocked);

        /// <summary>
        /// Follows SequentialGroups, so it also yields null while blocked or while live update is
        /// disabled.
        /// </summary>
        protected override IEnumerable<IHitGroup> AllHitGroups => SequentialGroups;

        internal void MergeAllHitGroupCategories()
        {
            var state = AppState;
            state.ContextAccessor.ExecuteAgainstContext(DbMessage.TB17.Translate2FS(), context =>
            {
                foreach (var group in sequentialGroups)
                {
                    var resultGroupItems = group.Items.OfType<ImageHit>().Where(ih => ih.Scope == HitScope.Result || (IncludeIntersectItemsForCategoryMerge && ih.Scope == HitScope.Intersect)).Select(ih => ih.Image).ToArray();
                    // Every item not in Result scope receives the merged categories.
                    foreach (var item in group.Items.OfType<ImageHit>().Where(ih => ih.Scope != HitScope.Result))
                    {
                        // The count it returns is handed to SaveChangesLazy.
                        int countToBeMerged = item.Image.MergeImageCategories(
                            state.Connection.CurrentUser,
                            context.DB.ImageCategories,
                            IsCategoryMergeUnvalidated,
                            resultGroupItems);
                        context.SaveChangesLazy(countToBeMerged);
                    }
                    // Called once per group with zero after that group's targets.
                    context.SaveChangesLazy(0);
                }
                // A final SaveChanges commits whatever the lazy calls left pending.
                context.DB.SaveChanges();
            });
        }

        internal void InsertRemainingImages(StoredFilterInfo filter)
        {
        }

        // Multi thread context here
        internal int DispatchEntireHitGroups([NotNull] List<ImageGroup> groups)
        {
            try
            {
                foreach (var group in groups)
                {
                    flattenedHitsCount += group.InternalList.Count;
                    Consolidated?.MergeMetaGroups(group, null);
                }

                Consolidated?.RecalcFlattenedUniqueHitsCount();

                // A new collection instance so the UI swaps references instead of receiving
                // per-item adds.
                ObservableCollection<ImageGroup> newGroupCollection = [.. groups];

                // Send blocks the worker until the UI thread has swapped in the collection and
                // raised the notifications.
                AppState.SynchronizationContext.Send(_ =>
                    {
                        System.Windows.Data.CollectionViewSource.GetDefaultView(newGroupCollection).MoveCurrentTo(null); // needed when dispatcher got blocked, otherwise RefreshCollectionView method from BindingOperations would cause System.InvalidCastException
                        sequentialGroups = newGroupCollection;
                        this.OnPropertyChanged(ibs => ibs.SequentialGroups);
                        this.OnPropertyChanged(FlattenedHitsCountProp);
                        Consolidated?.OnPropertyChangedFlattenedUniqueHitsCount();
                    }, null);

                (CurrentOptions.Optimizer as IAdvancedImageSearchQueryOptimizer)?.TrackSequentialGroups(groups);
                // The return value is always 0.
                return 0;
            }
            catch (OperationCanceledException)
            {
                return 0;
            }
            catch
            {
                // Any other exception is rethrown after the debugger hook.
                DebuggerTools.Break("unerwartete Exception");
                throw;
            }
        }


        /// <summary>
        /// An empty list returns before anything is queued, so the pending counter is never touched
        /// for it.
        /// </summary>
        internal void DispatchHitGroups([NotNull] List<ImageGroup> groups)
        {
            // Multi thread context here
            if (groups.Count == 0)
                return;
            try
            {
                (CurrentOptions.Optimizer as IAdvancedImageSearchQueryOptimizer)?.TrackSequentialGroups(groups);
                // Tracking runs on the calling thread, before the UI has seen these groups.
                Consolidated?.TrackGroups(groups);
                // Runs on the UI thread; the finally block always decrements the pending count,
                // even for a cancelled batch.
                void handler()
                {
                    try
                    {
                        if (CancelToken.IsCancellationRequested)
                            return;
                        var sw = new Stopwatch();
                        sw.Start();
                        Action action = () =>
                            {
                                // Measured from the start of this handler; once appending passes
                                // 2000 ms, every remaining add re-sets the block, and the rest of
                                // the batch is still appended.
                                if (sw.ElapsedMilliseconds > 2000)
                                {
                                    DispatcherBlocked = true;
                                }
                            };

                        foreach (var group in groups)
                        {
                            action();
                            sequentialGroups.Add(group);
                            flattenedHitsCount += group.InternalList.Count;
                        }

                        this.OnPropertyChanged(FlattenedHitsCountProp);
                        Consolidated?.OnPropertyChangedFlattenedUniqueHitsCount();
                    }
                    finally
                    {
                        // Only the handler that empties the queue clears the block; live update
                        // comes back here only if ShouldPause holds.
                        if (Interlocked.Decrement(ref dispatchQueueLength) == 0)
                        {
                            DispatcherBlocked = false;
                            if (ShouldPause)
                                LiveUpdateDisabled = false;
                        }
                    }
                }

                // The increment precedes the queuing, so the handler's decrement always follows it
                // and only the handler that empties the queue sees 0.
                int localLength = Interlocked.Increment(ref dispatchQueueLength);

                // ApplicationIdle priority lets input and rendering run before each batch; without
                // a dispatcher the batch is posted to the synchronization context instead.
                if (AppState.Dispatcher != null)
                {
                    AppState.Dispatcher.BeginInvoke(handler, DispatcherPriority.ApplicationIdle);
                }
                else
                {
                    AppState.SynchronizationContext.Post(_ => { handler(); }, null);
                }

                if (localLength == 0) return;
                logger.Info("dispatch overlapped: {0}", localLength);

                // Example: an eleventh overlapping batch returns 11 and marks the dispatcher
                // blocked.
                if (localLength > 10)
                {
                    DispatcherBlocked = true;
                }
            }
            catch (OperationCanceledException)
            {
                // normal
            }
            catch
            {
                DebuggerTools.Break("unerwartete Exception");
                throw;
            }
        }

        protected override void IsPausedChanged(bool paused)
        {
            base.IsPausedChanged(paused);
            // Without a dispatcher or a merger context, pausing changes nothing beyond the base
            // handling.
            if (AppState.Dispatcher is null || Consolidated is null) return;
            // switch off all pending meta groups to increase speed: while being paused, this job needs not done as long as the dispatcher does'nt get in trouble:
            Action action = Consolidated.HandlePauseChange(paused);
            // Runs the action returned by HandlePauseChange synchronously on the UI thread.
            AppState.Dispatcher.Invoke(action);
        }

        protected override System.Threading.Tasks.Task StartSearchAsync()
        {
            // Meta groups are merged only when an image can land in several groups and the view is
            // live; otherwise Consolidated stays null.
            if (CurrentOptions.ImagesCanOccurInMultipleGroups && ResultGenerator.IsLiveView)
                Consolidated = new ConsolidatedHitGroupMergerContext(this);
            else
                logger.Debug("not expecting meta groups");

            void taskProc()
            {
                // Context setup happens on the background thread, before group generation.
                InitializeContext();
                try
                {
                    Loader.GenerateGroups();
                }
                finally
                {
                    // Reset in finally so a failed or cancelled run leaves views attached again.
                    DispatcherBlocked = false;
                    LiveUpdateDisabled = false;
                }
            }

            void localDelegate()
            {
                try
                {
                    taskProc();
                }
                finally
                {
                    // Done runs even when group generation throws, after both flags are reset.
                    Consolidated?.Done();
                }
            }

            // LongRunning requests a dedicated thread; if the token is already cancelled before
            // the task starts, localDelegate never runs and Done is not called.
            return System.Threading.Tasks.Task.Factory.StartNew(localDelegate,
                CancelToken,
                TaskCreationOptions.PreferFairness | TaskCreationOptions.LongRunning,
                System.Threading.Tasks.TaskScheduler.Default);
        }
    }
}
