/*
 * Drives a scan of queued folders on a background task and exposes its state for binding. Items
 * are added through AddPathToQueue, and StartScanning runs ScanTaskProc, which connects helper
 * services, processes queued items one by one and refreshes folder statistics. Afterwards
 * ScanDoneProc clears the task state, sets the status text and fires ScanCompleted. In waiting
 * mode the caller's thread blocks and polls progress, and UI-bound updates run inline instead of
 * through the dispatcher.
 */
namespace SolriNix.DoublePics.AppState.ScanProcess
{
  using System;
  using System.Collections.ObjectModel;
  using System.Data.Entity;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.Linq.Expressions;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Windows.Threading;

  using SolriNix.Common;
  using SolriNix.DoublePics.Core;
  using SolriNix.DoublePics.LogicalModel.ScanProcess;
  using SolriNix.DoublePics.StoreModel;

  using JetBrains.Annotations;

  using NLog;

  using static System.FormattableString;

  public sealed class ScanState : PureNotifyPropertyChangedBase, IDisposable
  {
    private readonly AppState appState;
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    private static readonly Expression<Func<ScanState, string>> StatusTextExpression = ss => ss.StatusText;
    private static readonly Expression<Func<ScanState, ScanProgress>> ScanProgressExpression = ss => ss.ScanProgress;
    /// <summary>
    /// Read from the scan thread only through SynchronizeIfNeeded, so outside waiting mode the
    /// access happens on the dispatcher.
    /// </summary>
    public ObservableCollection<ScanItem> Queue { get; } = new ObservableCollection<ScanItem>();
    internal ScanState(AppState appState)
    {
        this.appState = appState;
        // Pre-fills the path with the user's Pictures folder.
        this.PathToAdd = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
    }

    #region Fields

    /// <summary>
    /// Non-null exactly while a scan runs. IsScanning, CanStartScanning and CancelScan depend on
    /// it, and ScanDoneProc resets it.
    /// </summary>
    private Task<bool> scanTask;
    /// <summary>
    /// Created per run and disposed and nulled in ScanDoneProc, so CanCancelScan is false between
    /// runs.
    /// </summary>
    private CancellationTokenSource cancelSource;

    /// <summary>gets or sets full path of a directory/device to be scanned</summary>
    private string pathToAdd;

    private string statusText;
    /// <summary>
    /// True only during StartScanningWithWait. It makes SynchronizeIfNeeded run handlers inline,
    /// because if the waiting thread is the dispatcher thread, marshalling work to it would block
    /// forever.
    /// </summary>
    private bool isRunningInWaitingMode;
    private ScanProgress scanProgress;
    private Exception scanException;

    #endregion

    #region Events

    /// <summary>
    /// The argument is the scan result, and it is false when the scan task faulted.
    /// </summary>
    public event GenericObjectEventHandler<bool> ScanCompleted;

    public event GenericObjectEventHandler<ScanItem> AddingToQueue;

    #endregion

    public string PathToAdd
    {
      get
      {
        return this.pathToAdd;
      }
      set
      {
        this.ChangeAndNotify(ref this.pathToAdd, value, ss => ss.PathToAdd);
      }
    }

    #region Properties

    public AppState AppState
    {
      [DebuggerStepThrough]
      get { return this.appState; }
    }

    /// <summary>Gets a flag indicating that scan for specified path is running</summary>
    public bool IsScanning
    {
      get
      {
        return this.scanTask != null;
      }
    }

    /// <summary>Gets information about the current scan progress</summary>
    public ScanProgress ScanProgress
    {
      get
      {
        return this.scanProgress;
      }
      private set
      {
        this.ChangeAndNotify(ref this.scanProgress, value, ScanProgressExpression);
      }
    }

    /// <summary>Gets an exception that was thrown during last scan run</summary>
    public Exception ScanException
    {
      get
      {
        return this.scanException;
      }
      private set
      {
        this.ChangeAndNotify(ref this.scanException, value, ss => ss.ScanException);
      }
    }

    public string StatusText
    {
      get
      {
        return this.statusText;
      }
      private set
      {
        // Outside waiting mode the new text is posted at Background priority, so reading
        // StatusText right after setting it may still return the old text.
        this.SynchronizeIfNeeded(
          () =>
          {
            this.statusText = value;
            this.OnPropertyChanged(StatusTextExpression);
          },
          nonWaitPriority: DispatcherPriority.Background);
      }
    }

    public bool CanAddPathToQueue
    {
      get
      {
        return !string.IsNullOrWhiteSpace(this.PathToAdd) && Directory.Exists(this.PathToAdd);
      }
    }

    public bool CanStartScanning
    {
      get
      {
        // Requires a writable context and at least one queued item that still has to be processed.
        return this.scanTask == null
               && this.ContextAccessor != null
               && !this.ContextAccessor.IsReadonly
               && this.Queue.Any(si => si.HasToBeProcessed);
      }
    }

    public bool CanCancelScan
    {
      get
      {
        return this.cancelSource != null && !this.cancelSource.IsCancellationRequested;
      }
    }

    #endregion

    #region Own helper properties

    internal ContextAccessor ContextAccessor
    {
      get
      {
        return this.appState.ContextAccessor;
      }
    }

    #endregion

    /// <summary>
    /// Does not check CanAddPathToQueue. AddingToQueue fires before the item enters Queue, so
    /// handlers see the item before the collection does.
    /// </summary>
    public ScanItem AddPathToQueue(bool treatDataFilesAsError)
    {
      var result = new ScanItem(this.PathToAdd, this)
      {
        TreatDataFilesAsError = treatDataFilesAsError,
        BackupToHashTreeStorage = this.AppState.HashTreeStorage != null
      };

      this.AddingToQueue.Fire(this, result);

      this.Queue.Add(result);
      return result;
    }

    public void StartScanning()
    {
      this.StartScanning(new CancellationTokenSource(), null);
    }

    /// <summary>
    /// The linked source lets both the caller's token and CancelScan stop the scan. When a scan is
    /// already running the private overload returns null, and .Value then throws
    /// InvalidOperationException. A faulted scan rethrows from task.Result.
    /// </summary>
    public bool StartScanningWithWait(
      CancellationToken cancellationToken,
      [NotNull] Action<ScanProgress> progressCallback)
    {
      if (progressCallback == null)
      {
        throw new ArgumentNullException(nameof(progressCallback));
      }

      var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      var started = this.StartScanning(linkedSource, progressCallback);
      if (started == null)
      {
        linkedSource.Dispose();
      }

      var result = started.Value;
      this.ContextAccessor.WaitForIdle(DispatcherPriority.SystemIdle);
      return result;
    }

    /// <summary>
    /// Does nothing when no scan runs. With wait true it blocks until the task ends, and Wait
    /// rethrows if the task faulted.
    /// </summary>
    public void CancelScan(bool wait)
    {
      if (this.scanTask == null)
      {
        return;
      }

      this.cancelSource.Cancel();
      if (wait)
      {
        var task = this.scanTask;
        if (this.AppState.Dispatcher?.CheckAccess() == true)
        {
          // Keeps the dispatcher pumping so marshalled calls from the scan thread can complete.
          var frame = new DispatcherFrame();
          task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
          Dispatcher.PushFrame(frame);
        }

        task.Wait();
      }
    }

    public void RemoveDoneScanItems()
    {
      // Takes a snapshot with ToArray because removing from the collection while enumerating it
      // would throw.
      var removeCandidates = this.Queue.Where(si => si.IsDone).ToArray();
      foreach (var t in removeCandidates)
      {
        this.Queue.Remove(t);
      }
    }

    void IDisposable.Dispose()
    {
      this.CancelScan(true);
    }

    internal void SynchronizeIfNeeded(
      Action handler,
      bool wait = false,
      DispatcherPriority nonWaitPriority = DispatcherPriority.Background)
    {
      // Waiting mode wins over wait, so handlers run on the calling thread.
      if (this.isRunningInWaitingMode)
      {
        handler();
        return;
      }

      if (wait)
      {
        this.AppState.Dispatcher.Invoke(handler);
        return;
      }

      this.AppState.Dispatcher.BeginInvoke(priority: nonWaitPriority, method: handler);
    }

    /// <summary>
    /// Outside waiting mode it blocks the calling thread until the synchronized task factory has
    /// run the handler and returned its result.
    /// </summary>
    internal T SynchronizeIfNeeded<T>(Func<T> handler)
    {
      if (this.isRunningInWaitingMode)
      {
        return handler();
      }

      using (var task = this.AppState.SynchronizedTaskFactory.StartNew(handler))
      {
        return task.Result;
      }
    }

    /// <summary>
    /// Returns null when a scan is already running or when started without a callback. With a
    /// callback it returns the scan result after the scan ends.
    /// </summary>
    private bool? StartScanning(CancellationTokenSource cts, Action<ScanProgress> progressCallback)
    {
      if (this.IsScanning)
      {
        return null;
      }

      this.cancelSource = cts;
      this.isRunningInWaitingMode = progressCallback != null;
      try
      {
        // Clears the previous run's progress. The new one appears only once ScanTaskProc assigns
        // the run context, so early callbacks may receive null.
        this.ScanProgress = null;
        var task = this.scanTask = Task.Factory.StartNew(
                                     this.ScanTaskProc,
                                     CancellationToken.None,
                                     TaskCreationOptions.PreferFairness | TaskCreationOptions.LongRunning,
                                     TaskScheduler.Default);
        if (progressCallback != null)
        {
          try
          {
            // Polls every 2 seconds. A scan that ends faster never calls the callback here, only
            // in the outer finally.
            while (!task.Wait(2000))
            {
              progressCallback(this.ScanProgress);
            }

            return task.Result;
          }
          finally
          {
            // In waiting mode ScanDoneProc runs here, while isRunningInWaitingMode is still true,
            // instead of as a dispatcher continuation, so its updates run inline.
            this.ScanDoneProc(task);
          }
        }

        // Outside waiting mode, completion handling runs on the synchronized scheduler after the
        // task ends, and this method returns at once.
        task.ContinueWith(this.ScanDoneProc, this.AppState.SynchronizedTaskScheduler);
        this.OnPropertyChanged(ss => ss.IsScanning);
        return null;
      }
      finally
      {
        this.isRunningInWaitingMode = false;
        // Gives the callback one final snapshot after the flag is reset.
        if (progressCallback != null && this.ScanProgress != null)
        {
          progressCallback(this.ScanProgress);
        }
      }
    }

    /// <summary>
    /// Clears scanTask before raising IsScanning so bindings read false. A faulted task stores its
    /// AggregateException in ScanException. task.Result is read only when no exception exists,
    /// because reading it on a faulted task would rethrow.
    /// </summary>
    private void ScanDoneProc([NotNull] Task<bool> task)
    {
      this.scanTask = null;
      DisposableHelpers.DisposeAndSetNull(ref this.cancelSource);

      if (task.Exception != null)
      {
        var aggregateException = task.Exception;
        logger.Fatal(aggregateException, "Unhandled exception while scanning!");
        this.StatusText = Message.Scan_UnhandledExecption.Translate();
        this.ScanException = task.Exception;
      }
      else
      {
        this.StatusText = (task.Result ? Message.Scan_CompletedSuccessfully : Message.Scan_Canceled).Translate();
      }

      this.OnPropertyChanged(ss => ss.IsScanning);

      logger.Info(
        Invariant(
          $"firing ScanCompleted event (Shutting down: {ContextAccessor.IsShuttingDown})"));
      this.ScanCompleted.Fire(this, task.Exception == null ? task.Result : false);
    }

    private void EnumerateAllItemTasks(ScanRunContext scanRunContext)
    {
      // Marks the chosen item as started inside the same synchronized call that finds it, so the
      // next lookup skips it.
      Func<ScanItem> selector = () =>
        {
          logger.Info("searching new ScanItem in Queue");
          var result = this.Queue.FirstOrDefault(i => i.HasToBeProcessed);
          if (result != null)
          {
            result.HasStarted = true;
          }
          return result;
        };

      // ReSharper disable once LoopVariableIsNeverChangedInsideLoop
      while (true)
      {
        if (this.cancelSource.IsCancellationRequested)
        {
          logger.Warn("cancelling ScanState.ScanTaskProc");
          return;
        }

        var probedItem = SynchronizeIfNeeded(selector);
        if (probedItem == null)
        {
          break;
        }

        // Runs synchronously on the scan thread, so items are processed one at a time.
        probedItem.Process(scanRunContext, this.cancelSource.Token);
      }
    }

    private bool ScanTaskProc()
    {
      var currentThread = Thread.CurrentThread;
      // Named only when the thread is not from the pool.
      if (!currentThread.IsThreadPoolThread)
      {
        currentThread.Name = "ScanTask @ " + DateTime.Now;
      }

      this.ScanException = null;
      this.StatusText = Message.Scan_StartingUp.Translate();
      Task<int> auxTask;
      using (var scanRunContext = new ScanRunContext(this.AppState, this.cancelSource.Token, out auxTask))
      {
        this.StatusText = Message.Scan_ConnectingPicProcessingServices.Translate();
        // If the helpers do not connect within 30 seconds the task faults, and ScanDoneProc
        // reports the exception.
        if (!scanRunContext.WaitForRespawningServicesConnected(30))
        {
          throw new TimeoutException(
            "Not all external helper services responded to connection callback within 30 seconds!");
        }

        this.StatusText = Message.Scan_StartingUp.Translate();
        // Blocks until the auxiliary start-up task finishes and rethrows if that task faulted.
        var _ = auxTask.Result;

        this.StatusText = Message.Scan_ScanRunning.Translate();
        // The run context is itself the ScanProgress that callbacks and bindings see.
        this.ScanProgress = scanRunContext;
        this.EnumerateAllItemTasks(scanRunContext);
        if (this.cancelSource.IsCancellationRequested)
        {
          scanRunContext.SetCanceled();
        }

        // Set before the using block ends, so this text shows while scanRunContext is disposed.
        this.StatusText = Message.Scan_WaitingTasksFinished.Translate();
      }

      this.StatusText = DbMessage.UpdatingStatistics.Translate();
      var transactionName = DbMessage.LongUpdateFolderStatisticsTransaction.Translate2FS();
      if (this.ContextAccessor.ExecuteAgainstContext(transactionName, context => 
      {
        this.StatusText = Message.Scan_WriteChanges.Translate();
        this.ContextAccessor.SaveChanges();
        // Saves a second time only when obsolete scan errors were actually removed.
        if (ScanError.RemoveObsoletes(context.DB.ScanErrors) > 0)
        {
          this.ContextAccessor.SaveChanges();
        }

        // The folder tree is reloaded only when some folder's statistics are still outdated after
        // saving.
        return context.DB.Folders.Any(Folder.StatisticsOutdatedExpression);
      }, DispatcherPriority.SystemIdle))
      {
        this.AppState.FolderTreeController.Reload(this.isRunningInWaitingMode, true);
      }

      // cancelSource is still available here, because ScanDoneProc disposes it only after the task
      // has ended.
      return !this.cancelSource.IsCancellationRequested;
    }
  }
}
