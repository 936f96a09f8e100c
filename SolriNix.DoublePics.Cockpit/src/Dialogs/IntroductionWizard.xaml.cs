/*
 * Drives the guided introduction. A context object builds five steps, and each step has a check
 * that reads live application state to decide whether that step is done. Application and
 * folder-tree events mark the matching steps stale. Each stale step is re-evaluated later on the
 * window's dispatcher, which raises its IsDone change and lets the context pull the wizard back to
 * an earlier unfinished step. The window's page handlers switch the main window to the part each
 * page explains and move the wizard next to it. The XAML binds the wizard's SelectedPage two-way
 * to the context and binds each step page's DataContext to Steps[0] through Steps[4], which is how
 * a page finds its step.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ActiproSoftware.Windows.Controls.Wizard;
using SolriNix.Common;
using SolriNix.DoublePics.AppState;
using SolriNix.DoublePics.AppState.Scan;
using SolriNix.DoublePics.AppState.Search;
using SolriNix.DoublePics.AppState.Search.Preparation;
using SolriNix.DoublePics.Cockpit.ToolClasses;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.DoublePics.Cockpit.Dialogs
{
        /// <summary>
        /// Sits between the wizard window and AppState: it owns the steps, the current-step
        /// tracking and every event subscription, and it drops those subscriptions again when the
        /// window closes.
        /// </summary>
        internal class IntroductionWizardContext:PureNotifyPropertyChangedBase
            {
                private static readonly Logger logger = LogManager.GetCurrentClassLogger();
                [NotNull]
                private readonly IntroductionWizard window;
                [NotNull]
                private readonly IntroductionWizardStep stepDB;
                [NotNull]
                private readonly IntroductionWizardStep stepSCAN;
                [NotNull]
                private readonly IntroductionWizardStep stepMANAGE;
                [NotNull]
                private readonly IntroductionWizardStep stepSEARCH;
                [NotNull]
                private readonly IntroductionWizardStep stepDEDUPE;

                public IntroductionWizardContext([NotNull]SolriNix.DoublePics.AppState.AppState appState,[NotNull] IntroductionWizard window)
                    {
                        this.window = window;
                        AppState = appState;

                        // Single throws unless exactly one image-based provider is registered; its
                        // result list feeds both the deduplication check and the change event
                        // subscribed below.
                        var imageSearch = appState.SearchPreparation.AllSearchProviders.Single(p => p.Metadata.Mode == SearchResultMode.ImageBased);

                        // The bool argument is Blocks. The DB, scan and dedupe steps block, so
                        // while unfinished they pull the wizard back to them; the manage and
                        // filter steps do that only while demo data is in use.
                        stepDB = new IntroductionWizardStep (this,IntroductionWizardState.DatabaseSetup, true, 
                            () => appState.IsConnected);
                        stepSCAN = new IntroductionWizardStep (this, IntroductionWizardState.ScanConfigurationAndStart, true, 
                            () => appState.FolderTreeController.CurrentSnapshot?.IsEmpty == false);
                        stepMANAGE = new IntroductionWizardStep (this, IntroductionWizardState.ManageFlaggedFiles, false, 
                            () => appState.FolderTreeController.SelectedFolder?.IsEntireDb == false && appState.FlaggedFilesCount > 0);
                        stepSEARCH = new IntroductionWizardStep (this, IntroductionWizardState.LocateAndChangeFilters, false, 
                            () => appState.FolderTreeController.FolderContentSearchResult?.IsFiltered ?? false);
                        stepDEDUPE = new IntroductionWizardStep (this, IntroductionWizardState.Deduplication, true, 
                            () => imageSearch.ReloadableSearchResults.Count > 0);


                        // Computed once, at construction: if there is no non-empty snapshot or
                        // there are no image search results, the whole session runs with demo
                        // data, which also makes the non-blocking steps pull the wizard back.
                        appState.IntroductionWizardUsesDemoData = !stepSCAN.IsDone || !stepDEDUPE.IsDone;
                        // The order must match the XAML indexes Steps[0] to Steps[4].
                        Steps = new[] {stepDB, stepSCAN,stepMANAGE,stepSEARCH,stepDEDUPE};

                        // The closed handler is the only place where the subscriptions below are
                        // removed again.
                        window.Closed += WizardWindowClosed;

                        AppState.PropertyChanged += AppStateOnPropertyChanged;
                        AppState.FolderTreeController.Reloaded += FolderTreeControllerOnReloaded;
                        AppState.FolderTreeController.PropertyChanged += FolderTreeControllerOnPropertyChanged;
                        imageSearch.ReloadableSearchResults.CollectionChanged += ReloadableSearchResultsOnCollectionChanged;
                    }

                [NotNull] public SolriNix.DoublePics.AppState.AppState AppState { get; }
                [NotNull, ItemNotNull] public IntroductionWizardStep[] Steps { get; }

                /// <summary>
                /// Null while the Welcome or Finish page is shown, because those pages inherit this
                /// context as DataContext instead of a step.
                /// </summary>
                [CanBeNull]
                public IntroductionWizardStep CurrentStep
                    {
                        get { return currentStep; }
                        private set
                        {
                            this.ChangeAndNotify(ref currentStep, value, iw => iw.CurrentStep);
                            // Setting IsCurrent on every step also queues a done-recheck for each
                            // of them, so every page change re-evaluates all five steps.
                            foreach(var s in Steps) s.IsCurrent= s==value;
                            // Publishes the step to AppState, or None when no step page is shown.
                            AppState.IntroductionWizardState = value?.Step ?? IntroductionWizardState.None;
                        }
                    }
                private IntroductionWizardStep currentStep;

                /// <summary>
                /// Bound two-way to the wizard's SelectedPage; the current step is taken from the
                /// page's DataContext.
                /// </summary>
                [CanBeNull]
                public WizardPage SelectedPage
                    {
                        get { return selectedPage; }
                        set
                        {
                            this.ChangeAndNotify(ref selectedPage, value, iw => iw.SelectedPage);
                            CurrentStep =value?.DataContext as IntroductionWizardStep;
                            logger.Trace("changed SelectedPage to '{0}'; Step: #{1}",value,CurrentStep?.Step.ToString()??"~");
                        }
                    }
                private WizardPage selectedPage;

                internal Dispatcher Dispatcher => window.Dispatcher;

                /// <summary>
                /// Jumps to the first page before the selected one whose
                /// step is unfinished and either blocks or runs on demo data. For example, with
                /// Dedupe selected and the database disconnected, the DB page is chosen. Pages
                /// after the selected one are never considered, and if nothing qualifies the
                /// selection stays.
                /// </summary>
                internal void SelectFirstNonskippablePage()
                    {
                        var wizard = window.wizard;
            
                        WizardPage nextPage = wizard.SelectedPage;
                        // TakeWhile stops at the selected page; if no page is selected, all pages
                        // are scanned.
                        nextPage =
                            wizard.Items.OfType<WizardPage>()
                                .TakeWhile(wp => wp!=nextPage)
                                .FirstOrDefault(wp =>
                                {
                                    var wizardStep = wp.DataContext as IntroductionWizardStep;
                                    if (wizardStep == null) return false;
                                    return !wizardStep.IsDone && (wizardStep.Blocks || AppState.IntroductionWizardUsesDemoData);
                                });
                        if (nextPage == null) return;

                        window.CenterWindow();
                        wizard.SelectedPage = nextPage;
                    }

                private void WizardWindowClosed(object sender, EventArgs e)
                    {
                        AppState.IntroductionWizardState = IntroductionWizardState.None;
                        window.Closed -= WizardWindowClosed;
                        // The provider is looked up again because the constructor kept it only as
                        // a local variable.
                        var imageSearch = AppState.SearchPreparation.AllSearchProviders.Single(p => p.Metadata.Mode == SearchResultMode.ImageBased);
                        AppState.PropertyChanged -= AppStateOnPropertyChanged;
                        AppState.FolderTreeController.Reloaded -= FolderTreeControllerOnReloaded;
                        AppState.FolderTreeController.PropertyChanged -= FolderTreeControllerOnPropertyChanged;
                        imageSearch.ReloadableSearchResults.CollectionChanged -= ReloadableSearchResultsOnCollectionChanged;
                        // Clears the array entries so the steps and their check closures are no
                        // longer reachable through this context; the array itself stays referenced
                        // by Steps.
                        for (var i = 0; i < Steps.Length; ++i) Steps[i] = null;
                        // Detaches the XAML bindings from this context.
                        window.DataContext = null;
                    }

                private void ReloadableSearchResultsOnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                    {
                        stepDEDUPE.InvalidateIsDone();
                    }

                /// <summary>
                /// Maps folder-tree property names to the steps whose checks depend on them; other
                /// properties are ignored.
                /// </summary>
                private void FolderTreeControllerOnPropertyChanged(object sender, PropertyChangedEventArgs e)
                    {
                        switch (e.PropertyName)
                        {
                            case nameof(AppState.FolderTreeController.CurrentSnapshot):
                                stepSCAN.InvalidateIsDone();
                                break;
                            case nameof(AppState.FolderTreeController.FolderContentSearchResult):
                                stepMANAGE.InvalidateIsDone();
                                stepSEARCH.InvalidateIsDone();
                                break;
                        }
                    }

                /// <summary>
                /// A reload can leave the snapshot empty or non-empty, so the scan step is
                /// rechecked.
                /// </summary>
                private void FolderTreeControllerOnReloaded(object sender, GenericObjectEventArgs<FolderTreeSnapshot> e)
                {
                        stepSCAN.InvalidateIsDone();
                    }

                /// <summary>
                /// Only connection and flagged-count changes matter here; other AppState properties
                /// are ignored.
                /// </summary>
                private void AppStateOnPropertyChanged(object sender, PropertyChangedEventArgs e)
                    {
                        switch (e.PropertyName)
                        {
                            case nameof(SolriNix.DoublePics.AppState.AppState.IsConnected):
                                stepDB.InvalidateIsDone();
                                break;
                            case nameof(SolriNix.DoublePics.AppState.AppState.FlaggedFilesCount):
                                stepMANAGE.InvalidateIsDone();
                                break;
                        }
                    }
            }

        /// <summary>
        /// One wizard step: a state value, a blocking flag and a done check that is evaluated on
        /// demand.
        /// </summary>
        internal class IntroductionWizardStep : PureNotifyPropertyChangedBase
            {
                 /// <summary>
                 /// Reads live AppState each time IsDone is read; the result is never cached.
                 /// </summary>
                 [NotNull] private readonly Func<bool> doneCheck;
                 private bool isCurrent;

                public IntroductionWizardStep([NotNull]IntroductionWizardContext context,IntroductionWizardState step, bool blocks, [NotNull]Func<bool> doneCheck)
                    {
                        Blocks = blocks;
                        this.doneCheck = doneCheck;
                        Context = context;
                        Step = step;
                    }

                public IntroductionWizardContext Context { get; }

                public IntroductionWizardState Step { get; }

                public int Number => (int) Step;

                /// <summary>
                /// Evaluated on every read. The change notification only tells bindings to read it
                /// again; a null check yields false.
                /// </summary>
                public bool IsDone => doneCheck?.Invoke() ?? false;

                public bool IsCurrent
                    {
                        get { return isCurrent; }
                        // Called for each step whenever CurrentStep is set, and always queues a
                        // recheck, even when the value did not change.
                        [UsedImplicitly]internal set
                        {
                            this.ChangeAndNotify(ref isCurrent, value, iws => iws.IsCurrent);
                            InvalidateIsDone();
                            
                        }
                    }

                /// <summary>
                /// The default is true, but the constructor always overwrites it.
                /// </summary>
                internal bool Blocks { get; }=true;

                /// <summary>
                /// Deferred with InvokeAsync, so the recheck and any page jump run later on the
                /// window's dispatcher rather than inside the event that triggered them; each call
                /// queues its own recheck.
                /// </summary>
                internal void InvalidateIsDone()
                    {
                        Context.Dispatcher.InvokeAsync(DoInvalidateIsDone);
                    }

                /// <summary>
                /// First tells bindings to re-read IsDone, then lets the context jump back to an
                /// earlier unfinished page.
                /// </summary>
                private void DoInvalidateIsDone()
                    {
                        this.OnPropertyChanged(iws => iws.IsDone);
                        Context.SelectFirstNonskippablePage();

                    }
            }

    /// <summary>
    /// Interaction logic for IntroductionWizard.xaml
    /// </summary>
    public partial class IntroductionWizard
    {
        /// <summary>
        /// Holds the event subscriptions, and is the window's DataContext until the window closes.
        /// </summary>
        [NotNull]
        private readonly IntroductionWizardContext context;

        /// <summary>
        /// Throws before building any UI if no AppState exists. The context is created after
        /// InitializeComponent because it needs the named wizard element, and the XAML bindings
        /// resolve against it once it becomes the DataContext.
        /// </summary>
        public IntroductionWizard()
        {
            var state = App.State;
            if (state == null) throw new NullReferenceException("AppState is null!");
            InitializeComponent();
            DataContext = context = new IntroductionWizardContext(state,this);
        }

        internal void CenterWindow()
            {
                CenterWindow(0.5,0.5);
            }

        /// <summary>
        /// If the window closes while the DB page is selected, the unselect handler is run here so
        /// the starter margin and the window position are restored; its arguments are unused, hence
        /// the nulls.
        /// </summary>
        protected override void OnClosed(EventArgs e)
            {
                if (wizard.SelectedPage == pageDB) 
                    PageDB_OnUnselected(null, null);
                base.OnClosed(e);
            }

        /// <summary>
        /// Places the wizard at a fraction of the free space over the main window: left = main's
        /// screen X + (main width − wizard width) × xoffset. For example, with main 1200 wide,
        /// wizard 520 and xoffset 0.9, the wizard sits 612 px from main's left edge. Does nothing
        /// until main is loaded, and any exception during placement is swallowed.
        /// </summary>
        private void CenterWindow(double xoffset, double yoffset)
            {
                var main = MainWindow.Singleton;
                if (!main.IsLoaded) return;

                try
                {
                    var pt = main.PointToScreen(new Point(0, 0));
                    this.AnimateToValue(LeftProperty, (main.ActualWidth - ActualWidth) * xoffset + pt.X);
                    this.AnimateToValue(TopProperty, (main.ActualHeight - ActualHeight) * yoffset + pt.Y);
                }
                catch
                {
                    // yep, let this silently fail during animation
                }
            }

        private void PageWelcome_OnSelected(object sender, WizardSelectedPageChangeEventArgs e)
        {
        }

        private void PageDB_OnSelected(object sender, WizardSelectedPageChangeEventArgs e)
            {
                var main = MainWindow.Singleton;
                main.partOverview.Activate(true);

                // CurrentStep is dereferenced without a check, so it must already be the DB step
                // when this handler fires.
                if (!context.CurrentStep.IsDone)
                {
            
                    var starter = main.starterHelper;
                    // Grows the starter's right and bottom margins by the wizard's size (the
                    // bottom minus the starter's own height) over 0.33 s, making room beside it.
                    var anim = new ThicknessAnimation(new Thickness(10, 10, 10+ActualWidth, 10+ActualHeight-starter.ActualHeight), TimeSpan.FromSeconds(0.33)) 
                        {EasingFunction = new CubicEase() {EasingMode = EasingMode.EaseOut}};
                    // When the margin animation ends, the wizard is moved 5 px right of the
                    // starter's top-right corner; this is skipped if the starter was unloaded in
                    // the meantime.
                    anim.Completed+= (o, args) =>
                    {
                        if (!starter.IsLoaded) return;

                        try
                        {
                            var pt = starter.PointToScreen(new Point(starter.ActualWidth, 0));
                            this.AnimateToValue(LeftProperty, pt.X + 5);
                            this.AnimateToValue(TopProperty, pt.Y);
                        }
                        catch
                        {
                            // yep, let this silently fail during animation
                        }
                    };
                    starter.BeginAnimation(FrameworkElement.MarginProperty, anim);
                }
                else
                {
                    CenterWindow();
                }

                // The File menu is opened whether or not the step is done.
                main.fileMenuItem.IsSubmenuOpen = true;

            }

        private void PageDB_OnUnselected(object sender, WizardSelectedPageChangeEventArgs e)
            {
                // Returns the starter's margin to 10 on every side with an elastic ease, undoing
                // the enlargement made on selection.
                var anim = new ThicknessAnimation(new Thickness(10), TimeSpan.FromSeconds(0.333))
                    {
                        EasingFunction = new ElasticEase(),
                    };
                MainWindow.Singleton.starterHelper.BeginAnimation(FrameworkElement.MarginProperty, anim);
                CenterWindow();
            }

        private void PageScan_OnSelected(object sender, WizardSelectedPageChangeEventArgs e)
            {
                MainWindow.Singleton.partScan.Activate(true);
                // Done scan items are removed on every visit to this page.
                context.AppState.ScanState.RemoveDoneScanItems();

                if (!context.CurrentStep.IsDone)
                {
                    // While the step is unfinished, the wizard is placed 90% across and 40% down
                    // the free space instead of centred.
                    CenterWindow(0.9, 0.4);
                }
                else
                {
                    CenterWindow();
                }
            }

        private void PageScan_OnUnselected(object sender, WizardSelectedPageChangeEventArgs e)
            {
                CenterWindow();
            }

        private void PageManage_OnSelected(object sender, WizardSelectedPageChangeEventArgs e)
            {
                MainWindow.Singleton.partOverview.ActivateFolderTree(true);
                // Clears any active filter first; because the filter step counts as done only
                // while a filter is active, visiting this page makes that step unfinished again.
                if (context.AppState.FolderTreeController.FolderContentSearchResult?.IsFiltered??false)
                    context.AppState.FolderTreeController.ResetFolderContentSearchFilters(true);
                // Horizontally centred at the bottom of the main window.
                CenterWindow(0.5, 0.9);
            }

        private void PageSearch_OnSelected(object sender, WizardSelectedPageChangeEventArgs e)
            {
                MainWindow.Singleton.partOverview.ActivateFolderFilter(true);
                CenterWindow(0.5, 0.9);
            }

        private void PageDedupe_OnSelected(object sender, WizardSelectedPageChangeEventArgs e)
            {
                MainWindow.Singleton.partSearchPreparation.Activate(true);
                var setups = context.AppState.SearchPreparation;
                // OfType plus Single throws unless exactly one ImageBasedSearchSetup exists, and
                // First throws if that setup has no patterns.
                var imageSearch =
                    setups.AllSearchProviders.OfType<ImageBasedSearchSetup>()
                        .Single();
                setups.SelectedSearchProvider = imageSearch;
                imageSearch.SelectedPattern =imageSearch.AvailablePatterns.First();


                CenterWindow(0.75, 0.5);
            }

        private void PageFinish_OnSelected(object sender, WizardSelectedPageChangeEventArgs e)
            {
                CenterWindow();
            }

        // xaml event hook
        private void SetHyperlinksToHelpTopicCommands(object sender, EventArgs e)
            {
                foreach (var link in ((TextBlock) sender).Inlines.OfType<Hyperlink>())
                {
                    link.Click += ShowHelp;
                }
            }

        private void ShowHelp(object sender, RoutedEventArgs routedEventArgs)
            {
                // Uses the selected page as the command target, so the routed Help command starts
                // from that page.
                ApplicationCommands.Help.Execute(null, wizard.SelectedPage);
            }
    }
}
