/*
 * Runs a file search on a long-running worker that consumes the groups produced by the derived
 * class and publishes them, along with a flat list of all their hits, to the UI context. When the
 * producer returns a ready collection, the groups and hits are swapped in at once through
 * SynchronizationContext.Post, followed by change notifications. Otherwise the lazily produced
 * groups are gathered into batches, and each batch is appended on the synchronized task factory
 * while the worker waits for it to finish. StartSearchAsync has to create the empty collections
 * before the worker starts, because the batch path appends to them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.ResultGenerators;
using SolriNix.DoublePics.AppState.Search.Results;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.DoublePics.AppState.Search
{
    [CLSCompliant(false)]
    [DataContract]
    public abstract class FileBasedSearch : SearchBase<FileHashSearchResultGenerator>
    {
        /// <summary>
        /// Replaced wholesale by StartSearchAsync and by the ready-collection path; the batch path
        /// appends to it on the synchronized context.
        /// </summary>
        private ICollection<FileGroup> groups;
        private ICollection<FileHit> hits;

        protected FileBasedSearch([NotNull] Controller controller, [NotNull] ISearchExportMetaData metadata)
            : base(controller, metadata)
        {
        }

        protected abstract IEnumerable<FileGroup> CreateFileGroups();

        [UsedImplicitly]
        public ICollection<FileGroup> Groups
        {
            get { return this.groups; }
        }

        [UsedImplicitly]
        public ICollection<FileHit> Hits
        {
            get { return this.hits; }
        }

        protected override IEnumerable<IHitGroup> AllHitGroups
        {
            get { return this.Groups; }
        }

        protected override Task StartSearchAsync()
        {
            this.groups = new ObservableCollection<FileGroup>();
            this.hits = new ObservableCollection<FileHit>();
            // The token only stops the task from starting if it is already cancelled; once
            // FillGroups runs, cancellation is checked by hand.
            return Task.Factory.StartNew(this.FillGroups, this.CancelToken, TaskCreationOptions.LongRunning | TaskCreationOptions.PreferFairness, TaskScheduler.Default);
        }

        private void FillGroups()
        {
            this.InitializeContext();
            try
            {
                var enumerable = this.CreateFileGroups();
                // The ready-collection path is chosen only when the producer returns an
                // ICollection; any other enumerable is consumed in batches.
                var groupsCollection = enumerable as ICollection<FileGroup>;
                if (groupsCollection != null)
                {
                    // Sizes the flat list in advance: groups holding 3 and 2 hits give a capacity
                    // of 5.
                    var totalHits = groupsCollection.Sum(g => g.Count);
                    var allhits = new List<FileHit>(totalHits);
                    foreach (var orgGroup in groupsCollection)
                    {
                        allhits.AddRange(orgGroup);
                    }
                    // Post does not wait, so the worker can finish before the UI sees the new
                    // collections.
                    this.AppState.SynchronizationContext.Post(_ =>
                        {
                            this.groups = groupsCollection;
                            this.hits = allhits;
                            this.OnPropertyChanged(fbs => fbs.Groups);
                            this.OnPropertyChanged(fbs => fbs.Hits);
                        }, null);
                }
                else
                {
                    var dispatchThreshold = Stopwatch.StartNew();
                    var list = new List<FileGroup>(64);

                    foreach (var l in enumerable.EmptyIfNull())
                    {
                        // Returning here drops the batch that is still pending without dispatching
                        // it.
                        if (this.CancelToken.IsCancellationRequested) return;

                        // The check runs before the current group is added, so a batch holds at
                        // most 64 groups: 150 groups arriving quickly go out as 64, 64 and 22. The
                        // 750 ms limit is tested only when a new group arrives.
                        if (dispatchThreshold.ElapsedMilliseconds > 750 || (list.Count == list.Capacity))
                        {
                            this.DispatchGroups(list);
                            list = new List<FileGroup>(64);
                            dispatchThreshold.Restart();
                        }
                        // Null groups from the producer are skipped.
                        if (l != null)
                            list.Add(l);
                    }
                    this.DispatchGroups(list);
                }
            }
            catch (OperationCanceledException ocex)
            {
                // The exception is swallowed, so the task ends as completed rather than cancelled;
                // Controller checks the token source as well to detect this.
                LogManager.GetCurrentClassLogger().Warn(ocex, "canceled foreach by ex: {0}", ocex.Message);
            }
        }

        private void DispatchGroups([NotNull] ICollection<FileGroup> list)
        {
            // A cancelled search or an empty batch dispatches nothing.
            if (this.CancelToken.IsCancellationRequested || list.Count == 0)
                return;
            try
            {
                using (var tsk = this.AppState.SynchronizedTaskFactory.StartNew(() => this.InsertSynchronized(list), this.CancelToken))
                {
                    // Waiting makes the producer pause until the UI has taken the batch; Wait
                    // throws OperationCanceledException if the token is cancelled, and that
                    // exception is caught below.
                    tsk.Wait(this.CancelToken);
                }
                // ReSharper disable once RedundantCatchClause
            }
            catch (OperationCanceledException)
            {
                // this happens sometimes. no clue why, but no harm in ignoring it
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Runs on the synchronized context, where the observable collections created by
        /// StartSearchAsync may be changed.
        /// </summary>
        private void InsertSynchronized(IEnumerable<FileGroup> list)
        {
            var allhits = this.hits;
            foreach (var group in list)
            {
                this.groups.Add(group);
                foreach (var hit in group)
                {
                    allhits.Add(hit);
                }
            }
        }
    }
}
