/*
 * Configures and launches image-comparison searches. Users pick one of the AvailablePatterns, and
 * each pattern offers the MEF-imported query optimizers that are valid for it.
 * CreateNewSearchGenerator clones that pattern's options, serializes them to XML and starts an
 * ImageBasedSearch whose StoredImageSearch entry goes to the top of ReloadableSearchResults.
 * Stored searches are read back through DeserializeStoredOptions and deleted through
 * DeleteStoredImageSearch on the database context accessor. SelectedPattern drives the derived
 * properties CanStart, UsesRepoSource and SelectedPatternOrSelf, so every change to it raises
 * their notifications; starting a search or disconnecting clears it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Xml;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.Optimizers;
using SolriNix.DoublePics.AppState.Search.ResultGenerators;
using SolriNix.DoublePics.AppState.Search.Storage;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools;
using SolriNix.EF.Tools46;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.AppState.Search.Preparation
{
    /// <summary>
    /// Exported through the nested LocalSearchExportAttribute, which tags this setup for the
    /// ImageComparison operation mode with image results.
    /// </summary>
    [ImageBasedSearchSetup.LocalSearchExport]
    [CLSCompliant(false)]
    public sealed partial class ImageBasedSearchSetup : SearchSetupBase
    {
        #region fixed fields

        /// <summary>
        /// Translated once when the type is initialized and shared with the export attribute's
        /// Description, so both report the same text.
        /// </summary>
        private static readonly string TypeDescription = Message.DescImageSearchSetup.Translate();

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion


        #region cons/destruct

        public ImageBasedSearchSetup()
        {
            this.AvailablePatterns = new ObservableCollection<GenericPatternController>();
            // AvailablePatternsAndSelf is computed from this collection, so every add, remove or
            // clear must raise its notification for bound views to refresh.
            this.AvailablePatterns.CollectionChanged += delegate { this.OnPropertyChanged(ibs => ibs.AvailablePatternsAndSelf); };
            // Both false-positive skip options start enabled, while same-file comparison and
            // MD5-equal skipping start disabled.
            this.SkipFalsePositiveMistakes = SkipFalsePositiveSeries = true;
        }

        #endregion

        #region fields

        /// <summary>
        /// Null means no pattern is chosen; CanStart then reports false and SelectedPatternOrSelf
        /// falls back to this setup.
        /// </summary>
        private GenericPatternController selectedPattern; // explicitly null-able
        private IEnumerable<IImageSearchQueryOptimizer> allOptimizers;

        #endregion


        #region fixed properties

        public GenericPatternController SelectedPattern
        {
            get { return this.selectedPattern; }
            set
            {
                // Every derived property below reads selectedPattern, so all of them are
                // re-announced after the field is assigned, even when the new value equals the old
                // one.
                this.ChangeAndNotify(ref this.selectedPattern, value, ibs => ibs.SelectedPattern, true);
                this.OnPropertyChanged(ibs => ibs.SelectedPatternOrSelf);
                this.OnPropertyChanged(ibs => ibs.CanStart);
                this.OnPropertyChanged(ibs => ibs.UsesRepoSource);
                this.OnPropertyChanged(SelectedModeBaseProp);
            }
        }

        /// <summary>
        /// Filled by MEF composition with every exported IImageSearchQueryOptimizer.
        /// </summary>
        [ImportMany]
        internal IEnumerable<IImageSearchQueryOptimizer> AllOptimizers
        {
            get { return this.allOptimizers; }
            [UsedImplicitly]
            set { this.allOptimizers = value; }
        }

        public bool SkipFalsePositiveMistakes { get; set; }
        public bool SkipFalsePositiveSeries { get; set; }
        public bool CompareImagesInSameFile { get; set; }
        public bool SkipMd5EqualFiles { get; set; }

        public override string TitleForTab
        {
            get { return Message.TabHeaderImageBasedSearch.Translate(); }
        }
        public override string Description
        {
            get { return TypeDescription; }
        }

        public override object SelectedModeBase
        {
            get { return this.SelectedPattern; }
        }

        public override bool CanStart
        {
            get { return this.SelectedPattern != null; }
        }

        /// <summary>
        /// True when a pattern is selected and it either uses no optimizer or its optimizer's
        /// RepoMode is anything other than MustEqualScan; with no selection this yields false.
        /// </summary>
        public override bool UsesRepoSource
        {
            get
            {
                return this.SelectedPattern != null
                    && (this.SelectedPattern.SelectedQueryOptimizer == NoOptimizer.Singleton
                        || (this.SelectedPattern.SelectedQueryOptimizer.RepoMode != OptimizerRepoMode.MustEqualScan));
            }
        }

        public override bool CanStoreAndReloadToDb
        {
            get { return true; }
        }

        #endregion




        #region variable properties

        public ObservableCollection<GenericPatternController> AvailablePatterns { get; }

        /// <summary>
        /// Lists the patterns followed by this setup itself, so the setup appears as one more
        /// help-context entry after them.
        /// </summary>
        public IEnumerable<IHelpContextProvider> AvailablePatternsAndSelf
        {
            get { return this.AvailablePatterns.ConcatItem<IHelpContextProvider>(this); }
        }

        /// <summary>
        /// Returns this setup when no pattern is selected. Assigning anything that is not a
        /// GenericPatternController, including this setup, clears SelectedPattern.
        /// </summary>
        public object SelectedPatternOrSelf
        {
            get { return this.selectedPattern ?? ((object) this); }
            set { this.SelectedPattern = value as GenericPatternController; }
        }

        #endregion


        /// <summary>
        /// Returns null for a null pattern; otherwise returns the imported optimizers the pattern
        /// accepts through IsValidFor, ordered by DisplayName. The sequence is lazy and is
        /// evaluated against AllOptimizers on each enumeration.
        /// </summary>
        internal IEnumerable<IImageSearchQueryOptimizer> GetOptimizersForPattern(GenericPatternController pattern)
        {
            if (pattern == null)
            {
                return null;
            }

            return this.AllOptimizers.Where(pattern.IsValidFor)
                .OrderBy(isqo => isqo.DisplayName);
        }

        /// <summary>
        /// Deletes a stored search synchronously on the context thread, then drops its entry from
        /// ReloadableSearchResults.
        /// </summary>
        internal void DeleteStoredImageSearch(StoredImageSearch sis)
        {
            ImageSearch search = sis.Storage;
            this.Controller.AppState.ContextAccessor.ExecuteAgainstContext(
                DbMessage.WorkDeleteStoredResult2.Translate2FS(search.Description),
                delegate(ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext ctx)
                {
                    DoublePicsEntities ent = ctx.DB;
                    // Flushes pending changes before the transaction begins, so only the deletion
                    // below runs inside it.
                    ent.SaveChanges();
                    long searchId = search.SearchId;

                    using (DbContextTransaction transaction = ctx.DB.Database.BeginTransaction())
                    {
                        var sw = Stopwatch.StartNew();
                        // Group rows are removed with one SQL DELETE instead of being loaded as
                        // entities; searchId is passed as a parameter through the {0} placeholder.
                        int removedGroups = ent.Database.ExecuteSqlCommand(
                            "DELETE FROM [ImageSearchGroups] WHERE [SearchId]={0}", searchId);
                        logger.Debug("deleted {0} rows from ImageSearchGroup in {1:n1}s", removedGroups, sw.Elapsed.TotalSeconds);
                        // Rows still tracked from a run in this session are gone now: detach them so SaveChanges skips them.
                        ent.Detach(ent.ChangeTracker.Entries<ImageSearchGroup>().Where(e => e.Entity.SearchId == searchId).Select(e => e.Entity).ToList(), sw);

                        ent.ImageSearches.Remove(search);
                        var objectContext = ((IObjectContextAdapter) ent).ObjectContext;
                        // SaveOptions.None writes the search deletion inside the open transaction
                        // but leaves the change tracker untouched, so if Commit throws, the change
                        // stays pending rather than being marked as done.
                        objectContext.SaveChanges(SaveOptions.None);

                        transaction.Commit();
                        // Tracked changes are accepted only after the commit has succeeded.
                        objectContext.AcceptAllChanges();
                        ent.SaveChanges();
                    }
                }, AsyncMode.AlwaysSync, DispatcherPriority.ContextIdle);

            this.ReloadableSearchResults.Remove(sis);
        }

        internal void NotifyPatternChangedOptimizer(GenericPatternController caller)
        {
            // Only the selected pattern affects UsesRepoSource, so optimizer changes reported by
            // any other pattern are ignored.
            if (!ReferenceEquals(caller, this.SelectedPattern))
            {
                return;
            }

            this.OnPropertyChanged(ibs => ibs.UsesRepoSource);
        }

        /// <summary>
        /// Reads OptionsXml as a StoredOptions with a serializer built for this setup. On any
        /// failure it logs a warning and rereads the XML with a bare CompareOptionsBase root and
        /// the same known types. That result is wrapped in a new StoredOptions, whose Options is
        /// null if the second read also fails.
        /// </summary>
        internal StoredOptions DeserializeStoredOptions(ImageSearch search)
        {
            var serializer = StoredOptions.CreateSerializer(this);
            try
            {
                using (var stringReader = new StringReader(search.OptionsXml))
                using (XmlReader reader = XmlReader.Create(stringReader))
                {
                    return (StoredOptions) serializer.ReadObject(reader);
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "saved OptionsXml not deserializable.");
                return new StoredOptions
                {
                    Options = TryOldStoredOptionsDeserialization(search.OptionsXml, serializer.KnownTypes)
                };
            }
        }

        #region MEF data structure

        /// <summary>
        /// MEF export metadata that registers the setup under the ImageComparison operation mode
        /// (cast to long), with image results and the CockpitImageComparison key, and reports the
        /// shared translated description.
        /// </summary>
        private sealed class LocalSearchExportAttribute : SearchExportAttribute
        {
            public LocalSearchExportAttribute()
                : base((int) SearchOperationMode.ImageComparison, SearchResultMode.Images, "CockpitImageComparison")
            { }

            public override string Description
            {
                get { return TypeDescription; }
            }
        }

        #endregion



        #region API for the inner world

        protected internal override void Disconnect()
        {
            base.Disconnect();
            // Clearing raises the AvailablePatternsAndSelf notification through the constructor's
            // handler; the selection is cleared afterwards so the derived properties settle on the
            // empty state.
            this.AvailablePatterns.Clear();
            this.SelectedPattern = null;
        }

        #endregion

        #region API for outer world

        /// <summary>
        /// Requires SelectedPattern to be non-null, as CanStart reports. The run uses a clone taken
        /// from the selected pattern, and that one clonedOptions object is serialized to XML and
        /// handed, with that XML, to both the result run and the StoredImageSearch, so the running
        /// search and its stored record describe the same options.
        /// </summary>
        protected override ResultGenerator CreateNewSearchGenerator(out SearchBase target)
        {
            var search = new ImageBasedSearch(this.Controller, this.Metadata);

            var clonedOptions = new StoredOptions(this.SelectedPattern.CreateCloneForIndependentSearchRun());
            var newSerializer = StoredOptions.CreateSerializer(this);
            var builder = new StringBuilder();
            // The writer must be disposed before the builder is read, because XmlWriter buffers
            // its output until it is flushed.
            using (var writer = XmlWriter.Create(builder))
            {
                newSerializer.WriteObject(writer, clonedOptions);
            }
            string xml = builder.ToString();

            var storedSearch = new StoredImageSearch(null, this, clonedOptions)
            {
                RunningSearch = search
            };
            var resultGen = new ImageSearchResultRun(search, this, clonedOptions, xml, storedSearch);
            // Inserted at index 0 so the newest search comes first in the reloadable list.
            this.ReloadableSearchResults.Insert(0, storedSearch);
            target = search;
            return resultGen;
        }

        protected override void OnSearchStarted(SearchBase search, Task task)
        {
            base.OnSearchStarted(search, task);
            // Clearing the selection through SelectedPatternOrSelf sets SelectedPattern to null,
            // so CanStart stays false until a new pattern is chosen.
            this.SelectedPatternOrSelf = null;
        }

        #endregion



        #region static helpers

        /// <summary>
        /// Returns null instead of throwing when the XML cannot be read as a CompareOptionsBase
        /// either; the caller then gets a StoredOptions whose Options is null.
        /// </summary>
        private static CompareOptionsBase TryOldStoredOptionsDeserialization(string optionsXml, IEnumerable<Type> knownTypes)
        {
            var serializer = new DataContractSerializer(typeof(CompareOptionsBase), knownTypes);
            try
            {
                using (StringReader stringReader = new StringReader(optionsXml))
                using (XmlReader reader = XmlReader.Create(stringReader))
                {
                    return (CompareOptionsBase)serializer.ReadObject(reader);
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "(compatibility mode) saved OptionsXml not deserializable.");
                return null;
            }
        }

        #endregion
    }
}
