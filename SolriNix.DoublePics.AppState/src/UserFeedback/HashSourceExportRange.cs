/*
 * Chooses which hashes an export includes, judged by their linked files.
 */
namespace SolriNix.DoublePics.AppState.UserFeedback
{
    public enum HashSourceExportRange
    {
        AllHashes,
        HashesWithFiles,
        HashesWithExistingFiles
    }
}
