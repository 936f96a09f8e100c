/*
 * Fills the setup after a database was opened: one pattern controller per pattern that has a
 * handler, in usage bit order, and the stored searches of the database, newest first, with their
 * hit and group counts. The lists are replaced on the synchronization context.
 */
using System.Linq;
using SolriNix.DoublePics.AppState.Search.Storage;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.AppState.Search.Preparation
{
    public sealed partial class ImageBasedSearchSetup
    {
        protected internal override void Reload(DoublePicsEntities context)
        {
            base.Reload(context);
            var patterns = this.AppState.PatternsWithHandlers?.Keys
                .OrderBy(p => p.UsageBit)
                .Select(p => GenericPatternController.Create(p, this.AppState, this))
                .ToList();
            var stored = context.ImageSearches
                .OrderByDescending(s => s.Started)
                .Select(s => new { Search = s, Hits = s.Groups.Count(), Groups = s.Groups.Select(g => g.GroupNumber).Distinct().Count() })
                .ToList();

            this.AppState.SynchronizationContext.Post(_ =>
            {
                this.AvailablePatterns.Clear();
                foreach (var pattern in patterns ?? Enumerable.Empty<GenericPatternController>())
                {
                    this.AvailablePatterns.Add(pattern);
                }
                this.ReloadableSearchResults.Clear();
                foreach (var s in stored)
                {
                    this.ReloadableSearchResults.Add(new StoredImageSearch(s.Search, this, s.Hits, s.Groups));
                }
            }, null);
        }
    }
}
