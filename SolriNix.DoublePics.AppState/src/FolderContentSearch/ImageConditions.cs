/*
 * Named image-level search criteria: dimensions, thumbnail size, metadata text, date-taken parts,
 * GPS data, orientation, rating, format and search-related flags.
 */
namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
   public enum ImageConditions
   {
      Width,
      Height,
      PixelAmount,
      Bpp,
      ThumbWidth,
      ThumbHeight,

      Title,
      Subject,
      Copyright,
      ApplicationName,
      CameraManufacturer,
      CameraModel,
      DateTaken,
      DateTakenYear,
      DateTakenHour,
      DateTakenMonth,
      DateTakenDay,
      GpsLatLong,
      GpsDirection,
      GpsAltitude,
      Orientation,
      DateAcquired,
      Rating,
      MetaComment,
      Format,
      ThumbFingerprint,
      CachedPreview,
      FalsePositive,
      ImageSearchResults
   }
}
