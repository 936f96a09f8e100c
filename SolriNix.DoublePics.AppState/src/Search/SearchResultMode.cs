/*
 * Whether search results list files or images.
 */
namespace SolriNix.DoublePics.AppState.Search
{
   public enum SearchResultMode
   {
      Files,
      Images,

      // names the callers use
      FileHash = Files,
      ImageHash = Images,
      ImageBased = Images
   }
}
