/*
 * Marks duplicate files in image comparison hit groups for processing, or clears that mark,
 * keeping a chosen file or files in each group. Execute walks the groups in the chosen order and
 * hands each one to a private ExecutionContext, which first filters the group and then collects
 * its decisions in two sets. Once the loop ends, those sets are applied to AppState on the UI
 * synchronization context. Because a file's decision moves between the two sets, when a file is in
 * several groups the last group to touch it decides its final state.
 */
namespace SolriNix.DoublePics.AppState.UserFeedback
{
    using SolriNix.Common;
    using SolriNix.DoublePics.AppState.Search;
    using SolriNix.DoublePics.LogicalModel;
    using SolriNix.DoublePics.StoreModel;
    using SolriNix.Public.DoublePics.REST.Types;
    using SolriNix.WPF.Controls;
    using JetBrains.Annotations;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows.Data;

    /// <summary>
    /// Defines settings for automatical selection of files to keep or delete. It can be used in hit lists and in repository scans.
    /// </summary>
    public class SmartFlaggingOptions : PureNotifyPropertyChangedBase
    {
        /// <summary>
        /// New options start bottom-up and skip multi-image files. The other flags and Operation
        /// keep their default values.
        /// </summary>
        public SmartFlaggingOptions()
        {
            OperationDirection = OperationDirection.BottomUp;
            IgnoreMultiImageFiles = true; // Normal default.
        }

        /// <summary>
        /// When defined, the sorting of the hits is applied of selecting files. Otherwise the internal hit list sorting is applied.
        /// </summary>
        [CanBeNull]
        public NamedSortDescriptionCollection CurrentHitSorting { get; set; }

        /// <summary>
        /// If true, check file existence before deciding on flagging/unflagging.
        /// </summary>
        public bool CheckFilesExist { get; set; }

        /// <summary>
        /// Enables/disables check if files are multi image files, which should never be flagged.
        /// </summary>
        public bool IgnoreMultiImageFiles { get; set; }

        /// <summary>
        /// When true, hits MissingInRepo count as repository copies instead of hits ExistingInRepo;
        /// see the ExecutionContext constructor.
        /// </summary>
        public bool InvertScanRepoMeaning { get; set; }

        /// <summary>
        /// Gets or sets the scope for hit collection. This influences which files are selected for flagging.
        /// </summary>
        public HitListKind HitListKind { get; set; }

        /// <summary>
        /// Gets or sets the initial direction of the operation. This can be toggled in the dialog during execution.
        /// </summary>
        public OperationDirection OperationDirection { get; set; }

        /// <summary>
        /// Chooses which file or files of each group are kept; all other files that pass
        /// preprocessing are flagged.
        /// </summary>
        public SmartFlaggingOperation Operation { get; set; }

        /// <summary>
        /// Walks the groups on the calling thread and only records decisions; the flags change
        /// later, when the posted Apply runs on the UI thread.
        /// </summary>
        public void Execute([NotNull] IProgressCallback pcb, [NotNull] AppState appState, [NotNull] ICollection<IHitGroup> groups, bool invertSortOrder)
        {
            IEnumerable<IHitGroup> effGroups;
            // Only sequential-image hit lists are reversed for bottom-up runs; every other kind is
            // walked in the collection's own order.
            if (HitListKind == HitListKind.SequentialImages && OperationDirection == OperationDirection.BottomUp)
            {
                // Reversing the enumeration uses very much memory!
                effGroups = groups.Reverse();
            }
            else
            {
                effGroups = groups;
            }

            int groupCount = 0;
            int itemCount = 0;
            // The context copies the option values now, so changing the options during the run
            // does not affect it.
            var context = new ExecutionContext(this);
            var stopwatch = Stopwatch.StartNew();
            foreach (var group in effGroups)
            {
                if (pcb.IsCanceled)
                {
                    // On cancel, the groups processed so far still reach Apply below, so a partial
                    // result is applied.
                    break;
                }

                groupCount++;
                itemCount += group.ItemsCount;
                // Progress is reported at most about every 200 ms. The total is groups.Count, and
                // the message shows groups and items processed so far.
                if (stopwatch.ElapsedMilliseconds > 200)
                {
                    pcb.SetProgress(groupCount, groups.Count, "#{0:n0} ({1:n0})", groupCount, itemCount);
                    stopwatch.Restart();
                }

                context.SetFlags(group, invertSortOrder);
            }

            // Post queues the work and returns, so Execute may finish before the flags change.
            appState.SynchronizationContext.Post(
                delegate
                {
                    // We trigger the actual changes in the UI thread, because we access FileListChangeReceiver methods.
                    context.Apply(appState);
                },
                null);
        }

        /// <summary>
        /// Holds one run's option values and the pending decisions. flagSet and flagUnset stay
        /// disjoint because ChangeFlag always moves a file out of one set and into the other.
        /// </summary>
        private sealed class ExecutionContext
        {
            private readonly bool checkFilesExist;
            private readonly bool ignoreMultiImageFiles;
            private readonly HitScope repoHitScope;
            private readonly SmartFlaggingOperation operation;
            private readonly NamedSortDescriptionCollection hitSorting;

            private readonly HashSet<File> flagSet = new HashSet<File>();
            private readonly HashSet<File> flagUnset = new HashSet<File>();

            public ExecutionContext(SmartFlaggingOptions options)
            {
                checkFilesExist = options.CheckFilesExist;
                ignoreMultiImageFiles = options.IgnoreMultiImageFiles;
                repoHitScope = options.InvertScanRepoMeaning ? HitScope.MissingInRepo : HitScope.ExistingInRepo;
                operation = options.Operation;
                hitSorting = options.CurrentHitSorting;
            }

            /// <summary>
            /// Flags are set first and then cleared; empty sets cause no call.
            /// </summary>
            public void Apply(AppState appState)
            {
                if (flagSet.Count > 0)
                {
                    appState.ChangeFlaggedForProcessing(flagSet, true);
                }

                if (flagUnset.Count > 0)
                {
                    appState.ChangeFlaggedForProcessing(flagUnset, false);
                }
            }

            /// <summary>
            /// Sorts the group, filters it through DoPreprocess and then chooses what to keep.
            /// </summary>
            public void SetFlags([NotNull] IHitGroup group, bool invertSortOrder)
            {
                // Sort hits to get proper first/last.
                // Primary implementation using hitSorting was annoying slow (3.5 hours for 4000 groups containing 8000 items), why we sort ourself explicitly.
                IEnumerable<IHitItem> items;
                if (hitSorting != null)
                {
                    // We use WPF ListCollectionView for sorting, because it perfomed around 2 hours faster.
                    var cv = new ListCollectionView((IList)group.Items);
                    // invertSortOrder is passed to the sort, so "first" means first in the
                    // reversed order.
                    hitSorting.ApplyTo(cv, invertSortOrder);
                    items = cv.Cast<IHitItem>();
                }
                else
                {
                    items = group.Items;
                }

                var groupItems = new List<IHitItem>(group.ItemsCount);
                // AddRange enumerates the lazy DoPreprocess, so the rejected items are unflagged
                // here, before SetFlags below makes its choice.
                groupItems.AddRange(DoPreprocess(items));

                SetFlags(groupItems);
            }

            private void SetFlags([NotNull, ItemNotNull] ICollection<IHitItem> groupItems)
            {
                // For a non-empty group, every case adds at least one file, so keepSet is only
                // empty when no item passed preprocessing.
                var keepSet = new HashSet<File>();

                if (groupItems.Count > 0)
                {
                    switch (operation)
                    {
                        case SmartFlaggingOperation.KeepFirst:
                            // Keep only one file, never look at the scope.
                            keepSet.Add(groupItems.First().File);
                            break;

                        case SmartFlaggingOperation.KeepFirstRepo:
                            // Keep the first file from the repository if any, otherwise the first file.
                            var toKeep = groupItems.FirstOrDefault(ih => ih.Scope == repoHitScope) ?? groupItems.First();
                            keepSet.Add(toKeep.File);
                            break;

                        case SmartFlaggingOperation.KeepAllRepo:
                            // Keep all repository files if there is any, and if not, keep the first.
                            keepSet.UnionWith(groupItems.Where(ih => ih.Scope == repoHitScope).Select(ih => ih.File));
                            if (keepSet.Count == 0)
                            {
                                keepSet.Add(groupItems.First().File);
                            }

                            break;

                        default:
                            // Reached only for non-empty groups with an operation value not
                            // handled above.
                            throw new ArgumentOutOfRangeException();
                    }
                }

                foreach (var groupItem in groupItems)
                {
                    // True means flagged for processing: every file that is not kept gets flagged,
                    // and kept files get their flag cleared.
                    bool newStatus = keepSet.Count > 0 && !keepSet.Contains(groupItem.File);
                    ChangeFlag(groupItem.File, newStatus);
                }
            }

            /// <summary>
            /// Adjusts group contents
            /// </summary>
            /// <remarks>
            /// This method is already called when files are enumarted, not when they are selected. This way we don't have to memorite the files we have iterated.
            /// </remarks>
            private IEnumerable<IHitItem> DoPreprocess(IEnumerable<IHitItem> groupItems)
            {
                // Runs lazily, item by item, while the caller enumerates the result.
                foreach (var ih in groupItems)
                {
                    if (ih.File == null)
                    {
                        // Only happens with AppState.CurrentHitList - GetAllHits returns always a valid value.
                        continue;
                    }

                    // This cast eliminates some virtual calls dealing with is-present information.
                    var fileInfo = ih.FileInfo as FileInformation;
                    // Items whose FileInfo is not a FileInformation are neither returned nor
                    // unflagged, so their flag state stays as it was.
                    if (fileInfo != null)
                    {
                        // The existence check is skipped when it is disabled, and for
                        // repository-scope items under KeepAllRepo, so those files are kept even
                        // when not present on disk.
                        bool existsOk = !checkFilesExist || (operation == SmartFlaggingOperation.KeepAllRepo && ih.Scope == repoHitScope) || fileInfo.Exists == FileSystemExistence.Present;
                        bool multiImageOk = !ignoreMultiImageFiles || !fileInfo.IsMultiImage;
                        if (existsOk && multiImageOk)
                        {
                            yield return ih;
                        }
                        else
                        {
                            // If we ever wanted to make this deterministic, we would need to change it.
                            ChangeFlag(ih.File, false);
                        }
                    }
                }
            }

            /// <summary>
            /// Moves the file into the set for its new state. A later call for the same file
            /// replaces an earlier decision.
            /// </summary>
            private void ChangeFlag([CanBeNull] File file, bool newStatus)
            {
                if (newStatus)
                {
                    flagSet.Add(file);
                    flagUnset.Remove(file);
                }
                else
                {
                    flagSet.Remove(file);
                    flagUnset.Add(file);
                }
            }
        }
    }
}
