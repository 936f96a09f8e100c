/*
 * The per-file rows behind the folder statistics: size, frames (count and pixel sum), whether the
 * file has an MD5 hash, is a plain data file (hashed, without images), has several images or a
 * scan error, and, only when category statistics are asked for, whether it carries an active
 * category.
 */
using System.Linq;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.AppState
{
    public sealed partial class FolderStatistics
    {
        private static IQueryable<PerFileStatistics> BuildStatisticsQuery(DoublePicsEntities context, bool loadCategoryStats)
        {
            return context.Files.Select(f => new PerFileStatistics
            {
                FileId = f.FileId,
                FolderId = f.FolderId,
                FileSize = f.Size,
                FrameSize = f.Images.Sum(sl => (long?)sl.Width * sl.Height) ?? 0L,
                FrameCount = f.Images.Count(),
                HasMd5 = f.Hashes.Any(h => h.Source.Acronym == "MD5"),
                IsDATA = !f.Images.Any() && f.Hashes.Any(),
                IsMulti = f.Images.Count() > 1,
                HasError = f.ScanErrorId != null || f.ScanErrorMessage != null,
                IsCategorized = loadCategoryStats && f.Categories.Any(ic => ic.SupersededById == null && ic.IsEnabled)
            });
        }
    }
}
