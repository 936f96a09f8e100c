/*
 * Labels of database work: the progress and status texts of the work items that run on the
 * context accessor's thread. Each member has one English text in
 * MessageTexts.resx (key "DbMessage_<member>").
 */
namespace SolriNix.DoublePics.Core
{
    /// <summary>
    /// Labels of database work; Translate gives the text, Translate2FS keeps the arguments apart.
    /// </summary>
    public enum DbMessage
    {
        DatabaseEntityDeletingServerExport,
        DbCreateGroupDescriptors,
        DbGetFalsePositiveKind,
        DbLoadTinySlotInfo,
        DbMarkAsCompleted,
        DelayedScanFolderHandling,
        DescribeCFileIDResultAsyncDispose,
        DescribeCFileIDResultDetachAll,
        DescribeCFileIDResultDetachChunk,
        DescribeCFileIDResultLoad,
        DescribeCFileIDResultPrepare,
        DetailsCurrentlyCommitted,
        ExportImport,
        ExportLegacyReport,
        ExportRemoveImport,
        FindOrCreateFolder,
        GetMedium,
        HashLoaded,
        InitializingContext,
        LoadDetailView,
        LoadFolderFiles,
        LoadingFileHits2_LoadingHashing,
        LoadingFolders,
        LoadingMovieFileFromDb2F,
        LoadingResult1_ProvidingQuery,
        LoadingSearchPartDefaultValues2Fs,
        LongUpdateFolderStatisticsTransaction,
        OpeningDatabase,
        PleaseWaitNow,
        ReadingCategoriesHashes,
        SearchCleanUp,
        SortingAIStatisticsOfCategoryTitle,
        TB17,
        UpdatingStatistics,
        WorkDeleteStoredResult2,
        WorkInitializeDatabaseScopes
    }
}
