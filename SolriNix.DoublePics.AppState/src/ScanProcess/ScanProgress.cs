/*
 * Keeps the live counters for one scan run so the UI can bind to them. Callers announce each
 * queued file with IncrementPending, then run ProcessItemTask once per file, which moves it from
 * pending to started and then into exactly one of failed, cancelled or completed, or into none of
 * them. Counters change through Interlocked and raise a change notification through the cached
 * expressions. A subclass supplies the worker list and can add cancellations in bulk.
 */
namespace SolriNix.DoublePics.AppState.ScanProcess
{
  using System;
  using System.Collections.Generic;
  using System.Linq.Expressions;
  using System.Threading;

  using SolriNix.Common;
  using SolriNix.DoublePics.LogicalModel.ScanProcess;
  using SolriNix.DoublePics.StoreModel;

  public abstract class ScanProgress : PureNotifyPropertyChangedBase
  {
    /// <summary>
    /// Stored in static fields so each notification reuses one expression tree instead of building
    /// a new lambda on every counter change.
    /// </summary>
    private static readonly Expression<Func<ScanProgress, FileProcessingProgressInfo>> CurrentProbeExpression =
      sp => sp.CurrentProbe;

    private static readonly Expression<Func<ScanProgress, int>> TotalProbedExpression = ss => ss.TotalProbed;
    private static readonly Expression<Func<ScanProgress, int>> TotalQueuedExpression = ss => ss.TotalQueued;
    private static readonly Expression<Func<ScanProgress, int>> ItemsPendingExpression = ss => ss.ItemsPending;
    private static readonly Expression<Func<ScanProgress, int>> ItemsStartedExpression = ss => ss.ItemsStarted;
    private static readonly Expression<Func<ScanProgress, int>> FramesExtractedExpression = ss => ss.FramesExtracted;
    private static readonly Expression<Func<ScanProgress, int>> ItemsCompletedExpression = ss => ss.ItemsCompleted;
    private static readonly Expression<Func<ScanProgress, int>> ItemsFailedExpression = ss => ss.ItemsFailed;
    private static readonly Expression<Func<ScanProgress, int>> ItemsCanceledExpression = ss => ss.ItemsCanceled;

    /// <summary>
    /// Captured once at construction, so it marks when this progress object was created, not when
    /// the first file started.
    /// </summary>
    private readonly DateTimeOffset startTime = DateTimeOffset.Now;

    private int totalProbed;
    private int totalQueued;
    private int itemsPending;
    private int itemsStarted;
    private int framesExtracted;
    private int itemsCompleted;
    private int itemsFailed;
    private int itemsCanceled;

    private FileProcessingProgressInfo currentProbe;

    internal ScanProgress()
    {
      // Nothing to do here
    }

    #region Properties

    public abstract ICollection<ScanWorkerInfo> Workers { get; }

    /// <summary>
    ///   Gets the time of this scan's begin (for seeding duration calculation)
    /// </summary>
    public DateTimeOffset StartTime
    {
      get
      {
        return this.startTime;
      }
    }

    public int ItemsPending
    {
      get
      {
        return this.itemsPending;
      }
      // Plain assignment, unlike the Interlocked updates in IncrementPending and ProcessItemTask.
      protected set
      {
        this.itemsPending = value;
        this.OnPropertyChanged(ItemsPendingExpression);
      }
    }

    public int ItemsStarted
    {
      get
      {
        return this.itemsStarted;
      }
    }

    public int ItemsCompleted
    {
      get
      {
        return this.itemsCompleted;
      }
    }

    public int FramesExtracted
    {
      get
      {
        return this.framesExtracted;
      }
    }

    public int ItemsFailed
    {
      get
      {
        return this.itemsFailed;
      }
    }

    /// <summary>
    ///   Gets the total number of probed items
    /// </summary>
    public int TotalProbed
    {
      get
      {
        return this.totalProbed;
      }
    }

    /// <summary>
    ///   Gets the total number of queued items
    /// </summary>
    public int TotalQueued
    {
      get
      {
        return this.totalQueued;
      }
    }

    public int ItemsCanceled
    {
      get
      {
        return this.itemsCanceled;
      }
    }

    public FileProcessingProgressInfo CurrentProbe
    {
      get
      {
        return this.currentProbe;
      }
      // Assigning the same reference again does nothing. Each new non-null value adds one to
      // TotalProbed and null clears it without counting, so setting A, null, A counts two probes.
      internal set
      {
        if (value == this.currentProbe)
        {
          return;
        }

        if (value != null)
        {
          this.ChangeAndNotify(ref this.totalProbed, this.totalProbed + 1, TotalProbedExpression);
        }

        this.currentProbe = value;
        this.OnPropertyChanged(CurrentProbeExpression);
      }
    }

    #endregion

    /// <summary>
    /// TotalQueued only ever grows, while itemsPending is decremented again in ProcessItemTask.
    /// With 3 files queued and 1 started, TotalQueued is 3 and ItemsPending is 2.
    /// </summary>
    internal void IncrementPending()
    {
      Interlocked.Increment(ref this.totalQueued);
      Interlocked.Increment(ref this.itemsPending);
      this.OnPropertyChanged(TotalQueuedExpression);
      this.OnPropertyChanged(ItemsPendingExpression);
    }

    internal void IncrementFramesExtracted()
    {
      Interlocked.Increment(ref this.framesExtracted);
      this.OnPropertyChanged(FramesExtractedExpression);
    }

    /// <summary>
    /// Disposes the processing data when it returns, whatever the outcome. Exceptions from
    /// ProcessFile are caught and counted as failures, so they never reach the caller.
    /// </summary>
    internal void ProcessItemTask(
      FileProcessingData ipd,
      SceneDetectionService sds,
      CancellationToken cancellationToken)
    {
      using (ipd)
      {
        #region update counters guarded with binding notification

        Interlocked.Decrement(ref this.itemsPending);
        Interlocked.Increment(ref this.itemsStarted);
        this.OnPropertyChanged(ItemsPendingExpression);
        this.OnPropertyChanged(ItemsStartedExpression);

        #endregion

        #region process item

        bool processingDone;
        int resultCode;

        var errorSource = ScanErrorSource.Undefined;
        Exception pinException = null;

        try
        {
          processingDone = ipd.ProcessFile(sds, cancellationToken, out resultCode, out errorSource);
        }
        catch (Exception exception)
        {
          pinException = exception;
          processingDone = false;
          // A caught exception is forced to resultCode 1 so the failure branch below handles it.
          // errorSource keeps whatever value it held when the throw happened, which starts as
          // Undefined.
          resultCode = 1;
        }
        #endregion

        // A positive result code counts as a failure even if processingDone is true, so the
        // failure check has to come first.
        if (resultCode > 0)
        {
          // SetFailed is only called for caught exceptions. A positive code returned by
          // ProcessFile is counted but not recorded on the item here.
          if (pinException != null)
          {
            ipd.SetFailed(new Tuple<Exception, ScanErrorSource>(pinException, errorSource));
          }
          #region update failed

          Interlocked.Increment(ref this.itemsFailed);
          this.OnPropertyChanged(ItemsFailedExpression);
          ipd.Folder.IncProcessingErrors(ipd.File);

          #endregion
        }
        else if (!processingDone)
        {
          #region update cancel count

          // Only a result code of exactly 0 counts as cancelled. A negative code with
          // processingDone false updates no outcome counter, so the item stays counted as started
          // only.
          if (resultCode == 0)
          {
            Interlocked.Increment(ref this.itemsCanceled);
            this.OnPropertyChanged(ItemsCanceledExpression);
            ipd.Folder.IncProcessingCancelled();
          }

          #endregion
        }
        else
        {
          #region update done

          // Reached when processingDone is true and the result code is zero or negative.
          Interlocked.Increment(ref this.itemsCompleted);
          this.OnPropertyChanged(ItemsCompletedExpression);
          ipd.Folder.IncProcessingDone();

          #endregion
        }
      }
    }

    /// <summary>
    /// Adds a whole batch at once with an interlocked add, for example when a subclass
    /// cancels items that were never started.
    /// </summary>
    protected void IncCancellationCounter(int value)
    {
      Interlocked.Add(ref this.itemsCanceled, value);
      this.OnPropertyChanged(ItemsCanceledExpression);
    }
  }
}
