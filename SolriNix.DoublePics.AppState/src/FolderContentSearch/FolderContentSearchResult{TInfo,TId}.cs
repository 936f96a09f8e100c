/*
 * Loads the files of a search in the background and streams them to the UI thread in chunks.
 * StartLoading asks the subclass for ID chunks, then DoLoadFiles runs on a pool thread: it splits
 * each ID chunk into LoaderChunkSize pieces, calls LoadChunk for each, and queues every result to
 * AppState's dispatcher, where DispatchResultChunkInGuiThread appends it to Files. A final
 * continuation on the UI thread clears IsLoading and fills in a missing progress or count. One
 * CancellationTokenSource is shared by the cancel command, Dispose and the loader.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.StoreModel;
using SolriNix.WPF.Controls;
using JetBrains.Annotations;
using NLog;


namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
  public abstract class FolderContentSearchResult<TInfo, TId> : PureNotifyPropertyChangedBase, IDisposable
      where TInfo : FileInformationBase
  {
    private const DispatcherPriority ResultToGuiDispatchPriority = DispatcherPriority.Background;
    [NotNull]
    protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private static readonly PropCache<FolderContentSearchResult<TInfo, TId>, double?> LoadProgressProp = Prop<FolderContentSearchResult<TInfo, TId>, double?>(() => fcsr => fcsr.LoadProgress);
    private static readonly PropCache<FolderContentSearchResult<TInfo, TId>, int?> TotalFileCountProp = Prop<FolderContentSearchResult<TInfo, TId>, int?>(() => fcsr => fcsr.TotalFileCount);
    private static readonly PropCache<FolderContentSearchResult<TInfo, TId>> HasFilesProp = Prop<FolderContentSearchResult<TInfo, TId>, bool>(() => fcsr => fcsr.HasFiles);


    private static readonly Expression<Func<FolderContentSearchResult<TInfo, TId>, bool>> IsLoadingExpression = fcsr => fcsr.IsLoading;
    private static readonly Expression<Func<FolderContentSearchResult<TInfo, TId>, bool>> HasBeenCanceledExpression = fcsr => fcsr.HasBeenCanceled;
    private static readonly Expression<Func<FolderContentSearchResult<TInfo, TId>, bool>> DisposedExpression = fcsr => fcsr.Disposed;

    private readonly ObservableCollection<TInfo> files = new ObservableCollection<TInfo>();

    private readonly CancellationTokenSource cts = new CancellationTokenSource();
    /// <summary>
    /// The stopwatch runs from construction; StartLoading logs the time until then and restarts it,
    /// so later timings measure the load itself.
    /// </summary>
    private readonly Stopwatch sw = Stopwatch.StartNew();
    private bool isLoading;
    private bool disposed;
    private double? loadProgress;
    private int? totalFileCount;
    private Exception loadException;

    internal FolderContentSearchResult([CanBeNull] AppState appState)
    {
      this.AppState = appState;
    }

    /// <summary>
    /// Each read returns a new command object, but all of them cancel the same token source.
    /// HasBeenCanceled and IsLoadedOrCanceled are computed from the token, so both are raised by
    /// hand after cancelling.
    /// </summary>
    public ICommand CancelLoadingCommand => new DirectCommand(() =>
    {
      this.cts.Cancel();
      this.OnPropertyChanged(HasBeenCanceledExpression);
      this.OnPropertyChanged(fcsr => fcsr.IsLoadedOrCanceled);
    });

    /// <summary>may be null!</summary>
    [CanBeNull]
    public AppState AppState { get; }

    public ICollection<TInfo> Files => this.files;

    public Exception LoadException
    {
      get => this.loadException;
      protected set
      {
        if(this.ChangeAndNotify(ref this.loadException, value, fcsr => fcsr.LoadException))
          this.OnPropertyChanged(fcsr => fcsr.HasLoadException);
      }
    }

    public bool HasLoadException => this.LoadException != null;

    public bool IsLoading
    {
      get => this.isLoading;
      protected set
      {
        if(this.ChangeAndNotify(ref this.isLoading, value, IsLoadingExpression))
          this.OnPropertyChanged(fcsr => fcsr.IsLoadedOrCanceled);
      }
    }

    public bool HasBeenCanceled => this.cts.IsCancellationRequested;

    /// <summary>
    /// Turns true as soon as cancel is requested, even while the loader task is still running.
    /// </summary>
    public bool IsLoadedOrCanceled => this.HasBeenCanceled || !this.IsLoading;

    public int? TotalFileCount
    {
      get => this.totalFileCount;
      protected set
      {
        if(this.ChangeAndNotify(ref this.totalFileCount, value, TotalFileCountProp))
          this.OnPropertyChanged(HasFilesProp);
      }
    }

    /// <summary>
    /// Null, and the -1 set when loading ends without a count, both give false.
    /// </summary>
    public bool HasFiles => this.TotalFileCount > 0;

    public double? LoadProgress
    {
      get => this.loadProgress;
      // The new value is posted to AppState's dispatcher, so the getter returns the old value
      // until that runs; without an AppState the value is set directly.
      protected set
      {
        if(this.AppState == null)
          this.ChangeAndNotify(ref this.loadProgress, value, LoadProgressProp);
        else
          this.AppState.Dispatcher.BeginInvoke((Action) (() =>
                                                  this.ChangeAndNotify(ref this.loadProgress, value, LoadProgressProp)));
      }
    }

    public bool Disposed
    {
      get => this.disposed;
      private set => this.ChangeAndNotify(ref this.disposed, value, DisposedExpression);
    }

    [CanBeNull]
    protected Task<List<List<TInfo>>> LoadTask { get; private set; }

    protected CancellationToken CancelToken => this.cts.Token;

    protected TimeSpan Elapsed => this.sw.Elapsed;

    protected abstract int LoaderChunkSize { get; }

    protected abstract Task<LinkedList<List<TId>>> GetAffectedIDsAsync();

    protected abstract List<TInfo> LoadChunk(List<TId> chunk, double startPercent, double stopPercent, ref int counter);

    public void StartLoading()
    {
      if(this.LoadTask != null)
        throw new InvalidOperationException("Cannot start loading twice!");
      Logger.Trace("starting loadTask after {0:n1} ms", this.sw.Elapsed.TotalMilliseconds);
      this.sw.Restart();

      var getIdsTask = this.GetAffectedIDsAsync();
      // When the subclass returns no ID task, nothing is scheduled and LoadTask stays null.
      if(getIdsTask == null)
        return;
      // The load runs only if fetching the IDs completed normally. If that task faults or is
      // canceled, this continuation is canceled instead, and the finishing continuation below
      // still runs.
      this.LoadTask = getIdsTask.ContinueWith(task => this.DoLoadFiles(task.Result)
                                              , CancellationToken.None
                                              , TaskContinuationOptions.OnlyOnRanToCompletion
                                              , TaskScheduler.Default);

      // Runs however LoadTask ends, whether it succeeded, faulted or was canceled. On the UI
      // thread it sets -1 as TotalFileCount when no count was ever set.
      this.LoadTask.ContinueWith(task =>
      {
        Action action = () =>
        {
          this.IsLoading = false;
          if(this.LoadProgress == null)
            this.LoadProgress = 0.0;
          if(this.TotalFileCount == null)
            this.TotalFileCount = -1;
          this.OnPropertyChanged(HasBeenCanceledExpression);
        };
        // "Dispose" might have already been called from due to navigation away from the search!
        if(!this.disposed)
        {
          if(this.AppState == null)
            action();
          else
            this.AppState.Dispatcher.BeginInvoke(action, ResultToGuiDispatchPriority);
        }
      });
    }

    public void Dispose()
    {
      this.Dispose(true);
    }

    /// <summary>
    /// Only the first call has an effect. Cancelling the token stops the loader after its current
    /// piece and makes already queued chunks get dropped on arrival; isDisposing is not read here.
    /// </summary>
    protected virtual void Dispose(bool isDisposing)
    {
      if(this.disposed)
        return;

      this.Disposed = true;
      this.cts.Cancel();
      this.OnPropertyChanged(HasBeenCanceledExpression);
      this.IsLoading = false;
    }

    protected virtual void DispatchResultChunkInGuiThread(List<TInfo> chunk)
    {
      // Chunks queued before cancellation but run after it are dropped here, so Files stops
      // growing at the moment of cancellation.
      if(this.cts.IsCancellationRequested)
      {
        return;
      }

      Logger.Trace("dispatching {0:n0} FIs @ {1}", chunk.Count, this.sw.Elapsed);
      foreach(var item in chunk)
      {
        this.files.Add(item);
      }
    }

    private List<List<TInfo>> DoLoadFiles(LinkedList<List<TId>> idChunks)
    {
      // Returns null when there are no ID chunks, or when TotalFileCount is unset or below 1. The
      // count must be set before this point because it is the divisor for progress.
      if(idChunks == null || (this.TotalFileCount ?? -1) < 1)
      {
        return null;
      }

      var token = this.cts.Token;

      var counter = 0;
      if(token.IsCancellationRequested)
        return null;

      double totalFileCount = this.TotalFileCount.Value;
      var result = new List<List<TInfo>>(idChunks.Count);
      while(idChunks.First != null)
      {
        var idChunk = idChunks.First.Value;
        // Each chunk is removed as it is taken, so the caller's linked list ends up empty or
        // partly consumed.
        idChunks.RemoveFirst();
        var subResult = new List<TInfo>(idChunk.Count);
        foreach(var chunk in idChunk.ToChunks(this.LoaderChunkSize))
        {
          // Example: with a total of 1000, counter 200 and a piece of 50, LoadChunk gets 0.2 to
          // 0.25. Counter is passed by ref so LoadChunk can advance it; these fractions use its
          // value before the call.
          var startPercent = counter / totalFileCount;
          var endPercent = (counter + chunk.Count) / totalFileCount;
          var pieceResult = this.LoadChunk(chunk, startPercent, endPercent, ref counter);
          // ReSharper disable once AccessToDisposedClosure
          this.AppState?.Dispatcher?.InvokeAsync(() => this.DispatchResultChunkInGuiThread(pieceResult), ResultToGuiDispatchPriority);
          subResult.AddRange(pieceResult);
          // Cancellation is checked only after each piece, so a started LoadChunk always finishes.
          // The partial sub-result is still added to result.
          if(token.IsCancellationRequested)
          {
            break;
          }
        }
        result.Add(subResult);
        if(token.IsCancellationRequested)
        {
          break;
        }
      }
      Logger.Debug(" -> FIs: {0:n0} @ {1}", counter, this.sw.Elapsed);
      AnonymousAppUsageCollector.Track(TimingStat.LoadFilesFromSearchIntoGuiThread, 1, counter);

      return result;
    }
  } // class
}
