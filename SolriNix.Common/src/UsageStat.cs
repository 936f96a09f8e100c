/*
 * Keys of usage events passed to AnonymousAppUsageCollector.Track: what the user did and with how
 * much data.
 */
namespace SolriNix.Common
{
	public enum UsageStat
	{
		DbFlaggedFilesAtDisconnect,
		SearchStart,
		SearchPaused,
		MovieGroupingDetails
	}
}
