/*
 * Summarises a file's categories for display. Enabled top-level categories from the file's image
 * slot, or from the file itself when it has no slot, become direct entries. Folder categories not
 * already present are added as inherited ones, and all entries are sorted by the class's own
 * comparer. From that list it picks which coloured entries to show, one per group, and how many
 * stay hidden.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.AppState
    {
    public class FileCategoryInfo : IComparer<CategoryValue>
        {
        public FileCategoryInfo(FileInformation fi)
            {
            var csv = new SortedDictionary<CategoryValue, FileCategorySource>(this);
            // Without a slot, only the file's own categories that are not tied to an image are
            // read.
            var parentIc = fi.Slot?.ImageCategories ?? fi.File.Categories.Where(ic => ic.ImageId == null);
            foreach (var ic in parentIc.Where(ImageCategory.IsEnabledAndTopPredicate))
                {
                csv.Add(ic.CategoryValue, FileCategorySource.Direct);
                }

            var allFromDirectory = csv.Count == 0;
            foreach (var fc in fi.File.EnumerateFolderCategories())
                {
                // A folder category that equals a direct one under the comparer is skipped, so the
                // direct source wins.
                if (csv.ContainsKey(fc.Key))
                    {
                    continue;
                    }

                csv.Add(fc.Key, FileCategorySource.Inherited);
                }

            All = new ReadOnlyCollection<KeyValuePair<CategoryValue, FileCategorySource>>(csv.ToList());
            // allFromDirectory was taken before inherited entries were added, so this is true only
            // when every entry came from folders and at least one did.
            AllInherited = allFromDirectory && csv.Count > 0;
            // Counts distinct groups among coloured entries. An entry with an icon is its own
            // group and the others collapse by category, so two iconless values of one category
            // count once.
            WithColor = All.Where(hasColorPredicate).Select(groupPredicate).Distinct().Count();
            // With 7 entries and 6 coloured groups, take is 4; with 5 entries and 5 groups, take
            // is 5.
            take = csv.Count > 5 ? Math.Min(4, WithColor) : WithColor;
            }

        /// <summary>
        /// Each group keeps its entry with the highest FileCategorySource value.
        /// </summary>
        public IEnumerable<KeyValuePair<CategoryValue, FileCategorySource>> First5WithColor => All.Where(hasColorPredicate).OrderByDescending(stateSelector).GroupBy(groupPredicate).Select(fromGroupSelector).Take(take);

        public ReadOnlyCollection<KeyValuePair<CategoryValue, FileCategorySource>> All { get; }
        public bool AllInherited { get; }
        public int WithColor { get; }
        private static readonly Func<KeyValuePair<CategoryValue, FileCategorySource>, bool> hasColorPredicate = kv => HasColor(kv.Key);
        /// <summary>
        /// Counts every entry not shown, coloured or not: 7 entries with take 4 give 3.
        /// </summary>
        public int Suppressed => All.Count - take;
        private static readonly Func<KeyValuePair<CategoryValue, FileCategorySource>, FileCategorySource> stateSelector = kv => kv.Value;
        private static readonly Func<KeyValuePair<CategoryValue, FileCategorySource>, object> groupPredicate = kv => GetGroup(kv.Key);
        private static readonly Func<IEnumerable<KeyValuePair<CategoryValue, FileCategorySource>>, KeyValuePair<CategoryValue, FileCategorySource>> fromGroupSelector = g => g.OrderByDescending(stateSelector).First();

        /// <summary>
        /// Category sort order is compared only when both values have a category; after that the
        /// value's sort order decides, then its name by current culture.
        /// </summary>
        int IComparer<CategoryValue>.Compare(CategoryValue x, CategoryValue y)
            {
            if (x.Category != null && y.Category != null)
                {
                var r = x.Category.SortOrder.CompareTo(y.Category.SortOrder);
                if (r != 0)
                    {
                    return r;
                    }
                }

            var r0 = x.SortOrder.CompareTo(y.SortOrder);
            return r0 != 0 ? r0 : String.Compare(x.Name, y.Name, StringComparison.CurrentCulture);
            }

        private static bool HasColor(CategoryValue cv)
            {
            return cv != null && (cv.Icon != null || cv.Category?.Color != null || cv.Category?.NumpadToggle != null);
            }

        private static object GetGroup(CategoryValue cv)
            {
            return cv.Icon != null ? (object)cv : cv.CategoryId;
            }

        private readonly int take;
        }
    }
