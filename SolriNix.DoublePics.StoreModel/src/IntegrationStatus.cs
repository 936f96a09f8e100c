/*
 * Plain, non-flag states 0 to 3 for how a source DB was integrated. FailedIntegration and
 * SuccessIntegration have the same numbers as the like-named FolderFlags members.
 */
namespace SolriNix.DoublePics.StoreModel
{
    /// <summary>status indicating how foreign DBs are integrated in the master DB</summary>
    public enum IntegrationStatus
    {
        None = 0,
        /// <summary>flag indicating that a source DB has been dropped here</summary>
        PendingIntegration = 1,
        /// <summary>flag indicating that a source DB was integrated with errors here</summary>
        FailedIntegration = 2,
        /// <summary>flag indicating that a source DB was successfully integrated here</summary>
        SuccessIntegration = 3,

        // names the callers use
        Undefined = None,
        NotUsed = None,
        Pending = PendingIntegration,
        Failure = FailedIntegration,
        Success = SuccessIntegration
    }
}
