/*
 * Keys of timing events passed to AnonymousAppUsageCollector.Track: how long database, scan,
 * search and GUI steps took.
 */
namespace SolriNix.Common
{
	public enum TimingStat
	{
		Disconnect,
		UpgradingDb,
		UpgradedDb,
		BeginLoadingFolderStats,
		LoadingFolderStats,
		LoadFilteredResult,
		LoadFilteredResultCount,
		LoadFilesFromSearchIntoGuiThread,
		GuiThreadFreezeRequest,
		GuiThreadFreeze,
		GuiThreadFreezeHuge,
		ScanDuration,
		ScanStatistics,
		ScanBatch,
		ScanBatchResult,
		SearchRunCreateSlotLoops,
		SearchRunGenerateGroups,
		SearchEnded
	}
}
