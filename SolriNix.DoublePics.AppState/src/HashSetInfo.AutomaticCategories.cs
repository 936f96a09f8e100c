/*
 * The category rows that applying a hash set adds to one hit file: the set's own category (as its
 * unspecific value) and, for every entry of this set whose hash the file carries, each of the
 * entry's category values, as far as the file does not have them enabled yet. The rows are marked
 * auto-created and belong to the set's import user (or the current user when the set has none);
 * the caller adds them to the context.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools46;

namespace SolriNix.DoublePics.AppState
{
    public partial class HashSetInfo
    {
        private List<ImageCategory> AutomaticCategories(ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext context, File file, Func<long, CategoryValue> createMissing) {
            var db = context.DB;
            var hashSetId = HashSet.Id;
            var values = db.HashSetEntries
                .Where(e => e.HashSetId == hashSetId && e.Hash.Files.Any(f => f.FileId == file.FileId))
                .SelectMany(e => e.CategoryValues)
                .Select(cv => new { cv.CategoryId, cv.Index })
                .Distinct()
                .ToList();
            var setCategoryId = db.HashSets.Where(hs => hs.Id == hashSetId).Select(hs => hs.CategoryId).FirstOrDefault();
            if (setCategoryId != null)
                values.Add(new { CategoryId = setCategoryId.Value, Index = (short)0 });
            var existing = new HashSet<long>(db.ImageCategories
                .Where(ic => ic.FileId == file.FileId && ic.SupersededById == null && ic.IsEnabled)
                .Select(ic => new { ic.CategoryId, ic.CategoryIndex })
                .AsEnumerable()
                .Select(ic => (ic.CategoryId << 16) + ic.CategoryIndex));
            User user = db.HashSets.Where(hs => hs.Id == hashSetId).SelectMany(hs => hs.ImageCategoryApplyUser).FirstOrDefault()
                        ?? context.Accessor.ConnectionData.CurrentUser;
            var now = DateTime.UtcNow;
            var rows = new List<ImageCategory>();
            foreach (var value in values) {
                long key = (value.CategoryId << 16) + value.Index;
                if (!existing.Add(key)) {
                    continue;
                }
                var row = db.ImageCategories.Create();
                row.AutoCreated = true;
                row.CategoryValue = createMissing(key);
                row.File = file;
                row.FileId = file.FileId;
                row.IsEnabled = true;
                row.TimestampUtc = now;
                row.User = user;
                rows.Add(row);
            }
            return rows;
        }
    }
}
