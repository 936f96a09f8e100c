/*
 * Represents saved searches that the user can reload or delete. StoredSearchBase holds the shared
 * parts: the load and remove commands, the link to a search currently running from this entry, and
 * an average derived from counts supplied by subclasses. Loading builds a fresh ImageBasedSearch
 * with a reload generator, starts it through the controller and opens its result window.
 * StoredServerSearchResult wraps an export imported from a server and cannot be removed.
 * StoredImageSearch wraps a local ImageSearch record, keeps hit and group counts that a run can
 * raise, and reads its options lazily.
 */
namespace SolriNix.DoublePics.AppState.Search.Storage
{
   using System;
   using System.Globalization;
   using System.Linq.Expressions;
   using System.Threading.Tasks;
   using System.Windows.Input;

   using SolriNix.Common;
   using SolriNix.DoublePics.AppState.Search.Preparation;
   using SolriNix.DoublePics.AppState.Search.ResultGenerators;
   using SolriNix.DoublePics.Core;
   using SolriNix.DoublePics.CorePatterns;
   using SolriNix.DoublePics.CS;
   using SolriNix.DoublePics.StoreModel;
   using SolriNix.WPF.Controls;

   using global::JetBrains.Annotations;

   using Xceed.FileSystem;

   [CLSCompliant(false)]
   public abstract class StoredSearchBase : PureNotifyPropertyChangedBase
   {
      [NotNull]
      private readonly DirectCommand removeCommand;

      /// <summary>
      /// While non-null, the entry counts as running and Remove is disabled.
      /// </summary>
      private SearchBase runningSearch;

      internal StoredSearchBase([NotNull] Controller controller)
      {
         this.Controller = controller;

         // Can-execute changes are raised through the app dispatcher, so listeners are notified on
         // the UI thread whichever thread sets RunningSearch.
         this.removeCommand = new DirectCommand(
            obj => this.Remove(),
            obj => this.RunningSearch == null)
            {
               DefaultCanExecuteChangedDispatcher = controller.AppState.Dispatcher,
            };
      }

      [NotNull]
      public ICommand LoadCommand =>
         new DirectCommand(() => this.ExecuteLoad());

      [NotNull]
      public ICommand RemoveCommand => this.removeCommand;

      [CanBeNull]
      public SearchBase RunningSearch
      {
         get => this.runningSearch;
         internal set
         {
            SearchBase oldVal = this.runningSearch;
            // IsRunning and Remove's can-execute both derive from this value, so they are
            // refreshed after every assignment, even an unchanged one; then the subclass hook
            // receives the old and new search.
            this.ChangeAndNotify(ref this.runningSearch, value, sis => sis.RunningSearch);
            this.OnPropertyChanged(sis => sis.IsRunning);
            this.NotifyRemoveCommandCanExecuteChanged();
            this.OnRunningSearchChanged(oldVal, value);
         }
      }

      public bool IsRunning => this.RunningSearch != null;

      [NotNull]
      public Controller Controller { get; }

      public double AvgHitsPerGroup
      {
         get
         {
            int groupCountLoc = this.GroupCountValue;
            // A zero or negative group count yields 0 rather than a division by zero; 10 hits in 4
            // groups give 2.5.
            if (groupCountLoc <= 0)
               return 0;
            return (double)this.HitCountValue / groupCountLoc;
         }
      }

      public abstract int GroupCountValue { get; }

      public abstract int HitCountValue { get; }

      protected internal abstract DateTime CreationTime { get; }

      [PublicAPI]
      public Task ExecuteLoad(out SearchBase search)
      {
         // The subclass creates the target search, which is started through the controller; its
         // start task is passed to the result window along with it.
         this.CreateReloadGenerator(out search);
         Task startTask = this.Controller.StartNewSearch(search);
         this.Controller.AppState.UserFeedback.ShowSearchResultDocWindow(search, startTask);
         return startTask;
      }

      protected abstract ResultGenerator CreateReloadGenerator(out SearchBase target);

      protected virtual void OnRunningSearchChanged(SearchBase oldValue, SearchBase newValue)
      {
      }

      protected void NotifyRemoveCommandCanExecuteChanged()
      {
         this.removeCommand.OnCanExecuteChanged();
      }

      private void ExecuteLoad()
      {
         this.ExecuteLoad(out var _);
      }

      protected abstract void Remove();
   }

   [CLSCompliant(false)]
   public class StoredServerSearchResult : StoredSearchBase
   {
      [NotNull]
      private readonly ImageBasedSearchSetup setup;

      internal StoredServerSearchResult(ServerExportInfo sei, [NotNull] ImageBasedSearchSetup setup)
         : base(setup.Controller)
      {
         this.setup = setup;
         this.ExportInfo = sei;
         // Compare options and database info are deserialized once here, from the export's
         // serialized fields.
         this.CompareOptions = DataContractSerialization.Deserialize<SquarePatternCompareOptions>(sei.Export.CompareOptions);
         this.ServerInfo = DataContractSerialization.Deserialize<DatabaseInfo>(sei.Export.DatabaseInfo);
      }

      [NotNull]
      public ServerExportInfo ExportInfo { get; }

      [NotNull]
      public SquarePatternCompareOptions CompareOptions { get; }

      [NotNull]
      public DatabaseInfo ServerInfo { get; }

      /// <summary>
      /// Missing counts in the export read as 0.
      /// </summary>
      public override int GroupCountValue => this.ExportInfo.SlotCount ?? 0;

      public override int HitCountValue => this.ExportInfo.HitCount ?? 0;

      protected internal override DateTime CreationTime => this.ExportInfo.Export.ImportTimeUtc.Value;

      protected override ResultGenerator CreateReloadGenerator(out SearchBase target)
      {
         ImageBasedSearch imageSearch = new ImageBasedSearch(this.Controller, this.setup.Metadata);
         target = imageSearch;
         return new ServerSearchResultReload(imageSearch, this, this.setup);
      }

      protected override void Remove()
      {
         // Server results cannot be removed from here; invoking the remove command throws.
         throw new NotSupportedException();
      }
   }

   [CLSCompliant(false)]
   public class StoredImageSearch : StoredSearchBase
   {
      private static readonly PropCache<StoredImageSearch, int> HitCountProp = Prop<StoredImageSearch, int>(() => sis => sis.HitCount);

      private static readonly PropCache<StoredImageSearch, int> GroupCountProp = Prop<StoredImageSearch, int>(() => sis => sis.GroupCount);

      private static readonly PropCache<StoredImageSearch, double> AvgHitsPerGroupProp = Prop<StoredImageSearch, double>(() => sis => sis.AvgHitsPerGroup);
      [NotNull]
      private readonly ImageBasedSearchSetup setup;

      /// <summary>
      /// Null until Options is first read, unless passed to the constructor.
      /// </summary>
      private StoredOptions options;

      private ImageSearch storage;

      internal StoredImageSearch([NotNull] ImageSearch storage, [NotNull] ImageBasedSearchSetup setup, int hitCount, int groupCount)
         : this(storage, setup, null)
      {
         this.HitCount = hitCount;
         this.GroupCount = groupCount;
      }

      internal StoredImageSearch([NotNull] ImageSearch storage, [NotNull] ImageBasedSearchSetup setup, StoredOptions options)
         : base(setup.Controller)
      {
         this.setup = setup;
         this.Storage = storage;
         this.options = options;
      }

      [NotNull]
      public ImageSearch Storage
      {
         get => this.storage;

         internal set
         {
            // The derived date and status properties are re-announced only when the record
            // actually changes.
            if (this.ChangeAndNotify(ref this.storage, value, sis => sis.Storage))
               this.RefreshStorageProperties();
         }
      }

      [NotNull]
      public StoredOptions Options => this.options ?? (this.options = this.GetOptions());

      [CanBeNull]
      public DateTime? StartedLocal
      {
         get
         {
            return this.Storage?.Started.ToLocalTime();
         }
      }

      [CanBeNull]
      public DateTime? EndedLocal
      {
         get
         {
            return this.Storage?.Ended?.ToLocalTime();
         }
      }

      public bool? CompletedSuccessfully => this.Storage?.CompletedSuccessfully;

      [CanBeNull]
      public TimeSpan? Duration
      {
         get
         {
            if (this.Storage?.Ended != null)
               return this.Storage.Ended.Value - this.Storage.Started;
            return null;
         }
      }

      public int HitCount { get; private set; }

      public int GroupCount { get; private set; }

      public override int GroupCountValue => this.GroupCount;

      public override int HitCountValue => this.HitCount;

      protected internal override DateTime CreationTime => this.Storage.Started;

      /// <summary>
      /// Adds to the current counts and notifies hits, groups and average; 10 hits in 4 groups plus
      /// 3 and 1 gives 13 in 5, average 2.6.
      /// </summary>
      internal void IncStatistics(int hitsDelta, int groupsDelta)
      {
         this.SetStatistics(this.HitCount + hitsDelta, this.GroupCount + groupsDelta);
      }

      protected override ResultGenerator CreateReloadGenerator(out SearchBase target)
      {
         ImageBasedSearch imageSearch = new ImageBasedSearch(this.Controller, this.setup.Metadata);
         target = imageSearch;
         // The reload follows the setup's IgnoreNonexistingFiles setting.
         return new ImageSearchResultReload(this, imageSearch, this.setup.IgnoreNonexistingFiles);
      }

      protected override void OnRunningSearchChanged(SearchBase oldValue, SearchBase newValue)
      {
         // Start, end and completion values are re-announced whenever a search attaches or
         // detaches.
         this.RefreshStorageProperties();
      }

      protected override void Remove()
      {
         // Deletion is handed to the setup.
         this.setup.DeleteStoredImageSearch(this);
      }

      private void RefreshStorageProperties()
      {
         this.OnPropertyChanged(sis => sis.StartedLocal);
         this.OnPropertyChanged(sis => sis.EndedLocal);
         this.OnPropertyChanged(sis => sis.CompletedSuccessfully);
         this.OnPropertyChanged(sis => sis.Duration);
      }

      private void SetStatistics(int hitCount, int groupCount)
      {
         this.HitCount = hitCount;
         this.GroupCount = groupCount;

         this.OnPropertyChanged(HitCountProp);
         this.OnPropertyChanged(GroupCountProp);
         this.OnPropertyChanged(AvgHitsPerGroupProp);
      }

      private StoredOptions GetOptions()
      {
         // Blank or missing options XML yields default options.
         if (!string.IsNullOrWhiteSpace(this.Storage.OptionsXml))
            return this.setup.DeserializeStoredOptions(this.Storage);
         
         return new StoredOptions();
      }
   }
}
