/*
 * The Entity Framework (code first) context of a DoublePics database. Its model comes from the
 * entity classes and the configurations in AdvancedConfig; the schema itself is made and upgraded
 * by the SQL scripts of SchemaScripts.Zip, so no database initializer runs. The context works on
 * the SQLite connection of a DoublePicsDbConnection, which it disposes only when it owns it.
 * SaveChanges raises SavingChanges first and afterwards runs the continuations the handlers
 * registered, telling them whether the save succeeded. The indexer reaches the settings rows by
 * their DbSetting key, stored under the name declared first for the key's value.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using JetBrains.Annotations;
using NLog;
using SolriNix.Common;
using SolriNix.DoublePics.StoreModel.AdvancedConfig;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.EF.Tools;

namespace SolriNix.DoublePics.StoreModel
{
    public class DoublePicsEntities : DbContext
    {
        /// <summary>
        /// The link table between hash set entries and category values (HashSetEntryConfig); it has
        /// no set of its own.
        /// </summary>
        public const string HashSetEntryCategories = HashSetEntryConfig.CategoriesM2N;

        /// <summary>
        /// ShouldRebuildEntireContext says yes only when at least this many files would be left
        /// behind.
        /// </summary>
        private const int MinimumReleasedFilesForRebuild = 10000;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly bool ownsConnection;

        static DoublePicsEntities()
        {
            // the schema comes from SchemaScripts, never from Entity Framework
            Database.SetInitializer<DoublePicsEntities>(null);
        }

        /// <summary>
        /// Opens a new connection, which this context owns.
        /// </summary>
        public DoublePicsEntities([NotNull] string sqliteConnectionString)
            : this(new DoublePicsDbConnection(sqliteConnectionString), true)
        {
        }

        public DoublePicsEntities([NotNull] DoublePicsDbConnection connection, bool ownsConnection)
            : base(connection.SQLiteConnection, false)
        {
            this.Connection = connection;
            this.ownsConnection = ownsConnection;
        }

        #region events

        /// <summary>
        /// Raised by SaveChanges before anything is written; an exception of a handler stops the
        /// save.
        /// </summary>
        public event EventHandler<SavingChangesEventArgs> SavingChanges;

        public event EventHandler Disposed;

        #endregion

        #region sets

        public virtual DbSet<File> Files { get; set; }
        public virtual DbSet<Folder> Folders { get; set; }
        public virtual DbSet<RootFolder> RootFolders { get; set; }
        public virtual DbSet<Medium> Media { get; set; }
        public virtual DbSet<CustomParserRootFolder> CustomParserRootFolders { get; set; }
        public virtual DbSet<ContainerFileFolder> ContainerFileFolders { get; set; }
        public virtual DbSet<Hash> Hashes { get; set; }
        public virtual DbSet<HashSource> HashSources { get; set; }
        public virtual DbSet<HashSet> HashSets { get; set; }
        public virtual DbSet<HashSetEntry> HashSetEntries { get; set; }
        public virtual DbSet<Category> Categories { get; set; }
        public virtual DbSet<CategoryValue> CategoryValues { get; set; }
        public virtual DbSet<ImageCategory> ImageCategories { get; set; }
        public virtual DbSet<ImageSlot> ImageSlots { get; set; }
        public virtual DbSet<ImageMetadata> ImageMetadata { get; set; }
        public virtual DbSet<ExternalImageFrame> ExternalImageFrames { get; set; }
        public virtual DbSet<FalsePositive> FalsePositives { get; set; }
        public virtual DbSet<ImagePatternError> ImagePatternErrors { get; set; }
        public virtual DbSet<ImageSearch> ImageSearches { get; set; }
        public virtual DbSet<ImageSearchGroup> ImageSearchGroups { get; set; }
        public virtual DbSet<Pattern> Patterns { get; set; }
        public virtual DbSet<ScanError> ScanErrors { get; set; }
        public virtual DbSet<Setting> SettingSet { get; set; }
        public virtual DbSet<SettingValue> SettingValues { get; set; }
        public virtual DbSet<StoredFilter> StoredFilters { get; set; }
        public virtual DbSet<ServerExport> ServerExports { get; set; }
        public virtual DbSet<ServerHit> ServerHits { get; set; }
        public virtual DbSet<ServerHitFolder> ServerHitFolders { get; set; }
        public virtual DbSet<User> Users { get; set; }
        public virtual DbSet<VirtualPurePrimaryKey> VirtualPurePrimaryKeys { get; set; }

        #endregion

        #region properties

        [NotNull]
        public DoublePicsDbConnection Connection { get; }

        /// <summary>
        /// The identity of the database; SchemaTools.InitializeContext creates it when it is
        /// missing.
        /// </summary>
        public Guid DBGUID => this[DbSetting.DBGUID].AsGuid;

        /// <summary>
        /// The settings row of the key, or null when it is missing and createIfMissing is false.
        /// </summary>
        [CanBeNull]
        public SettingAccessor this[DbSetting key, bool createIfMissing = false]
        {
            get
            {
                var name = GetSettingKey(key);
                var holder = this.SettingValues.Find(name);
                var didNotExist = holder == null;
                if (didNotExist)
                {
                    if (!createIfMissing)
                        return null;

                    holder = this.SettingValues.Create();
                    holder.Key = name;
                    this.SettingValues.Add(holder);
                }
                return new SettingAccessor(key, holder, this.SettingValues.Remove, didNotExist);
            }
        }

        #endregion

        #region methods

        /// <summary>
        /// Creates the current schema (SchemaScripts.Zip.Database) in the empty database of this
        /// context, with the settings row of the current version for the slots of the collection
        /// with the given base file name.
        /// </summary>
        public void InitializeNewEmptyDb([NotNull] string baseFilename)
        {
            this.Database.ExecuteSqlCommand(SchemaScripts.Zip.Database, new SQLiteParameter("@SlotSource", baseFilename));
        }

        [NotNull]
        public Setting CreateAndAddSetting([CanBeNull] User creationUser, [NotNull] string slotSource, short version = 60, short minimumVersion = 59)
        {
            var setting = this.SettingSet.Create();
            setting.Version = version;
            setting.CreationUser = creationUser;
            setting.SlotSource = slotSource;
            setting.MinimumVersion = minimumVersion;
            setting.CreationTime = DateTime.UtcNow;
            return this.SettingSet.Add(setting);
        }

        /// <summary>
        /// Makes sure every folder has its RootPath. When a folder lacks one, or with reload (after
        /// the paths were changed in the database directly), all folders are loaded and the paths
        /// of each tree are rebuilt from its root, saving as Folder.RebuildFullFolderTree does.
        /// </summary>
        public void EnsureFullFolderTreeIntact(CancellationToken cancellationToken, bool reload = false)
        {
            if (!reload && !this.Folders.Any(f => f.RootPath == null))
                return;

            // all folders are loaded at once, so walking SubFolders needs no query per folder
            var lazyLoading = this.Configuration.LazyLoadingEnabled;
            this.Configuration.LazyLoadingEnabled = false;
            try
            {
                var objectContext = ((IObjectContextAdapter)this).ObjectContext;
                var folders = objectContext.CreateObjectSet<Folder>().Execute(reload ? MergeOption.OverwriteChanges : MergeOption.AppendOnly).ToList();
                foreach (var root in folders.Where(f => f.ParentFolder == null))
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    root.RebuildFullFolderTree(this, cancellationToken);
                }
            }
            finally
            {
                this.Configuration.LazyLoadingEnabled = lazyLoading;
            }
        }

        /// <summary>
        /// True when rebuilding the context (which leaves behind the files no one holds) is worth
        /// it: at least as many files would be left behind as kept, and many of them. The given
        /// number of held files are about to be released by the caller and count as left behind.
        /// </summary>
        public bool ShouldRebuildEntireContext(int filesToBeReleased)
        {
            var released = filesToBeReleased;
            var kept = -filesToBeReleased;
            foreach (var entry in this.ChangeTracker.Entries<File>())
            {
                if (entry.Entity.DetachPreventingUsageCounter == 0)
                    released++;
                else
                    kept++;
            }
            return released >= MinimumReleasedFilesForRebuild && released >= kept;
        }

        /// <summary>
        /// Detaches the given entities that no one holds (usage counter 0), together with the
        /// loaded entities their DoRecursiveDetach names; entities this context does not track are
        /// skipped. Nothing is loaded for it.
        /// </summary>
        public void Detach([NotNull] IEnumerable<IDetachable> entities, [NotNull] Stopwatch timer)
        {
            var objectContext = ((IObjectContextAdapter)this).ObjectContext;
            var count = 0;
            var lazyLoading = this.Configuration.LazyLoadingEnabled;
            this.Configuration.LazyLoadingEnabled = false;
            try
            {
                foreach (var entity in entities)
                {
                    if (entity.DetachPreventingUsageCounter != 0)
                        continue;

                    entity.DoRecursiveDetach(e =>
                    {
                        if (objectContext.ObjectStateManager.TryGetObjectStateEntry(e, out _))
                        {
                            objectContext.Detach(e);
                            count++;
                        }
                    });
                }
            }
            finally
            {
                this.Configuration.LazyLoadingEnabled = lazyLoading;
            }
            logger.Trace("detached {0:n0} entities @ {1:n1} ms", count, timer.Elapsed.TotalMilliseconds);
        }

        public override int SaveChanges()
        {
            return this.SaveChanges(true);
        }

        /// <summary>
        /// Saves like SaveChanges(); without acceptAllChangesAfterSave the saved entries stay
        /// pending (ObjectContext.AcceptAllChanges accepts them later).
        /// </summary>
        public int SaveChanges(bool acceptAllChangesAfterSave)
        {
            var e = new SavingChangesEventArgs();
            this.SavingChanges?.Invoke(this, e);

            var success = false;
            try
            {
                var result = acceptAllChangesAfterSave
                    ? base.SaveChanges()
                    : ((IObjectContextAdapter)this).ObjectContext.SaveChanges(SaveOptions.DetectChangesBeforeSave);
                success = true;
                return result;
            }
            finally
            {
                e.ExecuteContinuations(success);
            }
        }

        [CanBeNull]
        public Hash FindHash(long hashSourceId, byte[] hashBytes)
        {
            return StoreQueries.FindHash(this, hashSourceId, hashBytes);
        }

        public IQueryable<File> FindFilesByHash(long hashSourceId, byte[] hashBytes)
        {
            return StoreQueries.FindFilesByHash(this, hashSourceId, hashBytes);
        }

        public IQueryable<ImageSlot> MainImageSlotsFromFileIds(ICollection<long> fileIds)
        {
            return StoreQueries.MainImageSlotsFromFileIds(this, fileIds);
        }

        public IQueryable<ScanError> LoadScanErrorsForFile(long fileId)
        {
            return StoreQueries.LoadScanErrorsForFile(this, fileId);
        }

        #endregion

        #region static

        /// <summary>
        /// Builds the Entity Framework model once (on an in-memory database), so that the first
        /// real context opens faster.
        /// </summary>
        public static void EnsureMetadataInitialized()
        {
            using (var context = new DoublePicsEntities("Data Source=:memory:"))
            {
                _ = ((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace;
            }
        }

        /// <summary>
        /// Makes a new empty temp folder and sets baseName to a database base name in it, made from
        /// name. Disposing the result deletes the folder with all its files, once SQLite has let go
        /// of them.
        /// </summary>
        [NotNull]
        public static IDisposable CreateTempDatabaseBaseName([NotNull] string name, ref string baseName)
        {
            var directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(directory);
            var fileName = FileSystemTools.ReplaceInvalidFileNameChars(name);
            baseName = Path.Combine(directory, fileName);
            return Func.RunOnDispose(() =>
            {
                WaitForSqliteDisconnected(directory, fileName, 10);
                Directory.Delete(directory, true);
            });
        }

        /// <summary>
        /// Waits up to timeoutSeconds until no SQLite database in the folder whose file name starts
        /// with fileNameFilter is open any more, that is until its -wal and -shm files (removed by
        /// the last connection on closing) are gone.
        /// </summary>
        public static void WaitForSqliteDisconnected([NotNull] string directoryName, [NotNull] string fileNameFilter, int timeoutSeconds)
        {
            var stopwatch = Stopwatch.StartNew();
            while (Directory.EnumerateFiles(directoryName, fileNameFilter + "*-wal").Concat(Directory.EnumerateFiles(directoryName, fileNameFilter + "*-shm")).Any())
            {
                if (stopwatch.Elapsed.TotalSeconds >= timeoutSeconds)
                {
                    logger.Warn("SQLite files '{0}*' in '{1}' still in use after {2} s", fileNameFilter, directoryName, timeoutSeconds);
                    return;
                }
                // System.Data.SQLite keeps a closed connection's file open until the statements that
                // Entity Framework left undisposed are finalized, so each round lets the finalizers run.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Thread.Sleep(100);
            }
        }

        #endregion

        #region overrides

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Configurations.Add(new CategoryValueConfig());
            modelBuilder.Configurations.Add(new FileConfig());
            modelBuilder.Configurations.Add(new FolderGroupConfig());
            modelBuilder.Configurations.Add(new HashConfig());
            modelBuilder.Configurations.Add(new HashSetEntryConfig());
            modelBuilder.Configurations.Add(new RootFolderConfig());
            modelBuilder.Configurations.Add(new ServerExportConfig());
            modelBuilder.Configurations.Add(new UserConfig());
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                if (this.ownsConnection)
                    this.Connection.Dispose();
                this.Disposed?.Invoke(this, EventArgs.Empty);
            }
        }

        #endregion

        /// <summary>
        /// Aliases share the value of the member they stand for, which is declared before them, so
        /// the first declared name is the stored key.
        /// </summary>
        private static string GetSettingKey(DbSetting key)
        {
            return typeof(DbSetting).GetFields(BindingFlags.Public | BindingFlags.Static).First(f => (DbSetting)f.GetValue(null) == key).Name;
        }
    }
}
