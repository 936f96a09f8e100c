/*
 * Drops stored image searches that no longer hold any group row (after their files were removed),
 * inside the caller's context, and then takes them out of the setups' reloadable lists on the
 * synchronization context.
 */
using System.Linq;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.AppState.Search
{
    public sealed partial class Controller
    {
        internal void RemoveEmptySearchResults(DoublePicsEntities context)
        {
            var emptySearches = context.ImageSearches.Where(s => !s.Groups.Any()).ToList();
            if (emptySearches.Count == 0)
            {
                return;
            }

            var ids = emptySearches.Select(s => s.SearchId).ToList();
            context.ImageSearches.RemoveRange(emptySearches);
            context.SaveChanges();
            logger.Info("removed {0} empty stored searches", ids.Count);
            this.AppState.SynchronizationContext.Post(_ => this.RemoveDeletedSearchResultsFromReloadableList(ids), null);
        }
    }
}
