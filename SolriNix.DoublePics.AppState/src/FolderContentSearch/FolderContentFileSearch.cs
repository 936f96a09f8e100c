/*
 * Holds the file-side filter of a folder-tree search: seven type and state flags plus three check
 * lists for hash sets, server imports and category values, with the category values also grouped
 * for display. The constructor wires app-state events so that the lists are rebuilt after a
 * reconnect, grow when app-state collections grow, and are rebuilt when categories reload.
 * Disconnect unhooks those collection handlers and empties the lists again. The flags and lists
 * feed four paths: filter expressions for the query, XML capture and restore, a text description,
 * and reset. Every setter goes through ChangePropertyWithReload, so restore and reset raise one
 * change per flag.
 */
namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
    using CorePatterns;
    using SolriNix.Common;
    using SolriNix.DoublePics.StoreModel;
    using JetBrains.Annotations;
    using NLog;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading;

    using INotifyPropertyChangedBase = System.ComponentModel.INotifyPropertyChanged;

    public partial class FolderContentFileSearch : FolderContentSearchWithConditions<FileConditions>
    {
        #region Fields
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private bool inclUnknown;

        private bool inclDATA;

        private bool inclImage;

        private bool inclMovie;

        private bool inclOK;

        private bool inclError;

        /// <summary>
        /// Saved as the "partial" attribute of the "states" element and shown as "[partial]" in the
        /// header text.
        /// </summary>
        private bool inclFDIP;

        #endregion Fields
        #region Constructors
        /// <summary>
        /// The try/finally makes DoReset run even when the null-owner branch returns early. The
        /// three check lists are created before that check, so DoReset always finds them in place.
        /// </summary>
        internal FolderContentFileSearch([NotNull] FolderTreeController owner) : base(owner)
        {
            try 
            {
                this.HashSets = new CheckList<FilterHashSet>(this);
                this.CategoryValues = new CategoryValueCheckList(this);
                this.ServerImports = new CheckList<FilterServerImport>(this);

                if (owner == null)
                {
                    return;
                }

                // A switch of the category check list's mode makes every group recompute its own
                // IsSelected from its values.
                this.CategoryValues.ModeChanged += (sender, args) =>
                {
                    foreach (var categoryGroup in this.Categories)
                    {
                        categoryGroup.InvalidateIsSelected();
                    }
                };

                var appState = owner.AppState;

                appState.CategoryController.CategoriesReloaded += this.CategoryControllerOnCategoriesReloaded;
                appState.CategoryController.CreatedAdHocCategoryValue += this.CategoryControllerOnCreatedAdHocCategoryValue;

                // Each reconnect rebuilds the lists from scratch on the synchronized task factory
                // and then subscribes to the app-state collections. Disconnect removes those
                // subscriptions, which keeps one handler per connection.
                appState.ReconnectComplete += (sender, args) =>
                {
                    appState.SynchronizedTaskFactory.StartNew(() =>
                    {
                        this.HashSets.Items.Clear();
                        foreach (var hs in appState.HashSets)
                        {
                            this.HashSets.Items.Add(new FilterHashSet(hs, this.HashSets));
                        }

                        ((INotifyCollectionChanged)appState.HashSets).CollectionChanged += this.HashSetsOnCollectionChanged;

                        // Without the server-connection feature, the method returns before the
                        // import list is touched or subscribed, so ServerImports keeps whatever it
                        // held.
                        if (!appState.FeatureSet.FeatureServerConnection)
                        {
                            return;
                        }

                        this.ServerImports.Items.Clear();

                        // The first fill is sorted by export name and then folder name. Exports
                        // added later through ServerExportsOnCollectionChanged are appended at the
                        // end.
                        foreach (
                            var serverExport in
                                appState.ServerExports.OrderBy(sei => sei.Export.Name).ThenBy(sei => sei.FolderName))
                        {
                            this.ServerImports.Items.Add(new FilterServerImport(serverExport, this.ServerImports));
                        }

                        ((INotifyCollectionChanged)appState.ServerExports).CollectionChanged += this.ServerExportsOnCollectionChanged;
                    });
                };
            }
            finally 
            {
                // Resets all seven flags to true and clears the list selections, so a new instance
                // starts with nothing filtered out.
                this.DoReset();
            }
        }

        #endregion Constructors
        #region Properties
        public bool InclUnknown
        {
            get { return this.inclUnknown; }
            set
            {
                // Passes the backing field by reference, the new value and a selector that names
                // the property. Every flag setter below follows the same pattern.
                this.ChangePropertyWithReload(ref this.inclUnknown, value, fcbs => fcbs.InclUnknown);
            }
        }

        public bool InclData
        {
            get { return this.inclDATA; }
            set
            {
                this.ChangePropertyWithReload(ref this.inclDATA, value, fcbs => fcbs.InclData);
            }
        }

        public bool InclImage
        {
            get { return this.inclImage; }
            set
            {
                this.ChangePropertyWithReload(ref this.inclImage, value, fcbs => fcbs.InclImage);
            }
        }

        public bool InclMovie
        {
            get { return this.inclMovie; }
            set
            {
                this.ChangePropertyWithReload(ref this.inclMovie, value, fcbs => fcbs.InclMovie);
            }
        }

        public bool InclError
        {
            get { return this.inclError; }
            set
            {
                this.ChangePropertyWithReload(ref this.inclError, value, fcbs => fcbs.InclError);
            }
        }

        public bool InclOK
        {
            get { return this.inclOK; }
            set
            {
                this.ChangePropertyWithReload(ref this.inclOK, value, fcbs => fcbs.InclOK);
            }
        }

        public bool InclFDIP
        {
            get { return this.inclFDIP; }
            set
            {
                this.ChangePropertyWithReload(ref this.inclFDIP, value, fcbs => fcbs.InclFDIP);
            }
        }

        public CheckList<FilterHashSet> HashSets { get; }

        /// <summary>
        /// Holds one display group per category that has at least one value. Each group's values
        /// are also held in CategoryValues, which rebuilds them together on a category reload.
        /// </summary>
        public ObservableCollection<FilterCategoryGroup> Categories { get; } = new ObservableCollection<FilterCategoryGroup>();

        public CategoryValueCheckList CategoryValues { get; }

        public CheckList<FilterServerImport> ServerImports { get; }

        #endregion Properties

        #region Methods



        /// <summary>
        /// The types and states elements are always written. A check list is written only while it
        /// is filtering, so a capture with no list filters holds just the two flag elements.
        /// XAttribute stores each bool as "true" or "false".
        /// </summary>
        protected override void CaptureState(System.Xml.Linq.XElement storage)
        {
            var typesElement = new System.Xml.Linq.XElement("types",
                new System.Xml.Linq.XAttribute("unknown", InclUnknown),
                new System.Xml.Linq.XAttribute("data", InclData),
                new System.Xml.Linq.XAttribute("image", InclImage),
                new System.Xml.Linq.XAttribute("movie", InclMovie));
            storage.Add(typesElement);

            var statesElement = new System.Xml.Linq.XElement("states",
                new System.Xml.Linq.XAttribute("ok", InclOK),
                new System.Xml.Linq.XAttribute("error", InclError),
                new System.Xml.Linq.XAttribute("partial", InclFDIP));
            storage.Add(statesElement);

            if (this.HashSets.IsFiltering)
            {
                var hashsetsElement = new System.Xml.Linq.XElement("hashsets");
                this.HashSets.CaptureState(hashsetsElement);
                storage.Add(hashsetsElement);
            }

            if (this.ServerImports.IsFiltering)
            {
                var importsElement = new System.Xml.Linq.XElement("imports");
                this.ServerImports.CaptureState(importsElement);
                storage.Add(importsElement);
            }

            if (this.CategoryValues.IsFiltering)
            {
                var categoriesElement = new System.Xml.Linq.XElement("categories");
                this.CategoryValues.CaptureState(categoriesElement);
                storage.Add(categoriesElement);
            }
        }

        protected override void ApplyCapturedState(System.Xml.Linq.XElement storage)
        {
            // The types and states elements must be present. A missing element throws
            // NullReferenceException, and a missing attribute makes the explicit bool conversion
            // throw ArgumentNullException.
            var typesElement = storage.Element("types");
            this.InclUnknown = (bool)typesElement.Attribute("unknown");
            this.InclData = (bool)typesElement.Attribute("data");
            this.InclImage = (bool)typesElement.Attribute("image");
            this.InclMovie = (bool)typesElement.Attribute("movie");

            var statesElement = storage.Element("states");
            this.InclOK = (bool)statesElement.Attribute("ok");
            this.InclError = (bool)statesElement.Attribute("error");
            this.InclFDIP = (bool)statesElement.Attribute("partial");

            // This element is missing whenever the capture found the list not filtering. The check
            // list then receives null as its storage element.
            var hashsetsElement = storage.Element("hashsets");
            this.HashSets.ApplyCapturedState(hashsetsElement);

            var importsElement = storage.Element("imports");
            this.ServerImports.ApplyCapturedState(importsElement);

            var categoriesElement = storage.Element("categories");
            this.CategoryValues.ApplyCapturedState(categoriesElement);
        }

        /// <summary>
        /// Yields the flag-based basic filter and the hash-set filter, each as a predicate over
        /// File alone.
        /// </summary>
        protected override IEnumerable<Expression<Func<File, bool>>> BuildFilterExpression()
        {
            yield return this.BuildBasicFilterExpression();
            yield return BuildHashSetFilterExpression();
        }

        /// <summary>
        /// Yields the base class's two-argument predicates first, then the category and
        /// server-import predicates, which also receive the entities context.
        /// </summary>
        protected override IEnumerable<Expression<Func<DoublePicsEntities, File, bool>>> BuildFilterExpression2()
        {
            foreach (var base2Expression in base.BuildFilterExpression2())
            {
                yield return base2Expression;
            }

            yield return BuildCategoryFilterExpression();
            yield return BuildServerImportFilterExpression();
        }

        /// <summary>
        /// Handlers are removed right away, but the lists are emptied through Post, so the clearing
        /// runs later on the app state's synchronization context. Without an owner nothing was
        /// hooked, so nothing is done.
        /// </summary>
        protected override void Disconnect()
        {
            var appState = this.Owner?.AppState;
            if (appState == null)
            {
                return;
            }
            INotifyCollectionChanged hashSets = appState.HashSets;
            if (hashSets != null)
            {
                hashSets.CollectionChanged -= this.HashSetsOnCollectionChanged;
            }

            appState.SynchronizationContext.Post(_ => this.HashSets.Items.Clear(), null);

            INotifyCollectionChanged serverExports = appState.ServerExports;
            if (serverExports != null)
            {
                serverExports.CollectionChanged -= this.ServerExportsOnCollectionChanged;
            }

            appState.SynchronizationContext.Post(_ => this.ServerImports.Items.Clear(), null);
        }

        /// <summary>
        /// Each flag adds its tag or an empty string, so unset flags leave gaps of spaces. With
        /// only image and OK set the line reads "**FILE** Types:   [IMAGE]  Stati: [OK]  " with the
        /// extra spaces.
        /// </summary>
        protected override void DescribeHeader(System.Text.StringBuilder sb)
        {
            sb.AppendFormatLine("**FILE** Types: {0} {1} {2} {3} Stati: {4} {5} {6}",
                this.InclUnknown ? "[unkn.]" : string.Empty,
                this.InclData ? "[DATA]" : string.Empty,
                this.InclImage ? "[IMAGE]" : string.Empty,
                this.InclMovie ? "[MOVIE]" : string.Empty,
                this.InclOK ? "[OK]" : string.Empty,
                this.InclError ? "[ERROR]" : string.Empty,
                this.InclFDIP ? "[partial]" : string.Empty);
        }

        protected override void DescribeDetails(System.Text.StringBuilder sb)
        {
            // Counts entries whose IsSelected holds any value, true or false, so excluded entries
            // are counted as well. A list with no such entries writes no line.
            var hashSetCount = this.HashSets.Items.Count(f => f.IsSelected != null);
            if (hashSetCount > 0)
            {
                sb.AppendFormatLine("HashSets: {0:n0}", hashSetCount);
            }

            var importCount = this.ServerImports.Items.Count(f => f.IsSelected != null);
            if (importCount > 0)
            {
                sb.AppendFormatLine("Server-Imports: {0:n0}", importCount);
            }

            var categoryCount = this.CategoryValues.Items.Count(f => f.IsSelected != null);
            if (categoryCount > 0)
            {
                sb.AppendFormatLine("Categories: {0:n0}", categoryCount);
            }
        }

        /// <summary>
        /// Each assignment goes through its setter, so a full reset raises seven property changes
        /// before the lists are reset and every category group is collapsed.
        /// </summary>
        protected override void DoReset()
        {
            this.InclUnknown = true;
            this.InclData = true;
            this.InclImage = true;
            this.InclMovie = true;
            this.InclOK = true;
            this.InclError = true;
            this.InclFDIP = true;
            this.HashSets.Reset();
            this.CategoryValues.Reset();
            this.ServerImports.Reset();
            foreach (var categoryGroup in this.Categories)
            {
                categoryGroup.IsExpanded = false;
            }
        }

        protected override bool ValidForLicense(FileConditions key)
        {
            // With no owner, app state or feature set, every condition is allowed.
            var feature = this.Owner?.AppState?.FeatureSet;
            if (feature == null)
            {
                return true;
            }

            switch (key)
            {
                // These three conditions need the server-connection feature, and the hash-tree
                // hash state needs the additional-hashes feature. Any other condition is always
                // allowed.
                case FileConditions.HasServerSearchResult:
                case FileConditions.UnconfirmedCategorization:
                case FileConditions.VirtualContainer:
                    return feature.FeatureServerConnection;
                case FileConditions.HashTreeHashState:
                    return feature.FeatureAdditionalHashes;
                default:
                    return true;
            }
        }
        #endregion Methods

        #region Event Handler

        /// <summary>
        /// Only additions are mirrored into the filter list. Remove, replace, move or reset on the
        /// app-state collection throws NotSupportedException.
        /// </summary>
        private void HashSetsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (HashSetInfo newHashSetInfo in e.NewItems)
                    {
                        this.HashSets.Items.Add(new FilterHashSet(newHashSetInfo, this.HashSets));
                    }
                    break;
                default:
                    throw new NotSupportedException("Unsupported Action: " + e.Action);
            }
        }

        private void CategoryControllerOnCategoriesReloaded(object sender, GenericObjectEventArgs<ICollection<CategoryInfo>> e)
        {
            // Before the lists are disposed, this saves every value that has a selection, keyed by
            // PrimaryKey, and the ids of the expanded categories. This lets the rebuilt lists keep
            // what the user chose.
            var selectionsMap = this.CategoryValues.Items.Where(fc => fc.IsSelected != null).ToDictionary(fc => fc.PrimaryKey, fc => fc.IsSelected);
            var expansionMap = new HashSet<long>(this.Categories.Where(fcg => fcg.IsExpanded).Select(fcg => fcg.DataObj.Category.CategoryId));

            this.Categories.DisposeAll();
            this.Categories.Clear();
            this.CategoryValues.Items.DisposeAll();
            this.CategoryValues.Items.Clear();

            // A null category list leaves both category lists empty and also empties the
            // server-import list before returning.
            if (e.Data == null)
            {
                this.ServerImports.Items.Clear();
                return;
            }

            foreach (var cat in e.Data)
            {
                // Categories without value statistics get no group and no check-list entries.
                if (cat.ValueStatistics.Count == 0)
                {
                    continue;
                }

                var categoryValues = new List<FilterCategoryValue>(cat.ValueStatistics.Count);

                foreach (var catVal in cat.ValueStatistics)
                {
                    // The saved selection is looked up by the value's CategoryValueId. For
                    // example, a value whose entry in the map was true comes back selected, and a
                    // value absent from the map gets the result of the failed lookup.
                    var filtCatVal = new FilterCategoryValue(catVal, this.CategoryValues, selectionsMap.TryGetValue(catVal.Target.CategoryValueId).Value);
                    this.CategoryValues.Items.Add(filtCatVal);
                    categoryValues.Add(filtCatVal);
                }

                var filtCat = new FilterCategoryGroup(cat, categoryValues);
                filtCat.IsExpanded = expansionMap.Contains(cat.Category.CategoryId);
                this.Categories.Add(filtCat);
            }
        }

        private void CategoryControllerOnCreatedAdHocCategoryValue(object sender, GenericObjectEventArgs<CategoryValueStat> e)
        {
            // SingleOrDefault throws if two groups match the same category. When no group matches,
            // the new value is ignored and added to neither list.
            var filtGroup = this.Categories.SingleOrDefault(fcg => fcg.DataObj.Category == e.Data.Target.Category);
            if (filtGroup == null)
            {
                return;
            }

            // A newly created value starts with no selection (null), so it does not change the
            // active filter.
            var filtValue = new FilterCategoryValue(e.Data, this.CategoryValues, null);
            this.CategoryValues.Items.Add(filtValue);
            filtGroup.AddItem(filtValue);
        }

        /// <summary>
        /// Mirrors the hash-set handler: new exports are appended unsorted, and any action other
        /// than Add throws NotSupportedException.
        /// </summary>
        private void ServerExportsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (ServerExportInfo newSwerverExportInfo in e.NewItems)
                    {
                        this.ServerImports.Items.Add(new FilterServerImport(newSwerverExportInfo, this.ServerImports));
                    }
                    break;
                default:
                    throw new NotSupportedException("Unsupported Action: " + e.Action);
            }
        }
        #endregion Event Handler
    }

}
