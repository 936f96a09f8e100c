/*
 * Runs one duplicate-image search and exposes its state to the WPF view. The controller calls
 * StartSearchAsync with a cancellation token. That method records usage data and creates the pause
 * event, plus, for live-view generators, a set of tracked files, then hands off to the derived
 * class's StartSearchAsync. While working, the derived search calls WaitIfPausedReturnCancelstate
 * between steps and TrackMaterializedFile for each file it shows, and FireSearchCompleteEvent ends
 * the run through the 1000 progress marker. CleanUp(true) cancels, drops the pause event and
 * decrements every tracked file's usage counter inside a database context; the generic subclass
 * pins the generator type.
 */
namespace SolriNix.DoublePics.AppState.Search
{
   using System;
   using System.Collections.Generic;
   using System.ComponentModel.Composition;
   using System.Data.Entity;
   using System.Diagnostics;
   using System.Globalization;
   using System.Linq.Expressions;
   using System.Text;
   using System.Threading;
   using System.Threading.Tasks;
   using System.Windows.Input;
   using System.Windows.Threading;

   using SolriNix.Common;
   using SolriNix.DoublePics.AppState.Search.ResultGenerators;
   using SolriNix.DoublePics.AppState.Search.Storage;
   using SolriNix.DoublePics.Core;
   using SolriNix.DoublePics.StoreModel;
   using SolriNix.EF.Tools;
   using SolriNix.WPF.Controls;

   using global::JetBrains.Annotations;

   using NLog;

   [CLSCompliant(false)]
   public abstract partial class SearchBase : PureNotifyPropertyChangedBase
   {
      /// <summary>
      /// Shared by all searches and incremented atomically, so each started search gets a distinct
      /// number for logs and usage data.
      /// </summary>
      private static int instanceCounter;

      private static readonly Logger logger = LogManager.GetCurrentClassLogger();

      /// <summary>
      /// Cached property descriptors, so change notifications don't rebuild the expression on every
      /// raise.
      /// </summary>
      private static readonly PropCache<SearchBase, double?> ProgressPercentProp = Prop<SearchBase, double?>(() => sb => sb.ProgressPercent);

      private static readonly PropCache<SearchBase, int> TrackedFilesCountProp = Prop<SearchBase, int>(() => sb => sb.TrackedFilesCount);

      private static readonly PropCache<SearchBase, bool> IsPausedProp = Prop<SearchBase, bool>(() => sb => sb.IsPaused);

      private static readonly PropCache<SearchBase, bool> ShouldPauseProp = Prop<SearchBase, bool>(() => sb => sb.ShouldPause);
      private double? progressPercent;

      /// <summary>
      /// Files whose usage counter this search has incremented, each once because the set ignores
      /// duplicates. It is only created for live-view generators, a non-null value marks a run as
      /// started, and CleanUp sets it back to null.
      /// </summary>
      [CanBeNull]
      private HashSet<File> trackedFiles;

      /// <summary>
      /// Set means run and reset means pause. It is created set when the search starts and disposed
      /// on CleanUp, so ShouldPause reads false both before and after a run.
      /// </summary>
      [CanBeNull]
      private ManualResetEventSlim pauseEvent;

      private bool isRunning;

      private bool isPaused;

      internal SearchBase([NotNull] Controller controller, [NotNull] ISearchExportMetaData metadata)
      {
         if (controller == null)
            throw new ArgumentNullException(nameof(controller));

         if (metadata == null)
            throw new ArgumentNullException(nameof(metadata));

         this.Controller = controller;
         this.Metadata = metadata;
      }

      public event GenericObjectEventHandler<bool> SearchCompleted;

      public ICommand CancelCommand
      {
         get
         {
            // Declared first so the execute lambda can capture the command itself and raise its
            // CanExecuteChanged after cancelling, which disables it. A new command is built on
            // every get.
            DirectCommand command = null;

            command = new DirectCommand(
               _ =>
                  {
                     this.RequestCancellation();
                     command.OnCanExecuteChanged();
                  },
               _ => !this.CancelToken.IsCancellationRequested);

            return command;
         }
      }

      [CanBeNull]
      public virtual ResultGenerator ResultGenerator { get; internal set; }

      public int TrackedFilesCount => this.trackedFiles?.Count ?? 0;

      public double? ProgressPercent
      {
         get => this.progressPercent;
         // Updates are posted to the app's synchronization context, so worker threads can report
         // progress; a read may lag behind the latest set. 1000 is the completion marker sent by
         // FireSearchCompleteEvent: it is stored as 1.0 and also clears IsRunning.
         protected internal set => this.AppState.SynchronizationContext.Post(
            obj =>
               {
                  this.progressPercent = value == 1000 ? 1.0 : value;
                  this.OnPropertyChanged(ProgressPercentProp);

                  if (value == 1000)
                     this.IsRunning = false;
               },
            null);
      }

      public bool IsRunning
      {
         get => this.isRunning;
         private set => this.ChangeAndNotify(ref this.isRunning, value, sb => sb.IsRunning);
      }

      public bool ShouldPause
      {
         get => this.pauseEvent != null && !this.pauseEvent.IsSet;

         set
         {
            logger.Warn("changing ShouldPause to " + value);
            if (value)
               this.pauseEvent.Reset();
            else
               this.pauseEvent.Set();

            this.OnPropertyChanged(ShouldPauseProp);
         }
      }

      public bool IsPaused
      {
         get => this.isPaused;

         private set
         {
            // IsPausedChanged runs only on an actual change, so the repeated true assignments from
            // the wait loop record one pause.
            if (this.ChangeAndNotify(ref this.isPaused, value, IsPausedProp))
               this.IsPausedChanged(value);
         }
      }

      [PublicAPI]
      public AppState AppState => this.Controller.AppState;

      [NotNull]
      public Controller Controller { get; }

      public ISearchExportMetaData Metadata { get; }

      protected internal int InstanceNumber { get; private set; }

      protected internal CancellationToken CancelToken { get; private set; }

      protected abstract IEnumerable<IHitGroup> AllHitGroups { get; }

      [PublicAPI]
      public void RequestCancellation()
      {
         this.Controller.RequestCancellation(this, false);
      }

      [PublicAPI]
      public virtual void CleanUp(bool terminateRunningSearch)
      {
         // Without termination nothing is released and the tracked files stay counted.
         if (!terminateRunningSearch)
            return;

         this.Controller.RequestCancellation(this, terminateRunningSearch);

         DisposableHelpers.DisposeAndSetNull(ref this.pauseEvent);

         if (this.trackedFiles == null)
            return;

         // Runs fire-and-forget, so trackedFiles is checked again inside in case an earlier cleanup
         // already released it. Each tracked file is decremented once, matching the single
         // increment in TrackMaterializedFile, before the derived CleanUp and the save.
         this.AppState.ContextAccessor.ExecuteAgainstContext(
            DbMessage.SearchCleanUp.Translate2FS(this.ResultGenerator.GetType().Name),
            context =>
               {
                  if (this.trackedFiles == null)
                     return;

                  foreach (File file in this.trackedFiles)
                     file.ChangeUsageCounter(UsageChange.Decrement, "SB-CU");

                  this.trackedFiles.Clear();
                  this.trackedFiles = null;

                  this.CleanUp(context.DB);
                  context.DB.SaveChanges();
               },
            AsyncMode.FireAndForget,
            DispatcherPriority.Normal);
      }

      [PublicAPI]
      internal Task StartSearchAsync(CancellationToken cancelToken)
      {
         Stopwatch stopwatch = Stopwatch.StartNew();
         // Stays "failed" unless preparation reaches its return, so the finally log reports an
         // exception as a failure.
         string result = "failed";

         try
         {
            // A non-null file set means this instance is already tracking a run.
            if (this.trackedFiles != null)
               throw new InvalidOperationException(Message.SearchIsRunning.Translate());

            StringBuilder sbUsage = new StringBuilder();
            this.InstanceNumber = Interlocked.Increment(ref instanceCounter);
            sbUsage.AppendFormat(CultureInfo.InvariantCulture, "#{0} [{1}] ", this.InstanceNumber, this.ResultGenerator.GetType().Name);

            Thread currentThread = Thread.CurrentThread;
            CultureInfo oldCI = currentThread.CurrentCulture;

            // Usage text is built under the invariant culture, so numbers format the same on every
            // machine; the previous culture is restored even if tracking throws.
            try
            {
               currentThread.CurrentCulture = CultureInfo.InvariantCulture;
               this.ResultGenerator.AddUsageStatisticsStartInfo(sbUsage);
               AnonymousAppUsageCollector.Track(UsageStat.SearchStart, 2, sbUsage.ToString());
            }
            finally
            {
               currentThread.CurrentCulture = oldCI;
            }

            this.CancelToken = cancelToken;
            // Created in the set state, so the first wait passes without pausing.
            this.pauseEvent = new ManualResetEventSlim(true);
            this.IsRunning = true;

            if (this.ResultGenerator.IsLiveView)
               this.trackedFiles = new HashSet<File>();

            // The derived class does the actual work; its task is returned unawaited, so the
            // logged time covers only preparation and start.
            Task searchTask = this.StartSearchAsync();

            result = Message.Success.Translate();
            return searchTask;
         }
         finally
         {
            logger.Debug("preparing and starting ({0}) async search took {1:n1} ms", result, stopwatch.Elapsed.TotalMilliseconds);
         }
      }

      [PublicAPI]
      internal void FireSearchCompleteEvent(bool success)
      {
         AnonymousAppUsageCollector.Track(TimingStat.SearchEnded, 1, "#{0}:{1}", this.InstanceNumber, success);

         logger.Info("search " + this.ResultGenerator.StoreDescription + " completed " + success);
         // Goes through the ProgressPercent setter, which posts to the UI context and there sets
         // progress to 1.0 and IsRunning to false.
         this.ProgressPercent = 1000d;
         SolriNixNullSafeEventHandlerFireHelper.Fire(this.SearchCompleted, this, success);
      }

      protected internal void TrackMaterializedFile([NotNull] File file, [NotNull] string debugReason)
      {
         // A file already in the set is neither counted again nor announced, keeping one increment
         // per file for the single decrement in CleanUp.
         if (!this.trackedFiles.Add(file))
            return;

         file.ChangeUsageCounter(UsageChange.Increment, "SB-TMF: " + debugReason);
         this.OnPropertyChanged(TrackedFilesCountProp);
      }

      [PublicAPI]
      protected internal bool WaitIfPausedReturnCancelstate()
      {
         try
         {
            // Wait returns false after each 500 ms timeout while paused, which marks IsPaused;
            // once the event is set it returns true and ends the loop, and a cancelled token
            // throws instead. Example: a 1.2 s pause loops twice, then the token state is
            // returned. The finally always clears IsPaused.
            while (!this.pauseEvent.Wait(500, this.CancelToken))
               this.IsPaused = true;
            return this.CancelToken.IsCancellationRequested;
         }
         catch (OperationCanceledException)
         {
            return true;
         }
         finally
         {
            this.IsPaused = false;
         }
      }

      protected virtual void IsPausedChanged(bool paused)
      {
         AnonymousAppUsageCollector.Track(UsageStat.SearchPaused, 1, "P[{0}] #{1}", paused, this.InstanceNumber);
      }

      protected abstract Task StartSearchAsync();

      protected void InitializeContext()
      {
         // Thread-pool threads are left unnamed; a dedicated thread gets a name from mode,
         // generator type and store description, which the debugger shows.
         Thread currentThread = Thread.CurrentThread;

         if (!currentThread.IsThreadPoolThread)
            currentThread.Name = "Search-" + this.Metadata.Mode + "~" + this.ResultGenerator.GetType().Name + ": " + this.ResultGenerator.StoreDescription;
      }

      /// <summary>
      /// Hook for derived searches to remove their own database data; it is called inside CleanUp's
      /// context, before SaveChanges.
      /// </summary>
      protected virtual void CleanUp(DoublePicsEntities context)
      {
      }
   }

   [CLSCompliant(false)]
   public abstract class SearchBase<TLoader> : SearchBase
      where TLoader : ResultGenerator
   {
      protected SearchBase([NotNull] Controller controller, [NotNull] ISearchExportMetaData metadata)
         : base(controller, metadata)
      {
      }

      public override ResultGenerator ResultGenerator
      {
         get => base.ResultGenerator;

         internal set
         {
            // Rejecting other generator types keeps the Loader cast valid; Loader returns null
            // while no generator is set.
            if (value is TLoader)
               base.ResultGenerator = value;
            else
               throw new ArgumentException($"Must be a class derived from {typeof(TLoader).Name}!", nameof(value));
         }
      }

      [PublicAPI]
      public TLoader Loader => (TLoader)this.ResultGenerator;
   }

   [PublicAPI]
   [MeansImplicitUse]
   [BaseTypeRequired(typeof(Preparation.SearchSetupBase))]
   [MetadataAttribute]
   [AttributeUsage(AttributeTargets.Class)]
   public abstract class SearchExportAttribute : ExportAttribute, ISearchExportMetaData, IHelpContextProvider
   {
      protected SearchExportAttribute(int order, SearchResultMode mode, string helpContextId)
         : base(typeof(Preparation.SearchSetupBase))
      {
         this.OrderPriority = order;
         this.Mode = mode;
         this.HelpContextId = helpContextId;
      }

      public abstract string Description { get; }

      public string HelpContextId { get; }

      public int OrderPriority { get; }

      public SearchResultMode Mode { get; }
   }
}
