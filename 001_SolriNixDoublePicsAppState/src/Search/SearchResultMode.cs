/*
 * Whether search results list files or images.
 */
namespace SolriNix.DoublePics.AppState.Search
{
   public enum SearchResultMode
   {
      Files,
      Images
   }
}
