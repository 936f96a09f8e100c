/*
 * Holds application-wide state around one open database. The constructor builds the controllers,
 * ConnectToDb or ConnectToDbWithWait opens a DoublePicsDb through a ContextAccessor, and
 * DisconnectIfConnected tears it all down in a fixed order before the next connection. Database
 * work runs through ContextAccessor.ExecuteAgainstContext, and events are posted to the captured
 * SynchronizationContext. Flagged files live in flaggedPerFolder, which also serves as the lock
 * for the flag count and size sum; changes are applied under that lock, then reported to the
 * folder tree snapshot and FlaggedForProcessingChanged. A stack of busy notifications drives
 * CurrentBusyNotification, and four observable collections are replaced whole, disposing the old
 * items, through SetObservable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Data.SQLite;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.Common.RespawnManagement;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.Core.Hashing;
using SolriNix.DoublePics.CorePatterns;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.EF;
using SolriNix.Public.DoublePics.REST.Types;
using SolriNix.WPF.Controls;
using JetBrains.Annotations;
using LinqKit;
using NLog;
using DbSetting = SolriNix.DoublePics.StoreModel.Helpers.DbSetting;
using File = SolriNix.DoublePics.StoreModel.File;
using Filter = SolriNix.Public.DoublePics.REST.Types.Filter;


namespace SolriNix.DoublePics.AppState {
	public partial class AppState : PureNotifyPropertyChangedBase, IDisposable {
		/// <summary>
		/// Feature switches supplied by the host; the instance is kept in FeatureSet for other
		/// parts of the class to query.
		/// </summary>
		public interface IFeatureSet {
			Boolean FeatureDelete { get; }
			Boolean FeatureImageSearchOptimizers { get; }
			Boolean FeatureCategories { get; }
			Boolean FeatureRecursiveFilter { get; }
			Boolean FeatureFilteredSearchInput { get; }
			Boolean FeatureAdditionalHashes { get; }
			Boolean FeatureCategoryExport { get; }
			Boolean FeatureSimpleReports { get; }
			Boolean FeatureCopyFullStructure { get; }
			Boolean FeatureServerConnection { get; }
			Boolean FeatureSqlWindow { get; }
		}
		/// <summary>
		/// AddPathToDatabaseBlocking fills these from a ScanProgress: pending, started and done
		/// items, extracted frames as images, probed files as totalFiles, and a computed skipped
		/// count, plus the scan item's status text.
		/// </summary>
		public delegate void ScanProgressCallback(Int32 pending, Int32 started, Int32 done, Int32 images, Int32 totalFiles, Int32 skipped, String currentFolder);

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Fired by DisconnectIfConnected after configuration is disconnected but before the scan
		/// is cancelled and the collections and connection are torn down, so handlers can still
		/// reach the database.
		/// </summary>
		public event EventHandler DisconnectingDb;
		public event EventHandler ReconnectComplete;
		/// <summary>
		/// Carries the file ids whose processing flag changed, or all ids removed by
		/// RemoveAllProcessingFlags.
		/// </summary>
		public event GenericObjectEventHandler<IReadOnlyCollection<Int64>> FlaggedForProcessingChanged;
		public event GenericObjectEventHandler<IReadOnlyCollection<Int64>> FolderStatusChanged;
		public event EventHandler<ImageCategoriesChangedEventArgs> ImageCategoriesChanged;

		/// <summary>
		/// Maps folder id to the ids of flagged files in that folder; folders with no flagged files
		/// are removed by the per-file change method. The dictionary is also the lock object for
		/// flaggedForProcessingCount and flaggedForProcessingSizeSum.
		/// </summary>
		// not valid on fields: [CollectionAccess(CollectionAccessType.UpdatedContent)]
		private readonly Dictionary<Int64, HashSet<Int64>> flaggedPerFolder = new Dictionary<Int64, HashSet<Int64>>();

		private static readonly PropCache<AppState, Object> CurrentBusyNotificationExpression =
			Prop<AppState, Object>(() => app => app.CurrentBusyNotification);
		/// <summary>
		/// Busy notifications in push order; the top entry is what CurrentBusyNotification shows.
		/// Access is guarded by locking the stack itself.
		/// </summary>
		// not valid on fields: [CollectionAccess(CollectionAccessType.UpdatedContent)]
		private readonly Stack<BusyNotification> busyNotificationStack = new Stack<BusyNotification>(3);

		private readonly Dispatcher dispatcher;
		private DbConnectionBusyNotification connectionBusyNotification;
		private TaskFactory synchronizedTaskFactory;
		private TaskScheduler synchronizedTaskScheduler;
		private DoublePicsDb connection;
		private ContextAccessor contextAccessor;
		private Dictionary<Int64, String> hashNames;

		/// <summary>
		/// Both caches are keyed by Int64 and cleared on disconnect, because the keys only mean
		/// something for the database that was open. The weak references let decode helpers be
		/// collected while still cached.
		/// </summary>
		internal ConcurrentDictionary<Int64, FileStatistics> FileStatCache { get; } = new ConcurrentDictionary<Int64, FileStatistics>();
		internal ConcurrentDictionary<Int64, WeakReference<MultiImageDecodeHelper>> MultiImageDecodeHelperCache { get; } = new ConcurrentDictionary<Int64, WeakReference<MultiImageDecodeHelper>>();

		/// <summary>
		/// Runs once before first use of the type, so plugins are initialized before any instance
		/// or static factory works with patterns or hash generators.
		/// </summary>
		static AppState() {
			logger.Trace("Initialize Core Plugins");
			Initializer.InitializePlugins();
			IDictionary<string, long> dict = new Dictionary<string, long>();
			SQLiteConnection.GetMemoryStatistics(ref dict);
		}
		[SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope",
			Justification = "So called \"Factory method\" = we create stuff here")]
		public AppState([NotNull] SynchronizationContext syncContext, [NotNull] IFeatureSet featureSet)
			: this(syncContext, featureSet, null, null) {
		}
		[SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope",
			Justification = "So called \"Factory method\" = we create stuff here")]
		[CLSCompliant(false)]
		[SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline", Justification = "super fat cached static asserted.")]
		public AppState([NotNull] SynchronizationContext syncContext, [NotNull] IFeatureSet featureSet, [CanBeNull] Dispatcher dispatcher, UserFeedback.IUserFeedback userFeedback) {
			this.creationStacktrace = new StackTrace(true);
			this.SynchronizationContext = syncContext;
			this.FeatureSet = featureSet;
			this.dispatcher = dispatcher;
			this.userFeedback = userFeedback ?? new UserFeedback.DummyUserFeedback(true);
			// Send runs the delegate synchronously on the context's thread, so
			// FromCurrentSynchronizationContext captures syncContext itself, and both fields are
			// set before the constructor goes on.
			syncContext.Send(_ => {
				this.synchronizedTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
				this.synchronizedTaskFactory = new TaskFactory(this.synchronizedTaskScheduler);
			}, null);
			// Configuration and CategoryController come first; the later controllers receive the
			// same AppState and may rely on them.
			this.Configuration = new ConfigurationManager(this);
			this.CategoryController = new CategoryController(this);
			// internal objects
			this.FolderTreeController = new FolderTreeController(this);
			this.SearchPreparation = new Search.Controller(this);
			this.ScanState = new ScanProcess.ScanState(this);
		}
		/// <summary>
		/// The finalizer only runs for instances not disposed through IDisposable; Dispose(false)
		/// then logs the creation stack trace.
		/// </summary>
		~AppState() {
			this.Dispose(false);
		}
		public static Boolean IsRunningWpfGui { get; set; }

		#region File/Folder Commands
		public Commands.FileCommands FileCommands {
			get { return Commands.FileCommands.Singleton; }
		}
		public Commands.FolderCommands FolderCommands {
			get { return Commands.FolderCommands.Singleton; }
		}
		#endregion File/Folder Commands

		public ICommand RefreshServerExportItemsCommand {
			// Builds a new command on every read; it refreshes the whole current serverExports
			// collection.
			get { return new DirectCommand(() => this.RefreshServerExportItems(serverExports)); }
		}
		public ConfigurationManager Configuration { get; }
		#region Introduction Wizard stuff
		private IntroductionWizardState introductionWizardState;
		public IntroductionWizardState IntroductionWizardState {
			get { return this.introductionWizardState; }
			set {
				 this.ChangeAndNotify(ref this.introductionWizardState, value, aps => aps.IntroductionWizardState);
			}
		}
		private Boolean introductionWizardUsesDemoData;
		public Boolean IntroductionWizardUsesDemoData {
			get { return this.introductionWizardUsesDemoData; }
			set {
				this.ChangeAndNotify(ref this.introductionWizardUsesDemoData, value, aps => aps.IntroductionWizardUsesDemoData);
			}
		}
		#endregion Introduction Wizard stuff


		#region FolderTreeController
		public FolderTreeController FolderTreeController {
			get;
			private set;
		}
		#endregion FolderTreeController
		#region SearchPreparation

		[CLSCompliant(false)]
		public Search.Controller SearchPreparation { get; private set; }
		#endregion SearchPreparation
		#region ScanState
		public ScanProcess.ScanState ScanState { get; private set; }
		#endregion ScanState
		#region CategoryController
		// ReSharper disable once MemberCanBePrivate.Global
		public CategoryController CategoryController { get; }
		#endregion CategoryController
		#region PatternCollection
		[CLSCompliant(false)]
		public PatternCollection PatternCollection => this.Connection?.PatternColl;
		[CLSCompliant(false)]
		public IDictionary<Pattern, PatternInformation> PatternsWithHandlers { get; private set; }
		[CLSCompliant(false)]
		public IDictionary<Pattern, PatternInformation> PatternsWithThumbs { get; private set; }
		#endregion PatternCollection
		#region HashSet Collections: HashSet on hashsets
		private ObservableCollection<HashSetInfo> hashSets;
		private static readonly PropCache<AppState, ReadOnlyObservableCollection<HashSetInfo>> HashSetsProp =
			Prop<AppState, ReadOnlyObservableCollection<HashSetInfo>>(() => app => app.HashSets);

		public ReadOnlyObservableCollection<HashSetInfo> HashSets {
			// Each read wraps the field in a new read-only view; a null field means not connected.
			// Binding clients are notified of replacement through HashSetsProp, raised by
			// SetObservable.
			get { return this.hashSets == null ? null : new ReadOnlyObservableCollection<HashSetInfo>(this.hashSets); }
		}
		#endregion HashSet Collections: HashSet on hashsets
		#region HashSource Collections
		private ObservableCollection<HashSourceInfo> hashSources;
		private static readonly PropCache<AppState, ReadOnlyObservableCollection<HashSourceInfo>> HashSourcesProp =
			Prop<AppState, ReadOnlyObservableCollection<HashSourceInfo>>(() => app => app.HashSources);

		public ReadOnlyObservableCollection<HashSourceInfo> HashSources {
			get { return this.hashSources == null ? null : new ReadOnlyObservableCollection<HashSourceInfo>(this.hashSources); }
		}
		#endregion HashSource Collections
		#region ServerExports Collection: ServerExports on hashsets
		private ObservableCollection<ServerExportInfo> serverExports;
		private static readonly PropCache<AppState, ReadOnlyObservableCollection<ServerExportInfo>> ServerExportsProp =
			Prop<AppState, ReadOnlyObservableCollection<ServerExportInfo>>(() => app => app.ServerExports);

		public ReadOnlyObservableCollection<ServerExportInfo> ServerExports {
			get { return this.serverExports == null ? null : new ReadOnlyObservableCollection<ServerExportInfo>(this.serverExports); }
		}
		#endregion ServerExports Collection: ServerExports on hashsets
		#region StoredFilters Collection: StoredFilters on hashsets
		private ObservableCollection<FolderContentSearch.StoredFilterInfo> storedFilters;
		private static readonly PropCache<AppState, ReadOnlyObservableCollection<FolderContentSearch.StoredFilterInfo>> StoredFiltersProp =
			Prop<AppState, ReadOnlyObservableCollection<FolderContentSearch.StoredFilterInfo>>(() => app => app.StoredFilters);

		public ReadOnlyObservableCollection<FolderContentSearch.StoredFilterInfo> StoredFilters {
			get { return this.storedFilters == null ? null : new ReadOnlyObservableCollection<FolderContentSearch.StoredFilterInfo>(this.storedFilters); }
		}
		#endregion StoredFilters Collection: StoredFilters on hashsets
		#region ForensicIdent
		/// <summary>
		/// Both get and set run synchronously on the context. Without a stored setting the getter
		/// falls back to the current user's name, or to the literal "{null}" when there is no
		/// current user.
		/// </summary>
		public String ForensicIdent {
			get {
				return this.ContextAccessor.ExecuteAgainstContext($@"get DbSetting.ForensicIdent", context =>
				{
					SettingAccessor sa = context.DB[DbSetting.ForensicIdent];
					return sa == null ? (this.Connection.CurrentUser != null ? this.Connection.CurrentUser.Name : "{null}") : sa.AsString;
				});
			}
			set {
				this.ContextAccessor.ExecuteAgainstContext($@"set DbSetting.ForensicIdent", context =>
				{
					return context.DB[DbSetting.ForensicIdent, true].AsString = value;
				});
			}
		}
		#endregion ForensicIdent
		#region Tracking Identification
		// the persistent db guid that identifies the db.
		public Guid DbGuid { get; private set; }
		#endregion Tracking Identification
		#region HashTreeStorage: IHashTreeStorage management
		private IHashTreeStorage hashTreeStorage;

		public IHashTreeStorage HashTreeStorage {
			get {
				return this.hashTreeStorage;
			}
			private set {
				this.ChangeAndNotify(ref this.hashTreeStorage, value, x => x.HashTreeStorage);
			}
		}

		#endregion HashTreeStorage: IHashTreeStorage management
		#region ServerConnection
		private ServerConnection serverConnection;

		public ServerConnection ServerConnection {
			get {
				return this.serverConnection;
			}
			private set {
				this.ChangeAndNotify(ref this.serverConnection, value, x => x.ServerConnection);
			}
		}
		#endregion ServerConnection
		#region Further State Properties
		public Boolean IsConnected {
			// False during a pending ConnectToDb, even when the accessor already reports a
			// connection.
			get { return this.ContextAccessor != null && this.ContextAccessor.IsConnected && !this.IsConnecting; }
		}
		public Boolean IsConnecting {
			// True from the moment ConnectToDb creates its notification until that notification is
			// disposed and the field is reset.
			get { return this.connectionBusyNotification != null; }
		}
		/// <summary>
		/// Returns the Data of the top stack entry, or null when nothing is busy.
		/// </summary>
		public Object CurrentBusyNotification {
			get {
				lock (this.busyNotificationStack) {
					if (this.busyNotificationStack.Count == 0) {
						return null;
					}
					return this.busyNotificationStack.Peek().Data;
				}
			}
		}
		public Boolean HasFlaggedFiles {
			get {
				lock (this.flaggedPerFolder) {
					return this.flaggedForProcessingCount > 0;
				}
			}
		}
		private Int64 flaggedForProcessingSizeSum;
		private Int32 flaggedForProcessingCount;

		private static readonly PropCache<AppState, Int32> FlaggedFilesCountExpression =
			Prop<AppState, Int32>(() => aps => aps.FlaggedFilesCount);

		public Int32 FlaggedFilesCount {
			get {
				lock (this.flaggedPerFolder) {
					return this.flaggedForProcessingCount;
				}
			}
			private set { this.ChangeAndNotify(ref this.flaggedForProcessingCount, value, FlaggedFilesCountExpression); }
		}
		/// <summary>
		/// Setting a different database disposes the previous one, but only when ChangeAndNotify
		/// reports a change, so assigning the same instance twice does not dispose it.
		/// </summary>
		public DoublePicsDb Connection {
			get {
				return this.connection;
			}
			private set {
				DoublePicsDb oldValue = this.connection;
				if (this.ChangeAndNotify(ref this.connection, value, aps => aps.Connection)) {
					oldValue?.Dispose();
				}
			}
		}
		/// <summary>
		/// Same ownership rule as Connection: the replaced accessor is disposed once it has been
		/// swapped out.
		/// </summary>
		public ContextAccessor ContextAccessor {
			get {
				return this.contextAccessor;
			}
			private set {
				ContextAccessor oldContext = this.contextAccessor;
				if (this.ChangeAndNotify(ref this.contextAccessor, value, aps => aps.ContextAccessor)) {
					oldContext?.Dispose();
				}
			}
		}
		#endregion Further State Properties

		public Func<Filter.CatValInfo, Search.Results.RestSlotsCategoryInfoWrapper> RestSlotsCategoryInfoConverterFunc {
			get {
				return ci => new Search.Results.RestSlotsCategoryInfoWrapper(this, ci);
			}
		}
		#region internals
		internal TaskScheduler SynchronizedTaskScheduler {
			get {
				return this.synchronizedTaskScheduler;
			}
		}
		internal TaskFactory SynchronizedTaskFactory {
			get {
				return this.synchronizedTaskFactory;
			}
		}
		internal SynchronizationContext SynchronizationContext { get; }
		internal IFeatureSet FeatureSet { get; }
		internal IDictionary<Int64, String> HashNames => this.hashNames;
		internal HashSourceInfo Md5HashSource { get; private set; }
		internal HashSourceInfo HashTreeStorageHashSource { get; private set; }
		[CanBeNull]
		internal Dispatcher Dispatcher => this.dispatcher;
		internal UserFeedback.IUserFeedback UserFeedback => this.userFeedback;
		#endregion internals
		#region public methods and members
		/// <summary>
		/// Reading the static logger forces the static constructor (plugin initialization) to run;
		/// a null logger means that constructor did not complete.
		/// </summary>
		public static void EnsureStaticConstructorCalled() {
			if (logger == null) {
				throw new NullReferenceException("Static constructor failed!");
			}
		}

		[SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters",
			MessageId = "SolriNix.DoublePics.AppState.AppState.AddPathToDatabaseBlocking(System.String,System.Threading.CancellationToken)",
			Justification = "Not now")]
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",
			MessageId = "0#",
			Justification = "Fails on 4.0.2 - ie parameter referenceDatabase is validated null with RequireNotNull!")]
		public static AppState CreateNewSimilarDb([NotNull] String baseFilename, [CanBeNull] AppState referenceDatabase, [NotNull] String scanRoot,
			[NotNull] IFeatureSet featureSet, [NotNull] SynchronizationContext syncContext,
			CancellationToken cancellationToken, ScanProgressCallback progressHandler) {
			return CreateNewSimilarDb(baseFilename, referenceDatabase, scanRoot, featureSet, syncContext,
				cancellationToken, progressHandler, null);
		}

		[SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Factory Method!")]
		[SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters",
			MessageId = "SolriNix.DoublePics.AppState.AppState.AddPathToDatabaseBlocking(System.String,System.Threading.CancellationToken)",
			Justification = "Not now")]
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",
			MessageId = "0#",
			Justification = "Fails on 4.0.2 - ie parameter referenceDatabase is validated null with RequireNotNull!")]
		public static AppState CreateNewSimilarDb([NotNull] String baseFilename, [CanBeNull] AppState referenceDatabase, [NotNull] String scanRoot,
			[NotNull] IFeatureSet featureSet, [NotNull] SynchronizationContext syncContext,
			CancellationToken cancellationToken, ScanProgressCallback progressHandler, [CanBeNull] Dispatcher dispatcher) {
			// Applied when opening the scan target below; turns off SQLite synchronous writes for
			// this bulk-loading connection.
			Action<SQLiteConnectionStringBuilder> csbInitializer = csb => {
				csb.SyncMode = SynchronizationModes.Off;
			};
			using (PatternCollection proto = PatternCollection.Create(baseFilename)) {
				// An empty pattern collection means the file is new. Patterns are copied from
				// referenceDatabase when given, otherwise factory defaults are used, and the
				// database is created and initialized only in this case.
				if (!proto.Patterns.Any()) {
					if (referenceDatabase != null) {
						proto.CopyPatternDefinitionsFrom(referenceDatabase.PatternCollection);
					} else {
						Initializer.AddFactoryDefaultPatterns(proto);
					}
					proto.SaveSettings();
					DoublePicsDb.CreateAndInitializeNewDb(proto, context => {
						// set db creation date to something sensible
						context[DbSetting.CreationDate, true].AsDateTime = DateTime.UtcNow;
						var helpers = HashGenerators.FillInMissingGenerators(context);
						foreach (var h in helpers.Values) {
							// Only generators with a bit size strictly between 32 and 384 are
							// activated, e.g. 64 or 256 bits turn on, while 32 or 384 stay as they
							// were.
							if (h.Bits > 32 && h.Bits < 384) {
								h.Active = true;
							}
						}
					});
				}
			}
			// From here the database exists, whether created above or already present. It is
			// opened with csbInitializer and connected synchronously.
			DoublePicsDb scanTarget = new DoublePicsDb(baseFilename, false, csbInitializer);
			AppState rv = new AppState(syncContext, featureSet, dispatcher, null);
			try {
				rv.ConnectToDbWithWait(scanTarget);
				if (!String.IsNullOrWhiteSpace(scanRoot)) {
					rv.AddPathToDatabaseBlocking(scanRoot, cancellationToken, progressHandler);
				}
			} catch {
				rv.DisposeExplicitly();
				throw;
			}
			return rv;
		}

		/// <summary>
		/// The explicit interface implementation suppresses finalization, so the finalizer's error
		/// log only appears for instances never disposed.
		/// </summary>
		void IDisposable.Dispose() {
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Queues path as a recursive scan with image analysis, non-image hashing and internal
		/// movie detection, then blocks until the scan finishes. Cancellation is logged and
		/// swallowed instead of being rethrown.
		/// </summary>
		public void AddPathToDatabaseBlocking(String path, CancellationToken cancellationToken, ScanProgressCallback progressHandler) {
			this.ScanState.PathToAdd = path;
			ScanProcess.ScanItem scanItem = this.ScanState.AddPathToQueue(true);
			scanItem.AnalyzeImages = true;
			scanItem.HashNonImages = true;
			scanItem.MovieDetection = ScanProcess.MovieDetectionMode.Internal;
			scanItem.SkipExternalImageFrameCache = true;
			scanItem.Recursive = true;
			scanItem.ReanalyzeMode = ScanProcess.ReanalyzeMode.DataFiles;
			Action<ScanProcess.ScanProgress> progressCallback;
			if (progressHandler != null) {
				progressCallback = sp => {
					if (sp != null) {
						// Skipped is probed minus queued plus failed: with 100 probed, 90 queued
						// and 2 failed, the handler receives 12.
						progressHandler(sp.ItemsPending, sp.ItemsStarted, sp.ItemsCompleted, sp.FramesExtracted,
							sp.TotalProbed, sp.TotalProbed - sp.TotalQueued + sp.ItemsFailed, scanItem.StatusText);
					} else {
						// A null progress still reports the status text, with all counters zero.
						progressHandler(0, 0, 0, 0, 0, 0, scanItem.StatusText);
					}
				};
			} else {
				// Without a handler, progress goes only to the log.
				progressCallback = sp => {
					int pending = 0;
					int items = 0;
					int done = 0;
					if (sp != null) {
						pending = sp.ItemsPending;
						items = sp.ItemsStarted;
						done = sp.ItemsCompleted;
					}
					logger.Info("scan-progress [Wa:{0}  Pr:{1}  Do:{2} (TF:{3})  Sk:{4}] {5}", pending, items, done, scanItem.TotalFiles, scanItem.SkippedUnchanged, scanItem.StatusText);
				};
			}
			try {
				logger.Debug("Start db file scan: {0}", this.ScanState.PathToAdd);
				var rv = this.ScanState.StartScanningWithWait(cancellationToken, progressCallback);
				logger.Info<Boolean, String, String>("db file scan done [{0}] \"{1}\" {2}", rv, this.ScanState.PathToAdd, this.ScanState.StatusText);
			} catch (OperationCanceledException oce) {
				logger.Info(oce, "db file scan was cancelled");
			}
		}
		[CLSCompliant(false)]
		public void SetUserFeedback(UserFeedback.IUserFeedback newHandler) {
			this.userFeedback = newHandler;
		}
		public void ConnectToDb([NotNull] DoublePicsDb db, Action<Exception> exceptionHandler = null) {
			// Throws InvalidOperationException if another connect is still pending; otherwise
			// closes any open database first.
			this.DisconnectIfConnected();
			// Runs when the asynchronous connect fails. Without exceptionHandler the error is
			// wrapped and rethrown from here; either way the busy notification is disposed, which
			// ends IsConnecting.
			Action<Exception> busyConnectCleanup = ex => {
				try {
					if (exceptionHandler != null) {
						exceptionHandler(ex);
					} else {
						throw new TargetInvocationException(ex);
					}
				} finally {
					DisposableHelpers.DisposeAndSetNull(ref this.connectionBusyNotification);
				}
			};
			var notification = new DbConnectionBusyNotification(this, db.PatternColl.BaseFilename);
			EventHandler disposedHandler = null;
			// Unhooks itself on first disposal, so the field reset and IsConnecting change are
			// raised once.
			disposedHandler = (sender, args) => {
				notification.Disposed -= disposedHandler;
				this.connectionBusyNotification = null;
				this.OnPropertyChanged(aps => aps.IsConnecting);
			};
			notification.Disposed += disposedHandler;
			// The notification is stored in connectionBusyNotification before the property change,
			// so IsConnecting already reads true when listeners see it.
			this.SetCurrentBusyNotification(this.connectionBusyNotification = notification);
			try {
				this.OnPropertyChanged(aps => aps.IsConnecting);
				this.Connection = db;
				this.ContextAccessor = new ContextAccessor(this, db, db.DatabaseName,
					this.ContextDispatcherExceptionHandler, Thread.CurrentThread);
				// Connect does not wait: the initialization delegate runs later and builds the
				// dictionaries with schema update progress reported through the notification's
				// callbacks. ConnectedEvent is called with false here.
				this.ContextAccessor.Connect(
					context => {
						ISchemaUpdateProgressCallbacks progressCallbacks = notification.CreateCallbacks();
						db.InitializeContextAndBuildDictionaries(context, progressCallbacks);
						this.ConnectedEvent(context, false);
					},
					busyConnectCleanup);
			} catch {
				DisposableHelpers.DisposeAndSetNull(ref this.connectionBusyNotification);
				throw;
			}
		}
		/// <summary>
		/// Blocking variant without a busy notification. The initialization delegate and the
		/// failure delegate both set the event, so Wait returns in either case. Any error is
		/// rethrown wrapped in a translated loading message.
		/// </summary>
		public void ConnectToDbWithWait([NotNull] DoublePicsDb db) {
			this.DisconnectIfConnected();
			this.Connection = db;
			this.ContextAccessor = new ContextAccessor(this, db, db.DatabaseName,
				this.ContextDispatcherExceptionHandler, null);
			ManualResetEventSlim connectedEvent = new ManualResetEventSlim();
			Exception error = null;
			this.ContextAccessor.Connect(
				context => {
					try {
						db.InitializeContextAndBuildDictionaries(context, null);
						// ConnectedEvent gets true here, unlike the false passed by ConnectToDb.
						this.ConnectedEvent(context, true);
					} catch (Exception ex) {
						error = ex;
					} finally {
						connectedEvent.Set();
					}
				},
				exception => {
					error = exception;
					connectedEvent.Set();
				});
			using (connectedEvent) {
				connectedEvent.Wait();
			}
			if (error != null) {
				throw new Exception(Message.DbNavigatorDatabaseLoadingError.Translate(), error);
			}
		}
		/// <summary>
		/// Tear-down order matters: listeners and the scan stop first, then queued context work
		/// drains before the collections (and their items) are disposed. Caches and flags are
		/// cleared, and the accessor is shut down before the connection it uses is released.
		/// </summary>
		public void DisconnectIfConnected() {
			if (this.IsConnecting) {
				throw new InvalidOperationException("Cannot disconnect while connection is being established!");
			}

			if (!this.IsConnected) {
				return;
			}

			AnonymousAppUsageCollector.Track(UsageStat.DbFlaggedFilesAtDisconnect, 1, this.FlaggedFilesCount);
			this.Configuration.Disconnect();
			logger.Trace("AppState-Disconnect: firing DisconnectingDb event");
			this.DisconnectingDb.Fire(this);
			AnonymousAppUsageCollector.Track(TimingStat.Disconnect, 1, "Cancel scan");
			this.ScanState.CancelScan(true);
			AnonymousAppUsageCollector.Track(TimingStat.Disconnect, 1, "FolderTreeController");
			this.FolderTreeController.Disconnect();
			// Lets pending context work settle at ApplicationIdle priority before the collections
			// it may touch are disposed.
			this.ContextAccessor?.WaitForIdle(DispatcherPriority.ApplicationIdle);
			logger.Trace("AppState-Disconnect: SetHashSets(null)");
			// Passing null disposes every item and leaves the field null, so the public views read
			// null afterwards.
			this.SetHashSets(null);
			logger.Trace("AppState-Disconnect: SetHashSources(null)");
			this.SetHashSources(null);
			logger.Trace("AppState-Disconnect: SetServerExports(null)");
			this.SetServerExports(null);
			logger.Trace("AppState-Disconnect: SetStoredFilters(null)");
			this.SetStoredFilters(null);
			AnonymousAppUsageCollector.Track(TimingStat.Disconnect, 1, "CategoryController");
			this.CategoryController.Disconnect();
			AnonymousAppUsageCollector.Track(TimingStat.Disconnect, 1, "SearchPreparation");
			this.SearchPreparation.Disconnect();
			logger.Trace("AppState-Disconnect: Clear FileInformationCache");
			FileInformationBase.ClearCache();
			logger.Trace("AppState-Disconnect: Clear file flags");
			this.flaggedPerFolder.Clear();
			this.flaggedForProcessingSizeSum = 0L;
			this.FlaggedFilesCount = 0;
			this.HashTreeStorage = null;
			this.ServerConnection?.Dispose();
			this.ServerConnection = null;
			this.hashNames = null;
			this.FileStatCache.Clear();
			this.MultiImageDecodeHelperCache.Clear();
			if (this.ContextAccessor != null) {
				AnonymousAppUsageCollector.Track(TimingStat.Disconnect, 1, "ContextAccessor.WaitForIdle()");
				// Waits again at SystemIdle priority, after the controllers are disconnected, so
				// nothing is still queued when Shutdown runs.
				this.ContextAccessor.WaitForIdle(DispatcherPriority.SystemIdle);
				AnonymousAppUsageCollector.Track(TimingStat.Disconnect, 1, "ContextAccessor.Shutdown()");
				this.ContextAccessor.Shutdown();
				// Clears the System.Data.SQLite connection pools, so pooled connections to the
				// database file do not outlive the disconnect.
				SQLiteConnection.ClearAllPools();
				this.ContextAccessor = null;
				this.Connection = null;
				this.PatternsWithHandlers = null;
				this.PatternsWithThumbs = null;
				this.OnPropertyChanged(app => app.PatternCollection);
				this.Md5HashSource = null;
				this.HashTreeStorageHashSource = null;
			}
			// Also reached when there was no accessor; the setter disposes any remaining
			// connection.
			this.Connection = null;
			this.DbGuid = Guid.Empty;
			// Clears any leftover connect notification before IsConnected is raised.
			DisposableHelpers.DisposeAndSetNull(ref this.connectionBusyNotification);
			this.OnPropertyChanged(aps => aps.IsConnected);
			AnonymousAppUsageCollector.Track(TimingStat.Disconnect, 1, "DISCONNECTED");
		}
		public HashSetInfo AddHashSet(HashSet hashset) {
			var rv = new HashSetInfo(this, hashset, null);
			this.AddHashSet(rv);
			return rv;
		}
		/// <summary>
		/// Inserts at the sorted position of HashSetInfo.SortOrderKeySelector. The field is null
		/// after a disconnect, so this and the two methods below need an open database.
		/// </summary>
		public void AddHashSet(HashSetInfo hsi) {
			hashSets.InsertSorted(hsi, HashSetInfo.SortOrderKeySelector);
		}
		public void AddServerExport(ServerExportInfo sei) {
			this.serverExports.InsertSorted(sei, ServerExportInfo.SortOrderKeySelector);
		}
		public void AddStoredFilter(FolderContentSearch.StoredFilterInfo filter) {
			this.storedFilters.InsertSorted(filter, FolderContentSearch.StoredFilterInfo.SortOrderKeySelector);
		}
		/// <summary>
		/// Pushes the notification and returns a disposable that marks it done. Only finished
		/// entries at the top are popped: with A then B pushed, disposing A leaves B showing;
		/// disposing B afterwards pops both. Data that raises Disposed triggers the same cleanup.
		/// </summary>
		public IDisposable SetCurrentBusyNotification(Object notification) {
			BusyNotification item = new BusyNotification(notification);
			Action cleanUp = () => {
				Boolean mustInvalidate = false;
				lock (this.busyNotificationStack) {
					item.SetDone();
					int originalLength = this.busyNotificationStack.Count;
					// Entries finished under a still-busy top stay on the stack until the entries
					// above them are done too.
					while (this.busyNotificationStack.Count > 0 && this.busyNotificationStack.Peek().Done) {
						this.busyNotificationStack.Pop();
					}
					// The property change is raised only if something was popped, and outside the
					// lock, so handlers can read CurrentBusyNotification without blocking.
					mustInvalidate = this.busyNotificationStack.Count != originalLength;
				}
				if (mustInvalidate) {
					this.OnPropertyChanged(AppState.CurrentBusyNotificationExpression);
				}
			};
			if (notification is IDisposableWithInfo disposableNotification) {
				disposableNotification.Disposed += (sender, args) => {
					cleanUp();
				};
			}
			lock (this.busyNotificationStack) {
				this.busyNotificationStack.Push(item);
			}
			this.OnPropertyChanged(AppState.CurrentBusyNotificationExpression);
			return cleanUp.RunOnDispose();
		}
		/// <summary>
		/// This removes the items of this field from the flaggedPerFolder+flaggedForProcessingSizeSum
		/// </summary>
		/// <returns>How many flagged files were removed</returns>
		public Int32 RemoveAllProcessingFlags() {
			HashSet<Int64> flaggedFileIDS;
			// Ids are collected, maps and counters reset, and the snapshot's folder counters
			// zeroed under one lock, so no flag change can slip in between. The event fires after
			// the lock is released.
			lock (this.flaggedPerFolder) {
				flaggedFileIDS = this.GetAllProcessingFlags();
				this.flaggedPerFolder.Clear();
				this.flaggedForProcessingSizeSum = 0;
				this.FlaggedFilesCount = 0;
#pragma warning disable 612
				FolderTreeSnapshot fts = this.FolderTreeController.CurrentSnapshot;
#pragma warning restore 612
				fts?.ResetFolderFlagCounters();
			}
			Int32 rv = flaggedFileIDS.Count;
			this.FlaggedForProcessingChanged.Fire(this, flaggedFileIDS);
			return rv;
		}
		public Int32 ForceSaveChanges() {
			return this.ContextAccessor.ExecuteAgainstContext($@"ForceSaveChanges", context => context.DB.SaveChanges());
		}
		public Task<Int32> ForceSaveChangesAsync() {
			return this.ContextAccessor.ExecuteAgainstContextAsync($@"ForceSaveChanges", context => context.DB.SaveChanges());
		}
		public IList<File> GetNonImageFiles(out Int32 totalFiles) {
			Int32 totalCount = 0;
			var rv = this.ContextAccessor.ExecuteAgainstContext($@"GetNonImageFiles", context =>
			{
				// Loads every file with its Classifications into the context, so the returned
				// entities carry them already. Change detection stays off on this context after
				// the call.
				context.DB.Files.Include(f => f.Categories).Load();
				context.DB.Configuration.AutoDetectChangesEnabled = false;
				// totalFiles counts all files; the list holds only files with no Image, no
				// classification and null Pages. Locals are used because lambdas cannot capture
				// out parameters.
				totalCount = context.DB.Files.Count();
				// ReSharper disable once AccessToModifiedClosure
				return context.DB.Files.Where(f => !f.Images.Any() && !f.Categories.Any() && f.HighestFrameIndex == null).ToList();
			});
			totalFiles = totalCount;
			return rv;
		}

		public IReadOnlyCollection<Int64> GetFlaggedForProcessingInFolder(Int64 folderId) {
			lock (this.flaggedPerFolder) {
				HashSet<Int64> rv;
				// Returns the live internal set, not a copy, so later flag changes show through
				// it. An unknown folder yields an empty array.
				return this.flaggedPerFolder.TryGetValue(folderId, out rv) ? rv : new Int64[0];
			}
		}
		public Int32 GetFlaggedForProcessingCount(out Int64 totalSize) {
			lock (this.flaggedPerFolder) {
				totalSize = this.flaggedForProcessingSizeSum;
				// Recounts from the per-folder sets, whereas FlaggedFilesCount is kept by deltas
				// in NotifyFileFlagsChanged.
				return this.flaggedPerFolder.Values.Select(hs => hs.Count).Sum();
			}
		}
		public Boolean IsFlaggedForProcessing([NotNull] ITinyFileInfo file) {
			if (file == null) {
				throw new ArgumentNullException("file");
			}
			return this.IsFlaggedForProcessing(file.FileId, file.FolderId);
		}
		/// <summary>
		/// Lookup needs both ids because flags are stored per folder; a matching file id under
		/// another folder reads false.
		/// </summary>
		public Boolean IsFlaggedForProcessing(Int64 fileId, Int64 folderId) {
			lock (this.flaggedPerFolder) {
				HashSet<Int64> infos;
				this.flaggedPerFolder.TryGetValue(folderId, out infos);
				return infos != null && infos.Contains(fileId);
			}
		}
		/// <summary>
		/// A null flagged toggles each file, while true or false sets it. Only files whose state
		/// really changed are collected, under one lock, and the counters and event are updated
		/// once after the lock is released.
		/// </summary>
		public void ChangeFlaggedForProcessing([NotNull] IEnumerable<ITinyFileInfo> files, Boolean? flagged = null) {
			var dict = new Dictionary<Int64, Tuple<Int64, Boolean>>();
			lock (this.flaggedPerFolder) {
				foreach (ITinyFileInfo fi in files) {
					Boolean newValue;
					if (this.ChangeFlaggedForProcessing(fi, flagged, out newValue)) {
						dict.Add(fi.FileId, Tuple.Create(fi.FolderId, newValue));
					}
				}
			}
			this.NotifyFileFlagsChanged(dict);
		}
		public IQueryable<File> FilterFlaggedForProcessing(IQueryable<File> query, DoublePicsEntities context) {
			// Loads every flagged id into the connection's primary-key virtual table, which the
			// returned query filters against; the table must still hold these ids when the query
			// runs.
			context.Connection.SetPurePrimaryKeyVirtualTableData(this.GetAllProcessingFlags());
			return query.FilterByVirtualPurePrimaryKeys(context);
		}
		public void RemoveAllFlaggedForProcessingFiles([NotNull] IProgressCallback pcb,
			Func<File, Int32, Boolean> filter, Boolean isDeletion) {
			// The flagged ids are snapshotted before the context work starts; flags added later
			// are not processed.
			ICollection<Int64> fileIDs = this.GetAllProcessingFlags();
			this.ContextAccessor.ExecuteAgainstContext(pcb, pcx =>
			{
				List<File> deletionNotifyBag = new List<File>(250);
				// Processes a batch: removes the files through RemoveFilesWorker, unflags them,
				// and posts a category change for them. Batches hold at most 250 files, the list's
				// initial capacity.
				Action handleDeletionNotificationBag = () => {
					RecursiveOperations.RemoveFilesWorker(isDeletion, pcx, deletionNotifyBag, null);
					this.ChangeFlaggedForProcessing(deletionNotifyBag, false);
					this.NotifyImageCategoriesChanged(new HashSet<File>(deletionNotifyBag), this);
					deletionNotifyBag.Clear();
				};
				try {
					Int32 total = fileIDs.Count;
					// Queries are lazy, so filling the virtual table on the next line still
					// happens before the foreach runs the query.
					IQueryable<File> query = pcx.DB.Files.FilterByVirtualPurePrimaryKeys(pcx.DB);
					pcx.DB.Connection.SetPurePrimaryKeyVirtualTableData(fileIDs);
					foreach (File fi in query.OrderBy(fi => fi.ParentFolder.RootPath)) {
						if (pcb.IsCanceled) {
							return;
						}
						try {
							// filter gets each file and the total count and decides whether it is
							// removed; it may throw OperationCanceledException to cancel the whole
							// run.
							if (!filter(fi, total)) {
								continue;
							}
							deletionNotifyBag.Add(fi);
							if (deletionNotifyBag.Count == deletionNotifyBag.Capacity) {
								handleDeletionNotificationBag();
							}
						} catch (OperationCanceledException) {
							pcb.Cancel();
						}
					}
				} finally {
					if (deletionNotifyBag.Count > 0) {
						handleDeletionNotificationBag();
					}
					pcb.NotifyNotCancelableAnyMore();
					pcb.SetProgressText("...cleanup...");
					this.SearchPreparation.RemoveEmptySearchResults(pcx.DB);
				}
			});
		}
		public Task<System.Collections.IEnumerable> GetContextDumpAsync(Boolean justFiles) {
			return this.ContextAccessor.ExecuteAgainstContextAsync<System.Collections.IEnumerable>($@"Debug-Dump", context =>
			{
				if (justFiles) {
					// With justFiles only tracked File entries are listed, as state, id, full path
					// and the counter DetachPreventingUsageCounter.
					return context.DB.ChangeTracker.Entries<File>()
						.Select(dee => new { dee.State, dee.Entity.FileId, FullPath = dee.Entity.GetFullPathString(), dee.Entity.DetachPreventingUsageCounter })
						.ToList();
				} else {
					// Otherwise every tracked entity except folders is listed with its validation
					// result and a per-property comparison. Added entries have no original values
					// and deleted entries no current ones, so those name lists are empty and the
					// missing side is null.
					return (from dee in context.DB.ChangeTracker.Entries()
							where !(dee.Entity is Folder)
							let validation = dee.GetValidationResult()
							let originalPropertyNames = dee.State == EntityState.Added ? Enumerable.Empty<String>() : dee.OriginalValues.PropertyNames
							let currentPropertyNames = dee.State == EntityState.Deleted ? Enumerable.Empty<String>() : dee.CurrentValues.PropertyNames
							let changes = from name in originalPropertyNames.Union(currentPropertyNames)
										  let original = dee.State == EntityState.Added ? null : dee.OriginalValues[name]
										  let current = dee.State == EntityState.Deleted ? null : dee.CurrentValues[name]
										  select new { Field = name, Original = original, Current = current, Diff = !Object.Equals(original, current) }
							select new {
								dee.State,
								Type = dee.Entity.GetType().Name.Split('_').First(),
								dee.Entity,
								validation.ValidationErrors,
								ValidationErrorCount = validation.ValidationErrors.Count,
								Changes = changes.ToArray()
							})
						.ToList();
				}
			});
		}
		public void DumpForensicRelevantData(Stream output, out Int32 fileCount, out Int32 imageCount, out Int32 categoryCount, out Int32 categoryWithXmlIdCount) {
			// Locals collect the counts because ref and out parameters cannot be captured in the
			// lambda; they are copied out after the synchronous context call returns.
			Int32 fc = 0;
			Int32 ic = 0;
			Int32 cc = 0;
			Int32 xc = 0;
			this.ContextAccessor.ExecuteAgainstContext($@"Dump forensic relevant data", context => {
				SchemaTools.DumpForensicRelevantData(context.DB, output, out fc, out ic, out cc, out xc);
			});
			fileCount = fc;
			imageCount = ic;
			categoryCount = cc;
			categoryWithXmlIdCount = xc;
		}
		/// <summary>
		/// Reads 32-byte records, a scaled MD5 followed by an original MD5. Every file stored under
		/// the scaled value is moved to the original value's hash, which is created if missing. A
		/// clean end of stream stops the loop; any partial record throws InvalidDataException.
		/// </summary>
		public void RectifyPrescaledMd5(BinaryReader mappingSource) {
			this.ContextAccessor.ExecuteAgainstContext($@"RectifyPrescaledMd5", context => {
				Int64 md5Id = context.DB.GetMd5HashId();
				Byte[] orig, scal;
				while (true) {
					scal = mappingSource.ReadBytes(16);
					// end of stream is perfectly ok
					if (scal.Length != 16) {
						// Zero bytes read means a clean end. A 40-byte stream, for example,
						// handles one record and then throws on the 8 leftover bytes.
						if (scal.Length == 0) {
							break;
						} else {
							throw new InvalidDataException($"MD5 remap file has {scal.Length} unknown trailing bytes!");
						}
					}
					orig = mappingSource.ReadBytes(16);
					if (orig.Length != 16) {
						throw new InvalidDataException($"MD5 remap file broken (original MD5 not complete, only {orig.Length} of required {16} bytes!");
					}
					if (orig.SequenceEqual(scal)) {
						// no need to rectify equal md5s!
						continue;
					}
					Hash targetHash = context.DB.FindHash(md5Id, orig);
					if (targetHash == null) {
						targetHash = context.DB.Hashes.Create();
						targetHash.SourceId = md5Id;
						targetHash.Value = orig;
					}
					var sourceFiles = context.DB.FindFilesByHash(md5Id, scal);
					Int32 counter = 0;
					foreach (File f in sourceFiles) {
						context.DB.Entry(f).Collection(File.HashesExpression).LoadIfNotLoaded();
						// Single assumes each loaded file has exactly one hash from the MD5
						// source; any other count throws.
						f.Hashes.Remove(f.Hashes.Single(h => h.SourceId == md5Id));
						f.Hashes.Add(targetHash);
						counter++;
					}
					// The count passed is two per rewritten file, one hash removed and one added.
					context.SaveChangesLazy(counter * 2);
				}
			});
		}
		#endregion public methods and members

		#region Non-API-Stuffs
		#region Object Destruction/Cleanup
		/// <summary>
		/// FolderTreeController doubles as the disposed marker: it is nulled at the end, so a
		/// second call does nothing. Components are disposed before the database is disconnected.
		/// </summary>
		protected virtual void Dispose(Boolean disposing) {
			if (!disposing) {
				logger.Error<StackTrace>("Finalizing non-disposed AppState created at: {0}", this.creationStacktrace);
			}
			if (this.FolderTreeController != null) {
				this.ScanState.DisposeExplicitly();
				this.FolderTreeController.DisposeExplicitly();
				this.SearchPreparation.DisposeExplicitly();
				this.DisconnectIfConnected();
				this.FolderTreeController = null;
				this.ScanState = null;
				this.SearchPreparation = null;
			}
		}
		#endregion Object Destruction/Cleanup
		/// <summary>
		/// Entry of the busy stack. SetDone runs once; it marks the entry done and disposes the
		/// data when it is disposable.
		/// </summary>
		private sealed class BusyNotification {
			private Object data;
			public BusyNotification(Object data) {
				this.data = data;
			}
			public Object Data => this.data;
			public Boolean Done { get; private set; }
			public void SetDone() {
				if (this.Done) {
					return;
				}
				this.Done = true;
				DisposableHelpers.DisposeIfDisposableAndSetNull(ref this.data);
			}
		}
		#region Generic Methods
		/// <summary>
		/// Performs the common AppState.[...].Prop idiom for getting and setting the change-cached data of ObservableCollections
		/// </summary>
		/// <typeparam name="TSource">The "outer type" - most likely AppState</typeparam>
		/// <typeparam name="TProp">The storage type</typeparam>
		/// <param name="target">The container, the same as TSource.</param>
		/// <param name="items">When not null: The things that go into the ObservableCollection (storage). Make sure it's synchronized</param>
		/// <param name="storage">The field that holds the ObservableCollection</param>
		/// <param name="accessorProp">The propCache is used for convenience and performance reasons, so we can have a ReadOnlyObservableCollection for every ObservableCollection</param>
		internal static void SetObservable<TSource, TProp>(TSource target, [CanBeNull] IEnumerable<TProp> items,
			[NotNull] ref ObservableCollection<TProp> storage, PropCache<TSource, ReadOnlyObservableCollection<TProp>> accessorProp)
			where TSource : PureNotifyPropertyChangedBase where TProp : class, IDisposable {
			// The old items are disposed before replacement, so callers must not keep using them.
			// A null items argument leaves storage null, which the public views report as null.
			if (storage != null) {
				storage.DisposeAll();
			}
			storage = items == null ? null : new ObservableCollection<TProp>(items);
			target.OnPropertyChanged(accessorProp);
		}
		#endregion Generic Methods

		/// <summary>
		/// Post queues the event on the context and returns at once, so the caller never waits for
		/// handlers, which run on the context's thread.
		/// </summary>
		internal void NotifyFolderStatusChanged(IReadOnlyCollection<Int64> folderIds) {
			this.SynchronizationContext.Post(_ => this.FolderStatusChanged.Fire(this, folderIds), null);
		}
		internal void NotifyImageCategoriesChanged(HashSet<File> affectedFiles, Object activator) {
			ImageCategoriesChangedEventArgs args = new ImageCategoriesChangedEventArgs(activator, affectedFiles);
			this.SynchronizationContext.Post(_ => this.ImageCategoriesChanged.Fire(this, args), null);
		}
		/// <summary>
		/// Only faulted tasks trigger the continuation; the exception is rethrown, wrapped, on the
		/// synchronization context so it surfaces there instead of going unobserved.
		/// </summary>
		internal void CatchFireAndForgetTaskException(Task target, String taskDescription) {
			target.ContinueWith(task =>
			{
				this.SynchronizationContext.Post(_ => throw new Exception("Exception while: " + taskDescription, task.Exception), null);
			}, TaskContinuationOptions.OnlyOnFaulted);
		}
		/// <summary>
		/// Blocks the dispatcher thread at Input priority until the returned object is disposed,
		/// and returns only once that block has started. Without a dispatcher it returns null.
		/// Called on the dispatcher thread itself, lockAwaiter.Wait would never return, because
		/// lockIt could not run.
		/// </summary>
		internal IDisposable CreateGuiUpdateLock(String reason) {
			if (this.Dispatcher == null) {
				return null;
			}
			var lockAwaiter = new ManualResetEventSlim();
			var unlockAwaiter = new ManualResetEventSlim();
			Action lockIt = () => {
				lockAwaiter.Set();
				logger.Warn("GUI is locked now (reason: '{0}'); waiting for unlock", reason);
				AnonymousAppUsageCollector.Track(TimingStat.GuiThreadFreeze, 1, String.Empty);
				Stopwatch sw = Stopwatch.StartNew();
				unlockAwaiter.Wait();
				logger.Info<Double, String>("GUI had been locked for {0:n1}ms because '{1}'", sw.Elapsed.TotalMilliseconds, reason);
				AnonymousAppUsageCollector.Track(TimingStat.GuiThreadFreezeHuge, 1, sw.Elapsed.TotalMilliseconds);
			};
			this.Dispatcher.BeginInvoke(lockIt, DispatcherPriority.Input);
			logger.Info("waiting for GUI lock");
			AnonymousAppUsageCollector.Track(TimingStat.GuiThreadFreezeRequest, 1, reason);
			lockAwaiter.Wait();
			return Func.RunOnDispose(unlockAwaiter.Set, false);
		}

		/// <summary>
		/// A null validatedFileIds removes every flag in the folder; otherwise flags not in it are
		/// removed, e.g. flagged {1, 2, 3} with validated {2} removes 1 and 3. Notification happens
		/// after the lock is released.
		/// </summary>
		internal void RemoveObsoleteProcessingFlags(Int64 folderId, [CanBeNull] HashSet<Int64> validatedFileIds) {
			Dictionary<Int64, Tuple<Int64, Boolean>> diff;
			lock (this.flaggedPerFolder) {
				HashSet<Int64> allItems;
				if (!this.flaggedPerFolder.TryGetValue(folderId, out allItems) || allItems.Count == 0) {
					return;
				}
				HashSet<Int64> toRemove;
				if (validatedFileIds != null) {
					toRemove = new HashSet<Int64>(allItems);
					toRemove.ExceptWith(validatedFileIds);
				} else {
					toRemove = new HashSet<Int64>(allItems);
				}
				if (toRemove.Count == 0) {
					return;
				}
				logger.Warn("removing {0} obsolete processing flags for Folder#{1}", toRemove.Count, folderId);
				diff = new Dictionary<Int64, Tuple<Int64, Boolean>>(toRemove.Count);
				foreach (Int64 key in toRemove) {
					diff.Add(key, Tuple.Create(folderId, false));
					allItems.Remove(key);
				}
				if (allItems.Count == 0) {
					this.flaggedPerFolder.Remove(folderId);
				}
				if (this.flaggedPerFolder.Count == 0) {
					this.flaggedForProcessingSizeSum = 0;
				}
			}
			this.NotifyFileFlagsChanged(diff);
		}
		/// <summary>
		/// Returns at once when not connected. Otherwise builds one mail dictionary for all items,
		/// refreshes each under progress, and always disposes the dictionary's values afterwards.
		/// </summary>
		internal void RefreshServerExportItems(IList<ServerExportInfo> items) {
			if (this.serverExports == null) {
				return;
			}
			this.UserFeedback.RunWithProgress(pcb => {
				Stopwatch sw = Stopwatch.StartNew();
				var mailDictionary = ServerExportsCollection.BuildMailDictionary(items);
				logger.Trace("BuildMailDictionary took {0:n1} ms", sw.Elapsed.TotalMilliseconds);
				try {
					for (Int32 count = items.Count, i = 0; i < count; i++) {
						// Progress sits halfway into the current item, e.g. 0.5 of 4 while the
						// first of four refreshes.
						pcb.SetProgress(i + 0.5, count);
						items[i].Refresh(mailDictionary);
					}
				} finally {
					foreach (var entry in mailDictionary.Values) {
						entry.Value?.Dispose();
					}
				}
			}, TitleOrCaption.RefreshServerExports);
		}
		#endregion Non-API-Stuffs

		/// <summary>
		/// Returns a new set unioning all folders, so callers may keep or change it freely.
		/// </summary>
		private HashSet<Int64> GetAllProcessingFlags() {
			lock (this.flaggedPerFolder) {
				HashSet<Int64> rv = new HashSet<Int64>();
				foreach (HashSet<Int64> folderFlags in this.flaggedPerFolder.Values) {
					rv.UnionWith(folderFlags);
				}
				return rv;
			}
		}
		private Boolean ChangeFlaggedForProcessing([NotNull] ITinyFileInfo file, Boolean? flagged, out Boolean newValue) {
			if (file == null) {
				throw new ArgumentNullException("file");
			}
			return this.ChangeFlaggedForProcessing(file.FileId, file.Size, file.FolderId, flagged, out newValue);
		}
		/// <summary>
		/// Returns whether the state changed. Example: file 7 in folder 3 unflagged with flagged
		/// null gives newValue true; folder 3's set is created if needed, 7 added, its size added
		/// to the sum, and true returned.
		/// </summary>
		private Boolean ChangeFlaggedForProcessing(Int64 fileId, Int64 fileSize, Int64 folderId, Boolean? flagged, out Boolean newValue) {
			lock (this.flaggedPerFolder) {
				HashSet<Int64> infos;
				this.flaggedPerFolder.TryGetValue(folderId, out infos);
				Boolean value = (infos != null && infos.Contains(fileId));
				newValue = flagged ?? !value;
				if (value != newValue) {
					if (newValue) {
						if (infos == null) {
							this.flaggedPerFolder[folderId] = infos = new HashSet<Int64>();
						}
						infos.Add(fileId);
						this.flaggedForProcessingSizeSum += fileSize;
					} else {
						infos.Remove(fileId);
						if (infos.Count == 0) {
							this.flaggedPerFolder.Remove(folderId);
						}
						// When the last flag goes, the sum is reset to zero instead of
						// subtracting, so it cannot drift from earlier mismatched sizes.
						if (this.flaggedPerFolder.Count == 0) {
							this.flaggedForProcessingSizeSum = 0;
						} else {
							this.flaggedForProcessingSizeSum -= fileSize;
						}
					}
				}
				return value != newValue;
			}
		}

		/// <summary>
		/// Turns per-file changes into per-folder counter deltas. Changes {10: (3, true), 11: (3,
		/// true), 12: (4, false)} give folder 3 +2 and folder 4 -1, and FlaggedFilesCount rises by
		/// 1. Folders whose changes cancel to 0 are skipped.
		/// </summary>
		private void NotifyFileFlagsChanged(Dictionary<Int64, Tuple<Int64, Boolean>> changes) {
			var folderAccumulator = changes.GroupBy(kv => kv.Value.Item1, kv => kv.Value.Item2 ? 1 : -1)
			.Select(g => new { FolderId = g.Key, Delta = g.Sum() });
#pragma warning disable 612
			FolderTreeSnapshot currentSnapshot = this.FolderTreeController.CurrentSnapshot;
#pragma warning restore 612
			Int32 totalCounterDelta = 0;
			foreach (var item in folderAccumulator) {
				if (item.Delta != 0) {
					totalCounterDelta += item.Delta;
					currentSnapshot?.ChangeFolderFlagCounter(item.FolderId, item.Delta);
				}
			}
			lock (this.flaggedPerFolder) {
				this.FlaggedFilesCount += totalCounterDelta;
			}
			this.FlaggedForProcessingChanged.Fire(this, changes.Keys);
		}

		private void SetObservable<T>(IEnumerable<T> items, ref ObservableCollection<T> storage, PropCache<AppState, ReadOnlyObservableCollection<T>> accessorProp)
			where T : class, IDisposable {
			SetObservable(this, items, ref storage, accessorProp);
		}
		private void SetHashSets(IEnumerable<HashSetInfo> items) {
			this.SetObservable(items, ref this.hashSets, HashSetsProp);
		}
		private void SetHashSources(IEnumerable<HashSourceInfo> items) {
			this.SetObservable(items, ref this.hashSources, HashSourcesProp);
		}
		private void SetServerExports(IEnumerable<ServerExportInfo> items) {
			this.SetObservable(items, ref this.serverExports, ServerExportsProp);
		}
		private void SetStoredFilters(IEnumerable<FolderContentSearch.StoredFilterInfo> items) {
			this.SetObservable(items, ref this.storedFilters, StoredFiltersProp);
		}
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",
			MessageId = "1", Justification = "Postsharp Bug")]
		private Boolean ContextDispatcherExceptionHandler(Exception exception) {
			this.SynchronizationContext.Post(x => {
				DisposableHelpers.DisposeAndSetNull(ref this.connectionBusyNotification);
				throw new Exception("Unhandled exception in DB dispatcher thread", exception);
			}, null);
			return true;
		}
	}
}
