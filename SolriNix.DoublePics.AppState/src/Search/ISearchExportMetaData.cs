/*
 * Metadata for a search export: ordering priority, result mode, description and help context.
 */
using SolriNix.DoublePics.Core;

namespace SolriNix.DoublePics.AppState.Search
{
   public interface ISearchExportMetaData : IHelpContextProvider
   {
      int OrderPriority { get; }
      SearchResultMode Mode { get; }
      string Description { get; }
   }
}
