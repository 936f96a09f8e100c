/*
 * Undoes an import of server results inside the context: the export's hits and server folders go,
 * and so do the category rows its import user wrote, with the rows they had superseded becoming
 * current again. Files left without any server hit lose their HasServerSearchResult flag. With
 * removeRelatedCategories, the category values linked to the export are unlinked, and those no
 * longer used anywhere are deleted. The export counts as not imported afterwards; categories and
 * the folder tree are reloaded.
 */
using System.Linq;
using SolriNix.Common;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools46;
using LinqKit;

namespace SolriNix.DoublePics.AppState
{
    public partial class ServerExportInfo
    {
        private void RemoveImportInContext(ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext workContext, AppState appState, IProgressCallback pcb, bool removeRelatedCategories)
        {
            var context = workContext.DB;
            long exportId = Export.ExportID;

            var hitFileIds = context.ServerHits.Where(sh => sh.ExportId == exportId).Select(sh => sh.Slot.FileId).Distinct().ToList();
            context.ServerHits.RemoveRange(context.ServerHits.Where(sh => sh.ExportId == exportId));
            context.ServerHitFolders.RemoveRange(context.ServerHitFolders.Where(sf => sf.ExportId == exportId));

            var imported = context.ImageCategories.Where(ic => (ic.User as ServerExportImportUser).ServerExportId == exportId).ToList();
            foreach (var row in imported)
            {
                foreach (var previous in row.SinglePreviousRecord.ToList())
                    previous.SupersededBy = null;
            }
            context.ImageCategories.RemoveRange(imported);
            context.SaveChanges();

            if (pcb.IsCanceled)
                return;
            pcb.NotifyNotCancelableAnyMore();

            foreach (var file in context.Files.Where(f => hitFileIds.Contains(f.FileId)).ToList())
            {
                if (!file.Images.Any(sl => sl.ServerHits.Any()))
                    file.HasServerSearchResult = false;
            }

            if (removeRelatedCategories)
            {
                context.Entry(Export).Collection(exp => exp.CategoryValues).LoadIfNotLoaded();
                var values = Export.CategoryValues.ToList();
                Export.CategoryValues.Clear();
                context.SaveChanges();
                foreach (var value in values)
                {
                    if (value.Assignments.Any() || value.Folders.Any() || value.HashSetEntries.Any() || value.ConsumingExports.Any())
                        continue;
                    var category = value.Category;
                    context.CategoryValues.Remove(value);
                    if (category.Values.All(cv => ReferenceEquals(cv, value)))
                        context.Categories.Remove(category);
                }
            }

            Export.ImportTimeUtc = null;
            context.SaveChanges();
            InvalidateIsImported();

            appState.CategoryController.Reload(context);
            appState.FolderTreeController.Reload(false, true);
        }
    }
}
