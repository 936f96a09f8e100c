/*
 * Opens a pattern collection and its SQLite file, keeps one shared connection, and hands out
 * entity contexts bound to it. The constructor checks that both files exist and renames a legacy
 * pattern description. Callers then create a context and must call
 * InitializeContextAndBuildDictionaries before asking for or returning slot numbers, because that
 * call builds the slot provider. Each context made here runs a licence check on every save. When
 * image slots were added or changed, it also flushes every pattern handler on a background task
 * that the save waits for once it ends. Dispose releases the slot provider, the connection and the
 * collection, in that order.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel.ScanProcess;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using File = System.IO.File;
using NLog;

namespace SolriNix.DoublePics.LogicalModel
{
    using System.Diagnostics;
    using System.Threading.Tasks;

    /// <summary>
    /// "Facade" object to access the whole System.
    /// </summary>
    public sealed class DoublePicsDb : IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly DoublePicsDbConnection connection;
        /// <summary>
        /// When true, saves stop after the licence check and never flush the pattern handlers.
        /// </summary>
        private readonly bool skipSlotFlush;

        /// <summary>
        /// Null until InitializeContextAndBuildDictionaries runs and again after Dispose; both slot
        /// methods throw while it is null.
        /// </summary>
        private FreeSlotNumberProvider freeSlotNumberProvider;

        public DoublePicsDb(string collectionBaseFileName)
            : this(collectionBaseFileName, false, null, false)
        {
        }

        /// <summary>
        /// readOnly goes both to the collection and to the connection string; customizations can
        /// adjust the connection-string builder before the string is produced.
        /// </summary>
        public DoublePicsDb(string collectionBaseFileName, bool readOnly, Action<SQLiteConnectionStringBuilder> customizations = null, bool skipSlotFlush = false)
        {
            this.ReadOnlyMode = readOnly;
            this.skipSlotFlush = skipSlotFlush;

            // success stays false if any step below throws, so the finally block disposes whatever
            // was already opened and the exception still propagates.
            bool success = false;
            try
            {
                this.PatternColl = PatternCollection.Create(collectionBaseFileName, readOnly);
                if (!this.PatternColl.Exists)
                {
                    // The reported file is the collection base name with its extension replaced by
                    // .dpdb.
                    string descFileName = Path.ChangeExtension(this.PatternColl.BaseFilename, ".dpdb");
                    throw new FileNotFoundException("Coordination file missing!", descFileName);
                }

                // SingleOrDefault throws if more than one pattern still carries the old
                // description.
                var p = this.PatternColl.Patterns.SingleOrDefault(x => x.Description == "Pixel-MD5");
                if (p != null)
                {
                    //Pattern rename from MD5 to Hash
                    p.Description = "Pixel-Hash"; //Will be consumed in update
                    // The new description is written to the settings at once, so later opens no
                    // longer find the old name.
                    this.PatternColl.SaveSettings();
                }
                
                var filename = this.PatternColl.SQLiteFilename;
                if (!File.Exists(filename))
                {
                    throw new FileNotFoundException("Database file missing!", filename);
                }

                string connectionString = SchemaTools.GetSQLiteConnectionString(filename, readOnly, customizations);
                this.connection = new DoublePicsDbConnection(connectionString);
                success = true;
            }
            finally
            {
                if (!success)
                {
                    // At this point the connection, and possibly the collection, may still be
                    // unset.
                    this.Dispose();
                }
            }
        }

        [CLSCompliant(false)]
        public PatternCollection PatternColl { get; }

        public string DatabaseName => this.connection.SQLiteConnection.DataSource;

        /// <summary>
        /// The current user. Set by calling <see cref="InitializeContextAndBuildDictionaries" />!
        /// </summary>
        public User CurrentUser { get; private set; }

        public bool ReadOnlyMode { get; }

        [CLSCompliant(false)]
        public static string GetConnectionString(PatternCollection collection, bool readOnly = false, Action<SQLiteConnectionStringBuilder> customizations = null)
        {
            return SchemaTools.GetSQLiteConnectionString(collection.SQLiteFilename, readOnly, customizations);
        }

        [CLSCompliant(false)]
        public static void CreateAndInitializeNewDb(PatternCollection collection, Action<DoublePicsEntities> furtherInitialization = null)
        {
            // FailIfMissing is turned off so that opening the connection creates the file instead
            // of failing.
            string connStr = GetConnectionString(collection, false, sb => sb.FailIfMissing = false);

            // Any existing database file is deleted first, so the new database always starts
            // empty.
            if (File.Exists(collection.SQLiteFilename))
            {
                File.Delete(collection.SQLiteFilename);
            }

            using (var dbContext = new DoublePicsEntities(connStr))
            {
                dbContext.InitializeNewEmptyDb(collection.BaseFilename);
                // The caller's step sees the context after the base schema is set up and before
                // the single SaveChanges.
                furtherInitialization?.Invoke(dbContext);
                dbContext.SaveChanges();
            }
        }

        [CLSCompliant(false)]
        public PatternInformation GetPatternInfo([NotNull] Pattern pattern)
        {
            if (pattern == null) throw new ArgumentNullException(nameof(pattern));
            return this.PatternColl[pattern.UniqueId];
        }

        /// <summary>
        /// Create a <see cref="DoublePicsEntities" /> database context and subscribe to some of the events involved. 
        /// This then, instead of creating a DoublePicsEntities with a loose connection-"string", as the constructor overloads do.
        /// </summary>
        public DoublePicsEntities CreateContext()
        {
            // Every context shares this object's single connection, so contexts must be disposed
            // before this object disposes it.
            var result = new DoublePicsEntities(this.connection, false);

            // Both handlers are detached again in ContextOnDisposed, so a disposed context keeps
            // no reference to this object.
            result.SavingChanges += this.ContextOnSavingChanges;
            result.Disposed += this.ContextOnDisposed;

            return result;
        }

        public void InitializeContextAndBuildDictionaries(DoublePicsEntities context, ISchemaUpdateProgressCallbacks schemaUpdateProgress = null)
        {
            this.CurrentUser = SchemaTools.InitializeContext(context, schemaUpdateProgress);

            //complete database pattern table by info from collection
            var dbPatterns = context.Patterns.ToDictionary(p => p.UniqueId);
            // Usage bits continue after the highest stored one: with stored bits 0, 1 and 4, new
            // patterns get 5, then 6, and so on; an empty table starts at 0.
            byte nextUsageBit = (byte)(dbPatterns.Count > 0 ? dbPatterns.Values.Max(p => p.UsageBit) + 1 : 0);

            foreach (PatternInformation pInfo in this.PatternColl.Patterns)
            {
                Pattern dbPattern;
                // Patterns already stored keep their usage bit; only collection patterns missing
                // from the table get a new row and the next bit.
                if (!dbPatterns.TryGetValue(pInfo.UniqueId, out dbPattern))
                {
                    dbPattern = context.Patterns.Create();
                    dbPattern.UniqueId = pInfo.UniqueId;
                    dbPattern.UsageBit = nextUsageBit++;
                    dbPattern = context.Patterns.Add(dbPattern);
                }

                // set a description, perhaps changed in any moment
                var desc = pInfo.Description ?? pInfo.Prefix;
                // The description falls back to the prefix when the collection has none. It is
                // assigned only when it differs, so unchanged patterns are not marked as modified.
                if (dbPattern.Description != desc)
                {
                    dbPattern.Description = desc;
                }
            }
         
            //save pattern changes BEFORE creating the freeSlotNumberProvider, because it also reads the sqlite database.
            context.SaveChanges();
            this.freeSlotNumberProvider = new FreeSlotNumberProvider(this.connection);
        }

        public long GetNextFreeSlot(SlotNumberSource usage)
        {
            // The usage value is passed straight to the provider, which alone decides the slot
            // number.
            if (this.freeSlotNumberProvider == null)
            {
                throw new NullReferenceException("not initialized (or disposed)");
            }

            return this.freeSlotNumberProvider.GetNextFreeSlot(usage);
        }

        /// <summary>
        /// Re-taking neighbouring slots
        /// </summary>
        public void GiveBackFreeSlots(IEnumerable<long> slots)
        {
            if (this.freeSlotNumberProvider == null)
            {
                throw new NullReferenceException("not initialized (or disposed)");
            }

            this.freeSlotNumberProvider.GiveBackFreeSlots(slots);
        }

        public void Dispose()
        {
            // The provider is disposed and set to null first, so later slot calls throw instead of
            // reaching a disposed provider.
            DisposableHelpers.DisposeAndSetNull(ref this.freeSlotNumberProvider);
            DisposableHelpers.DisposeExplicitly(this.connection);
            DisposableHelpers.DisposeExplicitly(this.PatternColl);
        }

        private void ContextOnSavingChanges(object sender, SavingChangesEventArgs e)
        {
            // Cast to accessible instance
            var context = (DoublePicsEntities)sender;

            //Dongle check AS EARLY AS POSSIBLE... (Till 27.06.2016 only at the collection scan process)
            var providerOrNull = LicenseInformation.Default;
            // Without default licence information, both the dongle check and the flush are
            // skipped.
            if (providerOrNull == null)
            {
                return;
            }

            ILicenseInformationProvider provider = providerOrNull.License;

            // Only a dongled licence whose dongle is absent raises this; the exception propagates
            // out of the save call.
            if (provider.IsDongled() && !provider.CheckDonglePresent())
            {
                // Throw some kind of EF exception!
                throw new DongleRemovedException($"{provider.DongleID}", "License dongle has been removed!") { Source = "DONGLE" };
            }

            // A missing collection or the skipSlotFlush option ends the handler right after the
            // licence check.
            if (this.PatternColl == null || this.skipSlotFlush)
            {
                //We are in a collection scan process
                return;
            }

            var stopwatch = Stopwatch.StartNew();

            // Start filling the database here,
            // fire and return
            var imagesAffected = context.ChangeTracker.Entries<ImageSlot>().Any(entry => entry.State == EntityState.Added || entry.State == EntityState.Modified);

            logger.Trace("imagesAffected -> {0} @ {1:n2} s", imagesAffected, stopwatch.Elapsed.TotalSeconds);

            // Only added or modified ImageSlot entries trigger a flush; deletions alone, or
            // changes to other entities, return here.
            if (!imagesAffected)
            {
                //Nothing to flush -> nothing to wait for!
                return;
            }

            // Flushing runs on the thread pool while the database write proceeds, and handlers
            // that are null are passed over.
            Task flushTask = Task.Run(() =>
            {
                foreach (var item in this.PatternColl.Patterns)
                {
                    // flush changes
                    item.Handler?.FlushPendingChanges();
                }
            });

            // Register continuation, waiting for database saving has finalized
            e.RegisterSaveDoneContinuation((success) =>
            {
                // Wait till all pattern handler have done they work!
                flushTask.Wait();
            });
        }

        private void ContextOnDisposed(object sender, EventArgs e)
        {
            // Cast to accessible instance
            var context = (DoublePicsEntities)sender;
            
            // Both handlers are removed so the disposed context no longer holds this object
            // through its events.
            context.SavingChanges -= this.ContextOnSavingChanges;
            context.Disposed -= this.ContextOnDisposed;
        }
    }
}
