/*
 * Source of a shown preview, with states for a pending investigation and for non-images.
 */
namespace SolriNix.DoublePics.AppState
{
   public enum PreviewImageSource
   {
      Investigating,
      DownSizedOriginal,
      CachedPreview,
      IntegratedThumbnail,
      PatternThumb,
      NotAnImage
   }
}
