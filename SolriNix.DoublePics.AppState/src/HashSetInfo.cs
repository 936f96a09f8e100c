/*
 * Holds one hash set's statistics as nullable properties that raise change notifications, and lets
 * the user give the set a category and apply that category in bulk to matching files. The
 * statistics stay null until code outside this class sets them, and ResetStatistics sets them back
 * to null. Setting Category saves the choice through the shared context accessor, and a cycle
 * counter drops saves that a newer change has replaced. The apply command runs ApplyCategoryToHits
 * under a progress dialog. That method streams the matching files, adds their automatic category
 * rows, saves every 100 files and tells AppState which files changed. After Dispose, AppState is
 * null and the Category setter does nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools;
using SolriNix.WPF.Controls;
using GC = SolriNix.Common.GroupCountWithTotals<SolriNix.DoublePics.AppState.HashSourceInfo>;

namespace SolriNix.DoublePics.AppState {
    public partial class HashSetInfo : PureNotifyPropertyChangedBase, IDisposable {
        
        internal HashSetInfo(AppState owner, HashSet hashSet, CategoryInfo category) {
            AppState = owner;
            this.category = category;
            HashSet = hashSet;
        }

        public AppState AppState { get; private set; }

        private int? totalCount;
        private int? hitCount;
        private int? exclusiveCount;
        private int? hitFilesCount;
        private GC[] hashSourceDetails;
        private GroupCountWithTotals<CategoryValueStat>[] categoryDetails;
        /// <summary>
        /// Each field holds the property picked by its lambda. It is built once per type and passed
        /// to ChangeAndNotify or OnPropertyChanged in the setters below.
        /// </summary>
        internal static readonly PropCache<HashSetInfo, int?> HitFilesCountProp 
            = Prop<HashSetInfo, int?>(() => (HashSetInfo hsi) => hsi.HitFilesCount);
        private static readonly PropCache<HashSetInfo, int?> TotalCountProp
            = Prop<HashSetInfo, int?>(() => (HashSetInfo hsi) => hsi.TotalCount);
        private static readonly PropCache<HashSetInfo, int?> HitCountProp 
            = Prop<HashSetInfo, int?>(() => (HashSetInfo hsi) => hsi.HitCount);
        private static readonly PropCache<HashSetInfo, int?> ExclusiveCountProp
            = Prop<HashSetInfo, int?>(() => (HashSetInfo hsi) => hsi.ExclusiveCount);
        private static readonly PropCache<HashSetInfo, GC[]> HashSourceDetailsProp
            = Prop<HashSetInfo, GC[]>(() => (HashSetInfo hsi) => hsi.HashSourceDetails);
        private static readonly PropCache<HashSetInfo, GroupCountWithTotals<CategoryValueStat>[]> CategoryDetailsProp
            = Prop<HashSetInfo, GroupCountWithTotals<CategoryValueStat>[]>(() => (HashSetInfo hsi) => hsi.CategoryDetails);
        private static readonly PropCache<HashSetInfo> HitPercentProp 
            = Prop<HashSetInfo, double?>(() => (HashSetInfo hsi) => hsi.HitPercent);
        private static readonly PropCache<HashSetInfo> ExclusivePercentProp 
            = Prop<HashSetInfo, double?>(() => (HashSetInfo hsi) => hsi.ExclusivePercent);

        public HashSet HashSet { get; }

        private CategoryInfo category;
        /// <summary>
        /// Raised once for each accepted category change. A queued save compares it with the value
        /// it captured.
        /// </summary>
        private int categoryChangeCycle;

        public CategoryInfo Category {
            get {
                return category;
            }
            set {
                // After Dispose, the field is not updated either, so the displayed category stays
                // as it was.
                if (AppState == null )
                    return;
                // If the value is unchanged, nothing is queued and nothing is saved.
                if (!this.ChangeAndNotify(ref category, value, c => c.Category, true))
                    return;
                var closure = value;
                // Example: two quick changes capture cycles 1 and 2. When the first queued action
                // runs, the counter already reads 2, so only the second change is written.
                var cycle = Interlocked.Increment(ref categoryChangeCycle);
                // Used only in the action's description. A null value clears the category and
                // shows as "{null}".
                var categoryName = closure?.Category.Name ?? "{null}";
                AppState.ContextAccessor
                    .ExecuteAgainstContext($"set hashset '{HashSet.Name}' category to: {categoryName}",
                        context => {
                            if (categoryChangeCycle != cycle)
                                return;
                            HashSet.Category = closure?.Category;
                            context.DB.SaveChanges();
                        }, AsyncMode.DualSync, DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// After the categories are reloaded, the set's category is the reloaded info with the same
        /// id, so the category lists find it again; nothing is saved.
        /// </summary>
        internal void CategoriesReloaded(IEnumerable<CategoryInfo> categories) {
            if (category != null)
                this.ChangeAndNotify(ref category, categories.FirstOrDefault(ci => ci.Category.CategoryId == category.Category.CategoryId), c => c.Category, true);
        }

        public ICommand ApplyCategoryToHitsCommand {
            get {
                // A new command is built on every read. The message box shows assignments after
                // RunWithProgress returns, and it stays 0 unless the action has run by then.
                return new DirectCommand(() => {
                    var assignments = 0;
                    AppState.UserFeedback.RunWithProgress(TitleOrCaption.Application,
                        pcb => {
                            assignments = ApplyCategoryToHits(pcb);
                        });
                    AppState.UserFeedback.ShowInfoMessageBox(TitleOrCaption.DoublePics, Message.AppliedCategoryBulk, assignments);
                });
            }
        }

        internal static string SortOrderKeySelector(HashSetInfo hsi) {
            return hsi.HashSet.Name;
        }
        
        private int ApplyCategoryToHits(Common.IProgressCallback pcb) {
            var appState = AppState;
            // Key example: CategoryId 3 and Index 5 give 3 * 65536 + 5 = 196613. ToDictionary
            // throws if two values produce the same key.
            var categoryDict = appState.CategoryController.Categories
                .SelectMany(ci => ci.Category.Values)
                .ToDictionary(cv => (cv.CategoryId << 16) + cv.Index);
 
            var affected = 0;
            appState.ContextAccessor.ExecuteAgainstContext(pcb,
                context => {
                    // Only looks up the prebuilt dictionary. A key that is not there throws
                    // KeyNotFoundException.
                    Func<long, CategoryValue> createMissing = (long idcombination) => {
                        return categoryDict[idcombination];
                    };

                    // Only a PredefinedHashSet with this id matches. Each member file's content
                    // hits with Index 0 are followed to every file in those hits.
                    var q = from hs in context.DB.HashSets
                            where hs.Id == HashSet.Id
                            from m in hs.Entries
                            from file in m.Hash.Files
                            select file;
                    var counter = 0;
                    // The progress maximum is the set's member-file count, or 0 if the set is not
                    // found. The counter counts hit files from q, so it need not end at this
                    // total.
                    double totalCount = context.DB.HashSets
                        .Where(hs => hs.Id == HashSet.Id).Select(hs => hs.Entries.Count)
                        .FirstOrDefault();
                    pcb.SetProgress(counter, totalCount, Message.ApplyingCategoryToHits.Translate(counter));
                    var affectedFiles = new HashSet<File>();
                    using (Disposable.Empty) {
                        foreach (var v in q.Distinct().ToList()
                            .Select(f => AutomaticCategories(context, f, createMissing)).Where(v => v.Count > 0)) {
                            foreach (var e in v) {
                                // Marking each row Added makes the next SaveChanges insert it.
                                context.DB.Entry(e).State = EntityState.Added;
                            }
                            ++counter;
                            ++affected;
                            // Each distinct File is collected once per batch. The set is replaced
                            // every 100 files, so a file can be marked and reported again in a
                            // later batch.
                            if (affectedFiles.Add(v.First().File)) {
                                context.SaveChangesLazy(v.Count);
                            }
                            // Every 100 files: report progress, notify, save and check for
                            // cancellation. A cancel request is seen only here, so up to 99 more
                            // files can be processed after it.
                            if ((counter % 100) == 0) {
                                pcb.SetProgress(counter, totalCount, Message.ApplyingCategoryToHits.Translate(counter));
                                if (affectedFiles.Count > 0) {
                                    // The set is swapped out before notifying, so later additions
                                    // do not touch the collection that was handed over.
                                    var tmp = affectedFiles;
                                    affectedFiles = new HashSet<File>();
                                    appState.NotifyImageCategoriesChanged(tmp, this);        
                                }
                                context.DB.SaveChanges();
                                context.DB.ChangeTracker.DetectChanges();
                                if (pcb.IsCanceled)
                                    break;
                            }
                        }
                        // Flushes the last partial batch, and also runs after a cancel. Example:
                        // 250 files save at 100 and 200, then the remaining 50 here.
                        context.DB.SaveChanges();
                        if (affectedFiles.Count > 0) {
                            appState.NotifyImageCategoriesChanged(affectedFiles, this);        
                        }
                    }
                }, DispatcherPriority.Normal);
            // Counts hit files processed, not category rows inserted.
            return affected;
        }
        
        /// <summary>
        /// Percent properties need no direct reset: their setters raise HitPercent and
        /// ExclusivePercent when a count changes.
        /// </summary>
        internal void ResetStatistics() {
            TotalCount = null;
            HitCount = null;
            HitFilesCount = null;
            HashSourceDetails = null;
            CategoryDetails = null;
            ExclusiveCount = null;
        }

        public int? TotalCount {
            get { return totalCount; }
            internal set {
                if (this.ChangeAndNotify(ref totalCount, value, TotalCountProp)) {
                    this.OnPropertyChanged(HitPercentProp);
                    this.OnPropertyChanged(ExclusivePercentProp);
                }
            }
        }

        public int? HitCount {
            get {
                return hitCount;
            }
            internal set {
                if (this.ChangeAndNotify(ref hitCount, value, HitCountProp))
                    this.OnPropertyChanged(HitPercentProp);
            }
        }

        public double? HitPercent {
            get {
                double? result;
                // Gives a fraction, not a value scaled by 100. Example: hit 25 of 200 gives 0.125.
                // It is null when either count is null or the total is 0.
                if (hitCount == null || (totalCount ?? 0) == 0)
                    result = null;
                else 
                    result = hitCount.Value / (double?) totalCount;
                return result;
            }
        }

        public int? HitFilesCount {
            get { return hitFilesCount; }
            internal set {
                // No derived property depends on this count, so only its own change is raised.
                this.ChangeAndNotify(ref hitFilesCount, value, HitFilesCountProp);
            }
        }

        public GC[] HashSourceDetails {
            get {
                return hashSourceDetails;
            }
            internal set {
                this.ChangeAndNotify(ref hashSourceDetails, value, HashSourceDetailsProp);
            }
        }

        public GroupCountWithTotals<CategoryValueStat>[] CategoryDetails {
            get {
                return categoryDetails;
            }
            internal set {
                this.ChangeAndNotify(ref categoryDetails, value, CategoryDetailsProp);
            }
        }

        public int? ExclusiveCount {
            get {
                return exclusiveCount;
            }
            internal set {
                if (this.ChangeAndNotify(ref exclusiveCount, value, ExclusiveCountProp))
                    this.OnPropertyChanged(ExclusivePercentProp);
            }
        }

        public double? ExclusivePercent {
            get {
                // Null when the total is null or 0. A null ExclusiveCount also gives null through
                // lifted division.
                return (TotalCount ?? 0) == 0 
                    ? (double?) null
                    : ((double?) ExclusiveCount / (double?) TotalCount);
            }
        }

        void IDisposable.Dispose() {
            // Only clears the reference. Later Category assignments then return early without
            // saving.
            AppState = null;
        }
    }
}
