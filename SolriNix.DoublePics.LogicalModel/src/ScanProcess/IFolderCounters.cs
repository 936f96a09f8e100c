/*
 * Read-only counts that report a folder scan's progress: how many files were found, skipped as
 * unchanged, not recognised as data, failed probing, queued, processed, failed in processing or
 * cancelled. They are exposed only as getters, so whoever implements them keeps them up to date.
 */
namespace SolriNix.DoublePics.LogicalModel.ScanProcess
{
  public interface IFolderCounters
  {
    /// <summary>
    /// Outermost sum for feedback as feedback or decisions.
    /// </summary>
    int TotalFiles { get; }

    /// <summary>
    /// It avoids all further steps for those files.
    /// </summary>
    int SkippedUnchanged { get; }

    /// <summary>
    /// And then there's the problem: not every file is qualified as data file.
    /// </summary>
    /// <remarks>
    /// But knowing it early reduces the chance of failing while probing for photo files.
    /// </remarks>
    int UnknownFiles { get; }

    int FailedProbes { get; }

    int DataFiles { get; }

    int QueuedFiles { get; }

    int ProcessedFiles { get; }

    int ProcessingErrors { get; }

    int CancelledProcessing { get; }
  }
}
