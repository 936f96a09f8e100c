/*
 * Named file-level search criteria: name, size, folder, date parts, database dates, frame count,
 * hash states and others.
 */
namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
   public enum FileConditions
   {
      FileName,
      FileSize,
      FolderName,
      FolderNameInPath,

      /// <summary>
      /// Dates appear both whole and as separate year, hour, month and day parts.
      /// </summary>
      CreationDate,
      ModificationDate,
      CreationYear,
      CreationHour,
      CreationMonth,
      CreationDay,
      ModificationYear,
      ModificationHour,
      ModificationMonth,
      ModificationDay,
      DbAddDate,
      DbUpdateDate,
      FrameCount,
      ErrorMessage,
      HashDupeState,
      HashDupeStateSameFolder,
      HashHistory,
      HashDeletedFileState,
      HashTreeHashState,
      HasServerSearchResult,
      UnconfirmedCategorization,
      VirtualContainer,
      FreshestMetadata,
      HashDupeCount
   }
}
