/*
 * Hosts the main window that ties the docking layout, the database connection lifecycle, licence
 * gating and the routed command handlers to the shared application state, and serves that state as
 * its user-feedback channel for dialogs, message boxes and new document windows. Modal dialogs
 * pass through one helper that blurs the window and tracks the innermost modal window, so nested
 * dialogs get the right owner. Recursive folder commands share one precheck, run their work inside
 * progress windows and reload the folder tree when anything may have changed. Document windows are
 * added through one method that copies this window's command bindings into them. Database-specific
 * documents are closed whenever the database disconnects. The dock layout is captured at
 * construction as a factory default, restored from the saved options, and written back when the
 * window closes.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data.Entity;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ActiproSoftware.Windows;
using ActiproSoftware.Windows.Controls.Docking;
using ActiproSoftware.Windows.Controls.Docking.Serialization;
using SolriNix.Basal;
using SolriNix.Common;
using SolriNix.XMLDsig;
using SolriNix.DoublePics.AppState;
using SolriNix.DoublePics.AppState.Overview;
using SolriNix.DoublePics.AppState.Search;
using SolriNix.DoublePics.AppState.Search.Preparation;
using SolriNix.DoublePics.AppState.Search.Results;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.DoublePics.CS;
using SolriNix.DoublePics.Cockpit.Dialogs;
using SolriNix.DoublePics.Cockpit.MainWindowParts;
using SolriNix.DoublePics.Cockpit.Properties;
using SolriNix.DoublePics.Cockpit.SpecialViewModels;
using SolriNix.DoublePics.ForensicReports;
using SolriNix.DoublePics.ForensicReports.SearchResult;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.Cockpit.ToolClasses;
using SolriNix.DoublePics.StoreModel;
using SolriNix.VirtualFileSystem;
using SolriNix.VirtualFileSystem.Interop.AlphaFS;
using SolriNix.WPF.CommonWindows;
using SolriNix.WPF.Controls;
using SolriNix.WPF.Interop.Xceed.Grid;
using SolriNix.EF.Tools;
using SolriNix.EF.Tools.SpecializedExtensions;
using Microsoft.Win32;
using JetBrains.Annotations;
using NLog;
using Ookii.Dialogs.Wpf;
using Xceed.FileSystem;
using File = SolriNix.DoublePics.StoreModel.File;
using FileMode = System.IO.FileMode;
using LicenseManagerWindow = SolriNix.WPF.CommonWindows.LicenseManagerWindow;
#pragma warning disable 1591

namespace SolriNix.DoublePics.Cockpit
{
    public partial class MainWindow : IUserFeedback
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #region static - Singleton etc

        /// <summary>
        /// Static field initializers run before this body, so ModalEffect already exists here.
        /// Freezing the shared blur makes it read-only and usable across threads, so the one
        /// instance can be assigned to the window again and again without any holder changing it.
        /// </summary>
        static MainWindow()
        {
            ModalEffect.Freeze();
        }

        /// <summary>
        /// Default folder for new databases and the start folder of the open-database dialog, under
        /// the user's documents folder; the constructor sets it.
        /// </summary>
        private readonly string initialDbDirectory;
        /// <summary>
        /// Second default folder, under local application data; it is used only as an extra custom
        /// place in the open-database dialog.
        /// </summary>
        private readonly string initialDbDirectoryPre5;

        #endregion

        #region private instance variables

        /// <summary>
        /// The comparison in VisualizeModalDialog() is by reference against this one instance,
        /// which is how an already active blur from an outer dialog is detected.
        /// </summary>
        private static readonly Effect ModalEffect = new BlurEffect { Radius = 1.0, KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Performance };
        /// <summary>
        /// Innermost window shown through VisualizeModalDialog(Window), or null when none is open,
        /// in which case TopModalWindow falls back to this window.
        /// </summary>
        private Window currentModalWindow;
        /// <summary>
        /// Dock layout as built by InitializeComponent, captured before the saved layout is
        /// applied; ResetWindowLayoutCommandBindingExecuted applies it again.
        /// </summary>
        private XmlDockSiteLayout factoryDocksiteLayout;
        private bool activatedOnce;
        /// <summary>
        /// Set while CloseAllDocWindowCommunicationWindows runs, so DockSiteOnWindowClosing lets
        /// every window close without asking CanClose.
        /// </summary>
        private bool isClosingAllDocWindowCommunicationWindows;
        /// <summary>
        /// The single open introduction wizard, or null; IntroductionWizardClosed clears it so the
        /// next request creates a fresh wizard.
        /// </summary>
        private IntroductionWizard wizard;

        #endregion

        #region construction

        /// <summary>
        /// Builds the window against the app's state and wires every event and command route before
        /// the first render. Order matters: InitializeComponent must run before the saved layout is
        /// restored, because restoring touches the named dock parts, and the factory layout is
        /// captured inside that restore call before the saved one overwrites it. The settings check
        /// and reopening the last database are deferred through the dispatcher. The app state
        /// receives this window as its feedback target only as the very last step.
        /// </summary>
        internal MainWindow([NotNull] App app)
        {
            AppRunner.StopWatchedTraceOutput(nameof(MainWindow) + "-ctor");

            // Singleton resolves through the running app; if a main window is already registered
            // there, a second construction is refused.
            if (Singleton != null)
            {
                throw new InvalidOperationException("Cannot construct MainWindow twice!");
            }

            var appState = app.AppState;
            LicenseManagerWindow.ExecuteOnLicenseProblems(this, false, "FREE");

            this.InitializeComponent();
            this.RestoreLastSavedLayout(true);
            this.DataContext = appState;

            // Without the categories feature the toggle is hidden here;
            // EnsureLicenseBasedLayoutRestrictions additionally closes the categories part after
            // every layout change.
            if (!CockpitLicense.Singleton.FeatureCategories)
            {
                this.partCategoriesToggle.Visibility = Visibility.Collapsed;
            }

            if (!CockpitLicense.Singleton.FeatureSqlWindow && !DebuggerTools.IsDortarenValidatedUser)
            {
                this.sqlMenu.Visibility = Visibility.Collapsed;
            }

            this.dockSite.WindowsClosing += this.DockSiteOnWindowClosing;
            this.dockSite.WindowsClosed += this.DockSiteOnWindowClosed;

            // The reconnect event may arrive off the UI thread, so the server connection document
            // is created through InvokeAsync and added without focus. When no server connection
            // exists after the reconnect, nothing is added.
            appState.ReconnectComplete += (sender, args) =>
            {
                var sc = appState.ServerConnection;

                if (sc == null)
                {
                    return;
                }

                this.Dispatcher.InvokeAsync(() =>
                {
                    this.AddNewDocument(new ServerConnectionDocWin(sc), false);
                });
            };

            appState.DisconnectingDb += this.OnDisconnectingDb;
            appState.ScanState.ScanCompleted += this.ScanStateOnScanCompleted;

            // The parts get copies of this window's command bindings, so routed commands raised
            // inside them reach the handlers in this file even when a part is floated into its own
            // window.
            this.partOverview.CommandBindings.AddRange(this.CommandBindings);
            this.partScan.CommandBindings.AddRange(this.CommandBindings);
            this.partSearchPreparation.CommandBindings.AddRange(this.CommandBindings);

            this.partOverview.SpreadCommandBindings();

            this.partOverview.InstrumentTaggedMenu(this.windowsMenuItem.Items);

            // These static events let other code bring a part, or a pane inside the overview, to
            // the front without a reference to this window; each activation gets true as its
            // argument.
            MainWindowCommands.ActivatePartOverview += (s, e) => { this.partOverview.Activate(true); };
            MainWindowCommands.ActivatePartOverviewFolderTree += (s, e) => { this.partOverview.ActivateFolderTree(true); };
            MainWindowCommands.ActivatePartOverviewFolderFilter += (s, e) => { this.partOverview.ActivateFolderFilter(true); };
            MainWindowCommands.ActivatePartScan += (s, e) => { this.partScan.Activate(true); };
            MainWindowCommands.ActivatePartSearchPreparation += (s, e) => { this.partSearchPreparation.Activate(true); };
            MainWindowCommands.ActivatePartCategories += (s, e) => { this.partCategories.Activate(true); };

            // Both default folders are computed once. nameof yields the plain identifier text, so
            // renaming that type would also rename the folders looked up on disk.
            this.initialDbDirectoryPre5 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolriNix", nameof(DoublePics), "DBs");
            this.initialDbDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), nameof(DoublePics));
            // Render priority queues the settings check behind the first layout and render pass,
            // so the splash closes and any options dialog opens over an already visible main
            // window.
            this.Dispatcher.InvokeAsync(this.CheckSettingsAndApplyLazyInitialization, DispatcherPriority.Render);

            AppRunner.StopWatchedTraceOutput("IsSuccessfullyConstructed");

            appState.SetUserFeedback(this);
        }

        /// <summary>
        /// Each read creates a new command object; StartIntroductionWizard itself makes sure that
        /// only one wizard is open.
        /// </summary>
        public ICommand StartIntroductionWizardCommand => new DirectCommand(this.StartIntroductionWizard);

        #endregion

        #region public instance properties

        public OverviewDocWin OverviewDocWin => this.partOverview;

        public MenuItem CreateDbMenuItem => this.createDbMenuItem;

        public MenuItem OpenDbMenuItem => this.openDbMenuItem;

        public FrameworkElement StarterHelper => this.starterHelper;

        #endregion

        #region public static properties

        /// <summary>
        /// Null while the app or its main window reference is not set, which the constructor relies
        /// on to detect a second instance.
        /// </summary>
        internal static MainWindow Singleton => App.CurrentApp?.MainWindowSingleton;

        #endregion

        #region internal instance properties

        /// <summary>
        /// Owner for the next dialog or message box: the innermost modal window when one is open,
        /// otherwise this window.
        /// </summary>
        internal Window TopModalWindow => this.currentModalWindow ?? this;

        #endregion

        #region public instance methods

        /// <summary>
        /// A title that is not null, empty or whitespace selects the titled ProgressWindow.Execute
        /// overload with its extra flag set to true; otherwise the untitled overload runs. The
        /// result is whatever the progress window reports.
        /// </summary>
        public bool RunWithProgress(Action<IProgressCallback> code, string title = null)
        {
            if (!string.IsNullOrWhiteSpace(title))
            {
                return ProgressWindow.Execute(this, title, code, true);
            }

            return ProgressWindow.Execute(this, code);
        }

        /// <summary>
        /// Only a confirmed dialog replaces data.FileName with the chosen path; on cancel the data
        /// keeps its previous name and false is returned.
        /// </summary>
        public bool PrepareHashSourceExport(HashSourceExport data)
        {
            var dlg = new SaveFileDialog { FileName = data.FileName };
            bool? userResponse = this.VisualizeModalDialog(dlg.ShowDialog);

            if (userResponse != true)
            {
                return false;
            }

            data.FileName = dlg.FileName;
            return true;
        }

        public bool PrepareHashSetCsvImport(HashSetImport data)
        {
            var dlg = new HashSetImportWindow(data);
            bool? uresp = this.VisualizeModalDialog(dlg);
            return uresp == true;
        }

        /// <summary>
        /// Unlike the other prepare methods, this dialog is owned directly by this window and shown
        /// without VisualizeModalDialog, so there is no blur and currentModalWindow stays unchanged
        /// while it is open.
        /// </summary>
        public bool PrepareSmartFlagging(SmartFlaggingOptions data)
        {
            var dlg = new SmartFlaggingOptionsWindow(data)
            {
                Owner = this
            };

            bool? uresp = dlg.ShowDialog();

            if (uresp != true)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The job directory reported by the current server connection is first copied into the
        /// client settings, so the dialog opens showing it.
        /// </summary>
        public bool PrepareServerUpdateJob(NewServerDbUpdate data)
        {
            TryUseServerJobDirectoryFromConnection();

            var dlg = new NewServerDbUpdateWindow(data)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            bool? uresp = this.VisualizeModalDialog(dlg);
            return uresp == true;
        }

        /// <summary>
        /// Returns the chosen path, or null on cancel or an empty file name. FilterIndex is forced
        /// to 0 when no filter is given. Custom places are deduplicated case-insensitively and only
        /// existing directories are added; the existence checks run through PLINQ without
        /// AsOrdered, so the order of the places can differ from the input.
        /// </summary>
        public string OpenFileDialog(string title, string defaultExt, string fileName = null, string filter = null, int filterIndex = 1, IEnumerable<string> customPlaces = null)
        {
            var dlg = new OpenFileDialog
            {
                AddExtension = true,
                CheckFileExists = true,
                CheckPathExists = true,
                DefaultExt = defaultExt,
                DereferenceLinks = true,
                FileName = fileName,
                Filter = filter,
                FilterIndex = filter == null ? 0 : filterIndex,
                Multiselect = false,
                Title = title,
                ValidateNames = true
            };

            if (customPlaces != null)
            {
                foreach (var path in new HashSet<string>(customPlaces, StringComparer.OrdinalIgnoreCase).AsParallel().Where(Directory.Exists))
                {
                    dlg.CustomPlaces.Add(new FileDialogCustomPlace(path));
                }
            }

            var userResponse = this.VisualizeModalDialog(dlg.ShowDialog);

            if (userResponse != true || string.IsNullOrEmpty(dlg.FileName))
            {
                return null;
            }

            return dlg.FileName;
        }

        /// <summary>
        /// Same contract as OpenFileDialog, except that the chosen file need not exist yet; null
        /// again stands for cancel or an empty name.
        /// </summary>
        public string SaveFileDialog(string title, string defaultExt, string fileName = null, string filter = null, int filterIndex = 1, IEnumerable<string> customPlaces = null)
        {
            var dlg = new SaveFileDialog
            {
                AddExtension = true,
                CheckFileExists = false,
                CheckPathExists = true,
                DefaultExt = defaultExt,
                DereferenceLinks = true,
                FileName = fileName,
                Filter = filter,
                FilterIndex = filter == null ? 0 : filterIndex,
                Title = title,
                ValidateNames = true
            };

            if (customPlaces != null)
            {
                foreach (var path in new HashSet<string>(customPlaces, StringComparer.OrdinalIgnoreCase).AsParallel().Where(Directory.Exists))
                {
                    dlg.CustomPlaces.Add(new FileDialogCustomPlace(path));
                }
            }

            var userResponse = this.VisualizeModalDialog(dlg.ShowDialog);

            if (userResponse != true || string.IsNullOrEmpty(dlg.FileName))
            {
                return null;
            }

            return dlg.FileName;
        }

        /// <summary>
        /// Returns the selected folder or null on cancel. The description doubles as the dialog
        /// title, and a null preselectedFolder leaves the start folder to the dialog.
        /// </summary>
        public string SelectFolderDialog(string title, bool showNewFolderButton, string preselectedFolder = null)
        {
            var dlg = new VistaFolderBrowserDialog
            {
                Description = title,
                SelectedPath = preselectedFolder,
                ShowNewFolderButton = showNewFolderButton,
                UseDescriptionForTitle = true
            };

            var response = this.VisualizeModalDialog(dlg.ShowDialog);

            if (response != true)
            {
                return null;
            }

            return dlg.SelectedPath;
        }

        /// <summary>
        /// The using block keeps the blur active exactly while the box is open, and TopModalWindow
        /// as owner makes the box appear above any open dialog.
        /// </summary>
        public void ShowInfoMessageBox(TitleOrCaption title, string message)
        {
            using (this.VisualizeModalDialog())
            {
                MessageBox.Show(this.TopModalWindow, message, title.Translate(), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// answer is both input and output: on entry it picks the default button (true gives Yes),
        /// on return it tells whether Yes was pressed. The result is false only for Cancel, which
        /// is offered only when showCancelButton is set. Example: answer false and the user presses
        /// No gives answer false and returns true; Cancel gives answer false and returns false.
        /// </summary>
        public bool ShowYesNoQueryMessageBox(ref bool answer, bool showCancelButton, TitleOrCaption title, string message)
        {
            MessageBoxResult result;

            using (this.VisualizeModalDialog())
            {
                result = MessageBox.Show(this.TopModalWindow, message, title.Translate(), showCancelButton ? MessageBoxButton.YesNoCancel : MessageBoxButton.YesNo, MessageBoxImage.Question, answer ? MessageBoxResult.Yes : MessageBoxResult.No);
            }

            answer = result == MessageBoxResult.Yes;

            return result != MessageBoxResult.Cancel;
        }

        public bool SimpleTextInputBox(string windowTitle, string inputLabel, ref string text)
        {
            using (this.VisualizeModalDialog())
            {
                return SimpleInputWindow.Execute(this.TopModalWindow, windowTitle, inputLabel, ref text);
            }
        }

        void IUserFeedback.ScrollIntoView(FolderTreeItem treeItem, bool activated)
        {
            this.partOverview.ScrollIntoView(treeItem, activated);
        }

        /// <summary>
        /// An image-based search whose selected pattern is the setup itself is switched to its
        /// first available pattern, or stays on itself when there is none, before the
        /// search-preparation part is brought forward.
        /// </summary>
        public void EnsureFilesSourcesVisible()
        {
            if (App.State.SearchPreparation.SelectedSearchProvider is ImageBasedSearchSetup ibs && ibs.SelectedPatternOrSelf == ibs)
            {
                ibs.SelectedPatternOrSelf = (object)ibs.AvailablePatterns.FirstOrDefault() ?? ibs;
            }

            this.partSearchPreparation.Activate();
        }

        /// <summary>
        /// The fault continuation is attached before the live-view check, so failures of non-live
        /// searches still reach App.HandleException; it runs on the caller's synchronization
        /// context. Only live-view searches get a result window, chosen by result mode. The target
        /// is cast to the search type matching that mode, so a mode and type that disagree throw
        /// InvalidCastException, and any other mode throws ArgumentOutOfRangeException.
        /// </summary>
        void IUserFeedback.ShowSearchResultDocWindow(SearchBase target, Task task)
        {
            task.ContinueWith(tsk => { App.HandleException(tsk.Exception); }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());

            if (!target.ResultGenerator.IsLiveView)
            {
                return;
            }

            DocumentWindow window;

            switch (target.Metadata.Mode)
            {
                case SearchResultMode.FileHash:
                    window = new FileBasedSearchResultDocWin((FileHashSearch)target);
                    break;

                case SearchResultMode.ImageHash:
                    window = new ImageBasedSearchResultDocWin((ImageBasedSearch)target);
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            // The window description follows the search progress: ProgressPercent is formatted
            // with p2 under a line holding the description, so 0.4567 shows as 45.67 %, with the
            // percent sign placed as the current culture dictates.
            var descBinding = new Binding(nameof(target.ProgressPercent))
            {
                Source = target,
                StringFormat = target.Metadata.Description + Environment.NewLine + "{0:p2}"
            };

            BindingOperations.SetBinding(window, DockingWindow.DescriptionProperty, descBinding);

            this.AddNewDocument(window, true);
        }

        /// <summary>
        /// Documents are matched by title, so a second call with the same title only activates the
        /// open dump window and leaves its new data task unused.
        /// </summary>
        public void ShowLazyLoadingFileInfoDump(Task<FileInfoLoader[]> data, string title)
        {
            this.ActivateOrCreateDocument(() => new ServerDumpDocWin(data) { Title = title }, docWin => ((DockingWindow)docWin).Title == title);
        }

        /// <summary>
        /// Reuses the manager window whose manager was built from the same CategoryInfo instance
        /// (compared by reference) or creates one, and returns the manager of the resulting window.
        /// </summary>
        IntegrationCategoryManager IUserFeedback.ManageIntegrationCategory(CategoryInfo categoryInfo)
        {
            return this.ActivateOrCreateDocument(() => new IntegrationPointManagerDocWin(new IntegrationCategoryManager(categoryInfo)), ipm => ipm.Manager.Source == categoryInfo).Manager;
        }

        public bool SelectIntegrationPoint(IntegrationPointSelectorContext context)
        {
            var dlg = new IntegrationPointSelectorWindow(context);
            bool? uresp = this.VisualizeModalDialog(dlg);
            return uresp == true;
        }

        #endregion

        #region private instance methods

        /// <summary>
        /// Runs dialog-opening code with TopModalWindow as owner while the blur is active, and
        /// returns its result; used for common dialogs whose ShowDialog takes an owner. Such a
        /// dialog is not recorded in currentModalWindow, so a message box raised while it is open
        /// is owned by the next outer window.
        /// </summary>
        private T VisualizeModalDialog<T>(Func<Window, T> dialogOpeningCode)
        {
            using (this.VisualizeModalDialog())
            {
                return dialogOpeningCode(this.TopModalWindow);
            }
        }

        /// <summary>
        /// Shows a WPF window modally, owned by the current top modal window, and makes it the top
        /// modal window while ShowDialog runs. The finally block restores the previous value, so
        /// nesting unwinds: the main window opens A (owner main), A opens B (owner A); when B
        /// closes A is on top again, and when A closes the field is null again.
        /// </summary>
        private bool? VisualizeModalDialog(Window modalWindow)
        {
            using (this.VisualizeModalDialog())
            {
                var previousModalWindow = this.currentModalWindow;
                modalWindow.Owner = this.TopModalWindow;

                try
                {
                    this.currentModalWindow = modalWindow;
                    return modalWindow.ShowDialog();
                }
                finally
                {
                    this.currentModalWindow = previousModalWindow;
                }
            }
        }

        /// <summary>
        /// Applies the blur and returns a disposable that restores the effect the window had
        /// before. The blur is skipped when it is already active, which happens for nested dialogs,
        /// so only the outermost call sets and later restores it. It is also skipped without pixel
        /// shader 3.0 support or glass, and in remote, remotely controlled or slow-machine
        /// sessions.
        /// </summary>
        private IDisposable VisualizeModalDialog()
        {
            var oldEffect = this.Effect;

            bool doIt = oldEffect != ModalEffect
                        && RenderCapability.IsPixelShaderVersionSupported(3, 0)
                        && SystemParameters.IsGlassEnabled
                        && !SystemParameters.IsRemoteSession
                        && !SystemParameters.IsRemotelyControlled
                        && !SystemParameters.IsSlowMachine;

            if (doIt)
            {
                this.Effect = ModalEffect;
            }

            return Func.RunOnDispose(() =>
            {
                if (doIt)
                {
                    this.Effect = oldEffect;
                }
            }, false);
        }

        /// <summary>
        /// Reopens the remembered database when the licence is valid or in evaluation. The stored
        /// base name gets .dpdb appended, so a dot in it (Archive\a.b_[2026-12-18]) stays. An empty
        /// or whitespace setting, which closing a database leaves behind, opens nothing.
        /// </summary>
        internal static void TryLoadPreviousLoadedDb()
        {
            if (!LicenseInformation.Default.LicenseIsValidOrEval)
            {
                return;
            }

            string baseName = Settings.Default.LastUsedDbBaseName;

            if (string.IsNullOrWhiteSpace(baseName))
            {
                return;
            }

            App.CurrentApp.OpenExistingDb(baseName + ".dpdb");
        }

        /// <summary>
        /// When the connected server reports a non-blank job directory, the client settings switch
        /// to a custom job folder with that value; a missing connection or status counts as no
        /// directory and leaves the settings untouched.
        /// </summary>
        private static void TryUseServerJobDirectoryFromConnection()
        {
            var appState = App.State;

            if (string.IsNullOrWhiteSpace(appState.ServerConnection?.Status?.JobDirectory))
            {
                return;
            }

            var jd = ClientServerSettings.Singleton.JobDirectory;
            jd.Mode = FolderMode.Custom;
            jd.Folder = appState.ServerConnection.Status.JobDirectory;
        }

        /// <summary>
        /// if flagged is null then the state of all files are inverted, if flagged has value then all files are set accordingly to that boolean value.
        /// </summary>
        private static void ChangeFlaggedForProcessing(IFolderStatProvider folder, Window window, bool? flagged)
        {
            // Hand-off between producer and consumer: the worker callback fills this collection
            // with chunks while the progress code consumes them, and expected carries the total
            // file count from the worker to the progress display.
            var files = new BlockingCollection<List<TinyFileInfo>>();
            int expected = 0;

            // Counts the files first, then projects them to small records and adds them in chunks
            // of 8192: 20,000 files become chunks of 8192, 8192 and 3616. Cancellation stops
            // further chunks from being added.
            var callback = new RecursiveOperations.WorkerCallback((context, pcb, folderQuery, fileQuery, filter) =>
            {
                try
                {
                    expected = fileQuery.Count();

                    foreach (var chunk in fileQuery.Select(fi => new TinyFileInfo
                                                                 {
                                                                     FileId = fi.FileId,
                                                                     FolderId = fi.FolderId,
                                                                     Size = fi.Size
                                                                 })
                                                   .ToChunks(8192))
                    {
                        if (pcb.IsCanceled)
                        {
                            break;
                        }

                        files.Add(chunk);
                    }
                }
                finally
                {
                    // CompleteAdding runs on every exit, including exceptions and cancellation, so
                    // the consuming loop below ends instead of blocking.
                    files.CompleteAdding();
                    logger.Trace("done adding");
                }

                return expected;
            });

            var progress = new ProgressWindow(window, pcb =>
            {
                int done = 0;
                // The recursive walk runs in foreground mode with the worker callback above; the
                // loop after it then drains whatever chunks were produced.
                App.State.ContextAccessor.WorkOnFilesRecursively(folder, pcb, callback, asyncMode: AsyncMode.Foreground);

                // Each chunk advances the progress by its size, so the example above reports 8,192
                // / 20,000, 16,384 / 20,000 and 20,000 / 20,000. The flag change is invoked
                // synchronously on the window's dispatcher, so each chunk is applied on the UI
                // thread before the next one is taken; a cancel leaves the remaining chunks
                // unapplied.
                foreach (var chunk in files.GetConsumingEnumerable())
                {
                    if (pcb.IsCanceled)
                    {
                        return;
                    }

                    done += chunk.Count;
                    pcb.SetProgress(done, expected, "{0:n0} / {1:n0}", done, expected);

                    // ReSharper disable once AccessToModifiedClosure
                    window.Dispatcher.Invoke(() => App.State.ChangeFlaggedForProcessing(chunk, flagged));
                }
            })
            {
                Title = Message.PrepareAllFilesCollectionFlaggedForProcessing.Translate(),
                Width = window.Width / 2
            };

            progress.DisableProgressbarAnimation();
            progress.Execute();
        }

        /// <summary>
        /// Shared guard for the recursive folder commands. The parameter must be an
        /// IFolderStatProvider, and another type throws InvalidCastException. Unless
        /// skipActiveCheck is set, the command is refused with an informative message while a scan
        /// or any search runs. The flag commands pass true, so flags can change during scans and
        /// searches. The window holding this control is returned for use as the progress owner.
        /// </summary>
        [NotNull]
        private IFolderStatProvider RecursiveFolderWorkerPrecheck([NotNull] ExecutedRoutedEventArgs e, out Window window, bool skipActiveCheck = false)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            var folder = (IFolderStatProvider)e.Parameter;

            if (folder == null)
            {
                throw new NullReferenceException("ExecutedRoutedEventArgs.Parameter is null!");
            }

            if (!skipActiveCheck)
            {
                if (App.State.ScanState.IsScanning || App.State.SearchPreparation.RunningSearches > 0)
                {
                    throw new PureInformativeException(Message.CantWorkRecursivelyWhileScanningOrSearching.Translate());
                }
            }

            var win = Window.GetWindow(this);

            if (win == null)
            {
                throw new NullReferenceException("Part is not inside a window!?");
            }

            window = win;
            return folder;
        }

        /// <summary>
        /// The recursive folder commands are enabled purely by the parameter type; running scans or
        /// searches are detected only by the precheck when a command executes.
        /// </summary>
        private void RemoveFolderRecursivelyCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = e.Parameter is IFolderStatProvider;
        }

        /// <summary>
        /// Runs the removal twice: first with a check-only callback that just reports folder, file
        /// and image counts for the confirmation text, then, after Yes, for real inside a progress
        /// window.
        /// </summary>
        private void RemoveFolderRecursivelyCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var fsp = this.RecursiveFolderWorkerPrecheck(e, out var window);

            int folders = 0, files = 0, images = 0;

            App.State.ContextAccessor.RemoveRecursively(fsp, new DummyProgressCallback(false), new RecursiveOperations.FolderJustCheckInfo((fc, fic, ic) =>
            {
                folders = fc;
                files = fic;
                images = ic;
            }));

            string report = Message.RemoveFolderRecursivelyFormat.Translate(folders, files, images);

            if (MessageBox.Show(window, report, Message.ReallyRemoveFolderFromDb.Translate() + fsp.FullPathString, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }

            // Starting at int.MaxValue makes the finally block reload the folder tree when the
            // removal throws or stops before returning its change count; only a completed run that
            // reports 0 changes skips the reload.
            int changes = int.MaxValue;

            try
            {
                AnonymousAppUsageCollector.TrackFeatureUse(MaWiCoBi.RemoveFolderRecursively);
                ProgressWindow.Execute(window, Message.RemovingFolderRecursively.Translate(), pcb => changes = App.State.ContextAccessor.RemoveRecursively(fsp, pcb), true);
            }
            finally
            {
                if (changes != 0)
                {
                    App.State.FolderTreeController.ReloadFull();
                }
            }
        }

        private void RemoveMissingFilesRecursivelyCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = e.Parameter is IFolderStatProvider;
        }

        private void RemoveMissingFilesRecursivelyCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var fsp = this.RecursiveFolderWorkerPrecheck(e, out var window);
            int changes = int.MaxValue;

            try
            {
                AnonymousAppUsageCollector.TrackFeatureUse(MaWiCoBi.RemoveMissingFilesRecursively);

                // Only folders and files whose Exists check returns None, meaning they are gone
                // from disk, are passed on for removal; entries that still exist stay in the
                // database.
                var wnd = new ProgressWindow(window, pcb =>
                                                     changes = App.State.ContextAccessor.RemoveRecursively(fsp, pcb, folderFilter: fo => fo.Exists() == FileSystemExistence.None, fileFilter: fi => fi.Exists() == FileSystemExistence.None)
                )
                {
                    Title = Message.RemovingFilesThatAreMissing.Translate(),
                    Width = window.Width / 2
                };

                wnd.Execute();
            }
            finally
            {
                if (changes != 0)
                {
                    App.State.FolderTreeController.ReloadFull();
                }
            }
        }

        private void InvertFlagsRecursivelyCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = e.Parameter is IFolderStatProvider;
        }

        private void InvertFlagsRecursivelyCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Passing null to ChangeFlaggedForProcessing inverts each file's flag, while the set
            // and unset commands below pass true and false.
            var fsp = this.RecursiveFolderWorkerPrecheck(e, out var window, true);
            AnonymousAppUsageCollector.TrackFeatureUse(MaWiCoBi.InvertFlagsRecursively);
            ChangeFlaggedForProcessing(fsp, window, null);
        }

        private void SetFlagsRecursivelyCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = e.Parameter is IFolderStatProvider;
        }

        private void SetFlagsRecursivelyCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var fsp = this.RecursiveFolderWorkerPrecheck(e, out var window, true);
            AnonymousAppUsageCollector.TrackFeatureUse(MaWiCoBi.SetFlagsRecursively);
            ChangeFlaggedForProcessing(fsp, window, true);
        }

        private void UnsetFlagsRecursivelyCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = e.Parameter is IFolderStatProvider;
        }

        private void UnsetFlagsRecursivelyCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var fsp = this.RecursiveFolderWorkerPrecheck(e, out var window, true);
            AnonymousAppUsageCollector.TrackFeatureUse(MaWiCoBi.UnsetFlagsRecursively);
            ChangeFlaggedForProcessing(fsp, window, false);
        }

        private void CopyFilesRecursivelyCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Copying needs the category-export licence feature as well as a folder parameter.
            e.CanExecute = e.Parameter is IFolderStatProvider && CockpitLicense.Singleton.FeatureCategoryExport;
        }

        /// <summary>
        /// Refuses when no file below the folder is flagged, lets the user edit the export
        /// settings, and checks the licence again, where a fully valid licence is required and
        /// evaluation does not suffice. It then exports inside a progress window and lists every
        /// failed copy. An exception from the export goes to App.HandleException instead of
        /// propagating, so the failure list is still checked afterwards.
        /// </summary>
        private void CopyFilesRecursivelyCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var fsp = this.RecursiveFolderWorkerPrecheck(e, out var window);

            if (fsp.RecursiveFileFlagCounter == 0)
            {
                throw new WarningException("There are no files flagged for processing in this folder or its recursive sub folders.");
            }

            var settings = new FileExportSettings(this);

            var wnd = new FileExportSettingsWindow(settings);
            bool? uresp = this.VisualizeModalDialog(wnd);

            if (uresp != true)
            {
                return;
            }

            if (!LicenseInformation.Default.LicenseIsValid || !CockpitLicense.Singleton.FeatureCategoryExport)
            {
                throw new PureInformativeException(Message.LicensedFeatureWarning.Translate(), Message.LicensedFeatureTitle.Translate(), window, MessageBoxImage.Information);
            }

            // Filled by the export through the ref argument; when it stays null or empty, no
            // failure grid is shown.
            IList<System.Tuple<AbstractFile, AbstractFile, Exception>> failedFiles = null;

            var progress = new ProgressWindow(window, pcb => App.State.ContextAccessor.ExportFilesRecursively(fsp, pcb, settings, out failedFiles))
            {
                Title = Message.CopyingFiles.Translate(),
                Width = window.Width / 2
            };

            try
            {
                progress.Execute();
            }
            catch (Exception ex)
            {
                App.HandleException(ex);
            }

            if (failedFiles == null || failedFiles.Count == 0)
            {
                return;
            }

            // Each failure tuple holds source file, target file and the exception; the grid shows
            // both names and the message, source and type of the exception.
            Window wnd2 = new QuickDetailsGridWindow(failedFiles.Select(tuple => new
            {
                SourceFile = tuple.Item1.FullName,
                TargetFile = tuple.Item2.FullName,
                Error = tuple.Item3.Message,
                ErrorSource = tuple.Item3.Source,
                Exception = tuple.Item3.GetType().FullName
            }), "The following files had errors while being copied.");

            wnd2.Owner = window;
            wnd2.ShowDialog();
        }

        /// <summary>
        /// Root folders cannot be relocated; only non-root FolderInformation parameters enable the
        /// command.
        /// </summary>
        private void RelocateFolderCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var folder = e.Parameter as FolderInformation;
            e.CanExecute = folder != null && !folder.IsRootFolder;
        }

        private void RelocateFolderCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var fi = (FolderInformation)this.RecursiveFolderWorkerPrecheck(e, out var window);

            // Walks up from the parent folder to the nearest ancestor that has a file-system path
            // and still exists, and preselects it in the folder browser; when none qualifies, the
            // dialog opens at its default.
            var folder = fi.Folder.ParentFolder?.ToVfs();

            while (folder != null && (!folder.HasFileSystemPath || !folder.Exists))
            {
                folder = folder.ParentFolder;
            }

            var vfd = new VistaFolderBrowserDialog
            {
                Description = Message.SelectNewFolder.Translate() + fi.FullPathString,
                ShowNewFolderButton = false
            };

            if (folder != null)
            {
                vfd.SelectedPath = folder.GetFileSystemPath();
            }

            var uresp = this.VisualizeModalDialog(vfd.ShowDialog);

            if (uresp != true)
            {
                return;
            }

            // The chosen path is wrapped as a long-path folder and rejected when it has no root.
            var dir = new LongPathVfsFolder(vfd.SelectedPath);

            if (dir.GetRoot() == null)
            {
                throw new PureInformativeException(Message.SelectedFolderIsNotRooted.Translate());
            }

            AnonymousAppUsageCollector.TrackFeatureUse(MaWiCoBi.RelocateFolder);

            ProgressWindow.Execute(this, pcb =>
            {
                // Cancel is disabled before relocating, so once started the relocation and the
                // full reload of the owning tree controller cannot be canceled from the progress
                // window.
                pcb.NotifyNotCancelableAnyMore();
                fi.RelocateTo(dir);

                // ReSharper disable once PossibleNullReferenceException
                fi.Owner.Owner.ReloadFull();
            });
        }

        /// <summary>
        /// Import is offered only for exports not yet imported whose CheckImportAvailable returns
        /// true; removing the import and viewing its report both require an imported export.
        /// </summary>
        private void ImportServerResultCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var sei = e.Parameter as ServerExportInfo;
            e.CanExecute = sei != null && !sei.IsImported && sei.CheckImportAvailable();
        }

        private void ImportServerResultCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var sei = (ServerExportInfo)e.Parameter;

            int skipped = 0;

            // The warning follows only a completed import that reports skipped files; a canceled
            // or failed import raises nothing here. The skipped count is the value DoImport
            // returns.
            if (ProgressWindow.Execute(this, "Importing server results", pcb => skipped = sei.DoImport(pcb), false) && skipped > 0)
            {
                throw new WarningException($"{skipped:n0} files could not be mapped (maybe they have been removed after exporting to server)!");
            }
        }

        private void RemoveServerResultCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var sei = e.Parameter as ServerExportInfo;
            e.CanExecute = sei != null && sei.IsImported;
        }

        private void RemoveServerResultCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var sei = (ServerExportInfo)e.Parameter;
            // The default answer is No and Cancel is offered: Cancel aborts, while Yes or No
            // proceed and decide whether related categories are removed along with the import.
            bool removeRelatedCategories = false;

            if (!this.ShowYesNoQueryMessageBox(ref removeRelatedCategories, true, TitleOrCaption.ConfirmDbCleanup, UserQuestion.RemoveRelatedCategories))
            {
                return;
            }

            ProgressWindow.Execute(this, TitleOrCaption.ConfirmDbCleanup.Translate(), pcb => sei.RemoveImport(pcb, removeRelatedCategories));
        }

        private void ViewServerResultReportCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var sei = e.Parameter as ServerExportInfo;
            e.CanExecute = sei != null && sei.IsImported;
        }

        private void ViewServerResultReportCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The thumbnail cache lives through the whole preview and is disposed when the using
            // block ends. A canceled preparation or a null report returns silently, an empty
            // report raises a warning, and the cache is told to finish appending before the
            // preview so its bitmaps can be created.
            var sei = (ServerExportInfo)e.Parameter;

            using (var thumbCache = new BitmapCollectionCache())
            {
                ReportRoot report = null;

                bool suc = ProgressWindow.Execute(this, "Preparing report data", pcb => report = sei.CreateLegacyReport(pcb, thumbCache), false);

                if (!suc || report == null)
                {
                    return;
                }
                else if (report.Categories.Count == 0)
                {
                    throw new WarningException("Report contains no data to show!");
                }

                thumbCache.FinishedAppendingPrepareForBitmapCreation();

                UserDefinedReports.PreviewReport(new[]
                                                 {
                                                     report
                                                 });
            }
        }

        private void OpenQuickGridViewCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = e.Parameter is IEnumerable;
        }

        private void OpenQuickGridViewCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var wnd = new QuickDetailsGridWindow((IEnumerable)e.Parameter, "Datei-Protokoll");
            wnd.ShowDialog(); // no owner needed, it's a floating window!
        }

        private void ShowScanErrorDetailsCommandBindingOnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = e.Parameter is FileInformation;
        }

        private void ShowScanErrorDetailsCommandBindingOnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            new FileScanErrorInformationWindow((FileInformation)e.Parameter) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// At most one options window is kept: an existing owned GlobalOptionsWindow is activated
        /// when loaded and shown otherwise; a new one is created only when none is owned.
        /// </summary>
        private void OptionsMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            var wnd = this.OwnedWindows.OfType<GlobalOptionsWindow>().FirstOrDefault();

            if (wnd == null)
            {
                wnd = new GlobalOptionsWindow();
                wnd.Owner = this;
                wnd.ShowActivated = true;
            }

            if (wnd.IsLoaded)
            {
                wnd.Activate();
            }
            else
            {
                wnd.Show();
            }
        }

        /// <summary>
        /// The Conditional attribute drops calls to this method from builds without the DEBUG
        /// symbol. It adds a tool window in an auto-hide container on the right and a context menu
        /// item on the overview's dock site that activates it.
        /// </summary>
        [Conditional("DEBUG")]
        private void InjectContextAccessorVisualizer()
        {
            var tab = new ToolWindowContainer();

            var contextAccessorVisualizerToolWindow = new ToolWindow
            {
                Content = new PartContextAccessorVisualizer(),
                Title = "ContextAccessorVisualizer",
                Name = "partContextAccessorVisualizer"
            };

            tab.Windows.Add(contextAccessorVisualizerToolWindow);
            this.dockSite.AutoHideRightContainers.Add(tab);

            var mrc = new MenuItem { Header = "ContextAccessorVisualizer aktivieren" };

            // ReSharper disable once PossibleNullReferenceException
            mrc.Click += (sender, args) => contextAccessorVisualizerToolWindow.Activate();

            // ReSharper disable once PossibleNullReferenceException
            this.partOverview.dockSite.ContextMenu.Items.Add(mrc);
        }

        /// <summary>
        /// Runs as each server-connection menu item initializes; without that licence feature the
        /// item removes itself from its parent menu.
        /// </summary>
        private void FeatureServerConnectionMenuItemOnInitialized(object sender, EventArgs e)
        {
            if (CockpitLicense.Singleton.FeatureServerConnection)
            {
                return;
            }

            RemoveMenuItemFromMenu(sender);
        }

        /// <summary>
        /// The sender must be a MenuItem whose parent is also a MenuItem; otherwise one of the
        /// casts throws.
        /// </summary>
        internal static void RemoveMenuItemFromMenu(object sender)
        {
            var mi = (MenuItem)sender;
            // ReSharper disable once PossibleNullReferenceException
            ((MenuItem)mi.Parent).Items.Remove(mi);
        }

        private void DockSite_OnFloatingWindowOpening(object sender, FloatingWindowOpeningEventArgs e)
        {
            ControlPreparations.PrepareFloatingDockHost(e.DockHost);
        }

        /// <summary>
        /// Walks up the visual tree from the sender, starting with the sender itself, to the
        /// nearest Grid and gives it high-quality bitmap scaling; nothing changes when no Grid is
        /// found.
        /// </summary>
        private void TitleBarAddition_OnDataContextChanged(object sender, RoutedEventArgs e)
        {
            DependencyObject parent = (DependencyObject)sender;
            Grid parentGrid;

            while ((parentGrid = parent as Grid) == null && parent != null)
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            if (parentGrid == null)
            {
                return;
            }

            RenderOptions.SetBitmapScalingMode(parentGrid, BitmapScalingMode.HighQuality);
        }

        /// <summary>
        /// Keeps one modeless wizard: the first call creates and shows it, later calls restore it
        /// from minimized and activate it.
        /// </summary>
        private void StartIntroductionWizard()
        {
            if (this.wizard == null)
            {
                this.wizard = new IntroductionWizard { Owner = this };
                this.wizard.Closed += this.IntroductionWizardClosed;
                this.wizard.Show();
            }
            else
            {
                if (this.wizard.WindowState == WindowState.Minimized)
                {
                    this.wizard.WindowState = WindowState.Normal;
                }

                this.wizard.Activate();
            }
        }

        private void IntroductionWizardClosed(object sender, EventArgs e)
        {
            this.wizard.Closed -= this.IntroductionWizardClosed;
            this.wizard = null;
        }

        private void StartUp()
        {
            logger.Trace("CloseSplash");
            AppRunner.CloseSplashMethod();
        }

        /// <summary>
        /// Queued from the constructor. Closes the splash and, when settings are still unconfirmed,
        /// shows the options window borderless and modal, then marks all settings confirmed. The
        /// finally block tries to reopen the last database even when one of these steps throws.
        /// </summary>
        private void CheckSettingsAndApplyLazyInitialization()
        {
            try
            {
                this.StartUp();

                if (!Settings.Default.HasUnconfirmedSettings)
                {
                    return;
                }

                new GlobalOptionsWindow
                {
                    Owner = this,
                    WindowStyle = WindowStyle.None
                }.ShowDialog();

                Settings.Default.ConfirmAllSettings();
            }
            finally
            {
                TryLoadPreviousLoadedDb();
            }
        }

        private void WindowActivated(object sender, EventArgs e)
        {
            this.activatedOnce = true;
        }

        private void WindowDeactivated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Cancels first and lets the close go ahead only from a later branch. Closing is refused
        /// while a connection is being made. When connected, a running scan and any files still
        /// flagged for processing each need a Yes. During application shutdown the database is
        /// disconnected directly and the initial cancel stays set, so the return below is taken
        /// without saving the layout. Otherwise a connected database is disconnected inside a
        /// progress window, and the close is canceled only if that run reports false.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;

            if (App.State.IsConnecting)
            {
                MessageBox.Show(this, "Cannot close while connection is being established");
                return;
            }
            else if (App.State.IsConnected)
            {
                if (App.State.ScanState.IsScanning)
                {
                    if (MessageBox.Show(this, Message.StillScanningAreYouSure.Translate(), Message.DiscardChanges.Translate(), MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }

                // Only the file count enters the question, formatted with n0, so 1234 flagged
                // files appear as 1,234 between the translated prefix and postfix.
                int noFiles = App.State.GetFlaggedForProcessingCount(out var noBytes);

                if (noFiles > 0)
                {
                    var msg = Message.StillHasProcessingFilesAreYouSureLinePrefix.Translate() + noFiles.ToString("n0") + Message.StillHasProcessingFilesAreYouSureLinePostfix.Translate();

                    if (MessageBox.Show(this, msg, Message.StillHasProcessingFilesAreYouSureTitle.Translate(), MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }
            }

            if (CommonCommands.IsShuttingDown(Application.Current))
            {
                App.State.DisconnectIfConnected();
            }
            else
            {
                e.Cancel = App.State.IsConnected && !ProgressWindow.Execute(this, Message.DetailsCurrentlyCommitted.Translate(), pcb => App.State.DisconnectIfConnected(), true);
            }

            if (e.Cancel)
            {
                return;
            }

            // The layout is saved only once the close is certain, and the scan-completed handler
            // is then detached from the app state.
            this.SaveLayoutForNextRun();

            logger.Debug("unregistering App.State.ScanState.ScanCompleted");
            App.State.ScanState.ScanCompleted -= this.ScanStateOnScanCompleted;

            logger.Debug("unregistering App.State.FolderTreeController.Reloaded");
        }

        /// <summary>
        /// Writes the dock layout into the options, then lets the overview and categories parts
        /// store their inner layouts with the same serializer.
        /// </summary>
        private void SaveLayoutForNextRun()
        {
            var layout = CreateDockSiteLayoutSerializer();

            Options.Singleton.MainWindowDockLayout = Options.WriteDockLayout(layout, this.dockSite);

            this.partOverview.SaveLayoutForNextRun(layout);
            this.partCategoriesContent.SaveLayoutForNextRun(layout);
        }

        /// <summary>
        /// Missing window types are recreated when a layout is read, and writing uses minimal
        /// output. Every save, restore and reset creates a fresh serializer with these settings.
        /// </summary>
        private static DockSiteLayoutSerializer CreateDockSiteLayoutSerializer() => new DockSiteLayoutSerializer
        {
            DocumentWindowDeserializationBehavior = DockingWindowDeserializationBehavior.RecreateOnMissingType,
            ToolWindowDeserializationBehavior = DockingWindowDeserializationBehavior.RecreateOnMissingType,
            SerializationBehavior = DockSiteSerializationBehavior.Minimal
        };

        /// <summary>
        /// With captureFactory true, as in the constructor, the current dock layout is stored as
        /// the factory default before the saved layout from the options is applied, and the parts
        /// do the same for their own layouts. Licence restrictions are enforced afterwards because
        /// a saved layout can reopen the categories part.
        /// </summary>
        private void RestoreLastSavedLayout(bool captureFactory)
        {
            var layout = CreateDockSiteLayoutSerializer();

            if (captureFactory)
            {
                this.factoryDocksiteLayout = layout.CreateRootNodeFor(this.dockSite);
            }

            Options.ApplyDockLayout(Options.Singleton.MainWindowDockLayout, layout, this.dockSite);

            this.partOverview.RestoreLastSavedLayout(layout, captureFactory);
            this.partCategoriesContent.RestoreLastSavedLayout(layout, captureFactory);
            this.EnsureLicenseBasedLayoutRestrictions();
        }

        /// <summary>
        /// The answer defaults to No, so nothing changes without an explicit Yes. Applies the
        /// layout last saved in the options again, without capturing the factory layout anew.
        /// </summary>
        private void RestoreWindowLayoutCommandBindingExecuted(object sender, EventArgs e)
        {
            bool answer = false;

            this.ShowYesNoQueryMessageBox(ref answer, false, TitleOrCaption.ChangeMainWindowLayout, UserQuestion.ReallyRestoreDefaultLayout);

            if (!answer)
            {
                return;
            }

            AnonymousAppUsageCollector.TrackFeatureUse(MaWiCoBi.RestoreLastSavedLayout);
            this.RestoreLastSavedLayout(false);
        }

        /// <summary>
        /// After a Yes, applies the factory layout captured in the constructor to the dock site and
        /// both parts, then enforces the licence restrictions again.
        /// </summary>
        private void ResetWindowLayoutCommandBindingExecuted(object sender, EventArgs e)
        {
            bool answer = false;

            this.ShowYesNoQueryMessageBox(ref answer, false, TitleOrCaption.ChangeMainWindowLayout, UserQuestion.ReallyResetCurrentLayout);

            if (!answer)
            {
                return;
            }

            AnonymousAppUsageCollector.TrackFeatureUse(MaWiCoBi.ResetWindowLayout);
            var layout = CreateDockSiteLayoutSerializer();
            layout.RootNode = this.factoryDocksiteLayout;
            layout.ApplyTo(this.dockSite);

            this.partOverview.ResetWindowLayout(layout);
            this.partCategoriesContent.ResetWindowLayout(layout);

            this.EnsureLicenseBasedLayoutRestrictions();
        }

        private void EnsureLicenseBasedLayoutRestrictions()
        {
            if (!CockpitLicense.Singleton.FeatureCategories)
            {
                this.partCategories.Close();
            }
        }

        /// <summary>
        /// A finished scan changes which commands can run, so WPF is asked to query every
        /// CanExecute handler again.
        /// </summary>
        private void ScanStateOnScanCompleted(object sender, GenericObjectEventArgs<bool> args)
        {
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// async void: the dump loads without blocking the UI, and the maximized grid window opens
        /// modally once the items arrive.
        /// </summary>
        private async void ShowContextDump(bool justFiles, string title)
        {
            var items = await App.State.GetContextDumpAsync(justFiles);

            Window wnd = new QuickDetailsGridWindow(items, title)
            {
                Owner = this,
                WindowState = WindowState.Maximized
            };

            wnd.ShowDialog();
        }

        #endregion

        #region event handler methods - internal

        private void DebugAllFilesMenuItemClick(object sender, RoutedEventArgs e)
        {
            this.ShowContextDump(true, "Files");
        }

        private void DebugEntireContextMenuItemClick(object sender, RoutedEventArgs e)
        {
            this.ShowContextDump(false, "Context");
        }

        private async void DebugSaveChangesMenuItemClick(object sender, RoutedEventArgs e)
        {
            int affected = await App.State.ForceSaveChangesAsync();

            MessageBox.Show(this, "Affected: " + affected);
        }

        /// <summary>
        /// Creating and opening both need app state, a valid or evaluation licence and no
        /// connection in progress; an already open database does not block them.
        /// </summary>
        private void CreateNewDbCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = App.State != null && LicenseInformation.Default.LicenseIsValidOrEval && !App.State.IsConnecting;
        }

        /// <summary>
        /// The default folder is created first so the dialog can start there. Nothing happens when
        /// the dialog is not confirmed, the name stays empty, or Execute returns null. Otherwise
        /// the returned path becomes the last used database and the app connects to a new database
        /// object for it.
        /// </summary>
        private void CreateNewDbCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Directory.CreateDirectory(this.initialDbDirectory);

            var appState = App.State;
            var dlgData = new NewDatabaseOptions(appState) { DestinationFolder = this.initialDbDirectory };

            var dlg = new NewDatabaseWindow(dlgData)
            {
                Owner = this
            };

            bool? uresp = this.VisualizeModalDialog(win => dlg.ShowDialog());

            if (uresp != true || string.IsNullOrEmpty(dlgData.Name))
            {
                return;
            }

            AnonymousAppUsageCollector.TrackFeatureUse(MaWiCoBi.CreateNewDB);

            var res = dlgData.Execute();

            if (res == null)
            {
                return;
            }

            Settings.Default.LastUsedDbBaseName = res;

            appState.ConnectToDb(new DoublePicsDb(res), null);
        }

        private void OpenExistingDbCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = App.State != null && LicenseInformation.Default.LicenseIsValidOrEval && !App.State.IsConnecting;
        }

        /// <summary>
        /// A FileInfo parameter opens that file directly. Otherwise the dialog starts in the
        /// default folder and offers as custom places both default folders and the folders of
        /// recent databases, the current database and the last used one. The set ignores case, so
        /// duplicates collapse, and only existing folders are added.
        /// </summary>
        private void OpenExistingDbCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            string result;

            if (e.Parameter is FileInfo fi)
            {
                result = fi.FullName;
            }
            else
            {
                var dlg = new OpenFileDialog
                {
                    AddExtension = true,
                    CheckFileExists = true,
                    CheckPathExists = true,
                    DefaultExt = ".dpdb",
                    DereferenceLinks = true,
                    Filter = "DoublePics-DB|*.dpdb",
                    FilterIndex = 1,
                    InitialDirectory = this.initialDbDirectory,
                    ValidateNames = true,
                    Multiselect = false
                };

                var usedDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                               {
                                   this.initialDbDirectory,
                                   this.initialDbDirectoryPre5
                               };

                App.CurrentApp.RecentlyUsedDBs.EmptyIfNull().ForEach(rud => usedDirs.Add(rud.DirectoryName));

                if (App.State.IsConnected)
                {
                    // ReSharper disable once AssignNullToNotNullAttribute
                    usedDirs.Add(Path.GetDirectoryName(App.State.PatternCollection.BaseFilename));
                }

                if (!string.IsNullOrWhiteSpace(Settings.Default.LastUsedDbBaseName))
                {
                    // ReSharper disable once AssignNullToNotNullAttribute
                    usedDirs.Add(Path.GetDirectoryName(Settings.Default.LastUsedDbBaseName));
                }

                foreach (var c in usedDirs.AsParallel().Where(Directory.Exists).Select(path => new FileDialogCustomPlace(path)))
                {
                    dlg.CustomPlaces.Add(c);
                }

                bool? uresp = this.VisualizeModalDialog(dlg.ShowDialog);

                if (uresp != true || string.IsNullOrEmpty(dlg.FileName))
                {
                    return;
                }

                result = dlg.FileName;
            }

            App.CurrentApp.OpenExistingDb(result);
        }

        private void CloseAndDisconnectDbCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = App.State.IsConnected;
        }

        /// <summary>
        /// The disconnect cannot be canceled once started. The remembered database is cleared
        /// afterwards, so the next start does not reopen it.
        /// </summary>
        private void CloseAndDisconnectDbCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ProgressWindow.Execute(this, Message.DetailsCurrentlyCommitted.Translate(), pcb =>
            {
                pcb.NotifyNotCancelableAnyMore();
                pcb.SetProgressText(DbMessage.DetailsCurrentlyCommitted);
                App.State.DisconnectIfConnected();
            }, true);

            Settings.Default.LastUsedDbBaseName = null;
        }

        private void ManageServerExportsCommandBindingOnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CockpitLicense.Singleton.FeatureServerConnection;
        }

        /// <summary>
        /// One document window per type is kept; invoking the command again activates the open one.
        /// </summary>
        private void ManageServerExportsCommandBindingOnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            this.ActivateOrCreateDocument<ServerExportsDocWin>();
        }

        private void DatabaseOptionsAndToolsCommandBindingOnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            this.ActivateOrCreateDocument<DatabaseOptionsAndToolsDocWin>();
        }

        private void ShowServerConnectionCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = App.State.ServerConnection != null;
        }

        /// <summary>
        /// Reopens the server connection's document of the open database, or activates it.
        /// </summary>
        private void ShowServerConnectionCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var sc = App.State.ServerConnection;
            this.ActivateOrCreateDocument(() => new ServerConnectionDocWin(sc));
        }

        private void ImportHashSetCommandBindingOnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = App.State.IsConnected && CockpitLicense.Singleton.FeatureAdditionalHashes && e.Parameter is HashSourceInfo;
        }

        /// <summary>
        /// The hash source acronym supplies extension and filter: for the acronym MD5 the filter
        /// reads MD5 Hash-Set|*.md5|MD5 Hash-Set|*.txt|All Files|*.*, with the first entry
        /// preselected. Several files can be picked at once.
        /// </summary>
        private void ImportHashSetCommandBindingOnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var hsi = (HashSourceInfo)e.Parameter;

            string ext = hsi.HashSource.Acronym;
            string lcext = ext.ToLowerInvariant();

            var dlg = new OpenFileDialog
            {
                AddExtension = true,
                CheckFileExists = true,
                CheckPathExists = true,
                DefaultExt = "." + lcext,
                DereferenceLinks = true,
                Filter = ext + " Hash-Set|*." + lcext + "|" + ext + " Hash-Set|*.txt|All Files|*.*",
                FilterIndex = 1,
                ValidateNames = true,
                Multiselect = true
            };

            var uresp = this.VisualizeModalDialog(dlg.ShowDialog);

            if (uresp != true)
            {
                return;
            }

            int entriesCount = 0;

            ProgressWindow.Execute(
                                   this, "Importing " + ext + " Hash-Set(s)", pcb =>
                                                                              {
                                                                                  var appState = App.State;
                                                                                  // All files are imported against one context. Each
                                                                                  // file maps to the hash set named after its file
                                                                                  // name without extension; an existing set of that
                                                                                  // name receives the entries, otherwise a new set is
                                                                                  // created and saved first. SingleOrDefault throws
                                                                                  // when two sets share the name.
                                                                                  appState.ContextAccessor.ExecuteAgainstContext(pcb, context =>
                                                                                                                                      {
                                                                                                                                          foreach (string fileName in dlg.FileNames)
                                                                                                                                          {
                                                                                                                                              string name = Path.GetFileNameWithoutExtension(fileName);

                                                                                                                                              var hashset = context.DB.HashSets.SingleOrDefault(hs => hs.Name == name);
                                                                                                                                              bool existed = hashset != null;

                                                                                                                                              if (existed == false)
                                                                                                                                              {
                                                                                                                                                  hashset = context.DB.HashSets.Create();
                                                                                                                                                  hashset.Name = name;
                                                                                                                                                  hashset.Description = Message.HashSetImported.Translate(fileName);
                                                                                                                                                  hashset.CreationTimeUtc = DateTime.UtcNow;
                                                                                                                                                  hashset.CreationUser = appState.Connection.CurrentUser;
                                                                                                                                                  context.DB.SaveChanges();
                                                                                                                                              }

                                                                                                                                              // Parsing reports a fraction, scaled by 100 for the
                                                                                                                                              // progress window. The imported count accumulates
                                                                                                                                              // across all files, and changes are saved after each
                                                                                                                                              // file.
                                                                                                                                              var entries = HashSetEntryImportData.ParseFile(hashset, fileName, hsi.HashSource.Acronym, percent => { pcb.SetProgress(percent * 100); });

                                                                                                                                              entriesCount += hsi.ImportHashSetEntries(entries, context, pcb);
                                                                                                                                              context.DB.SaveChanges();

                                                                                                                                              if (existed == false)
                                                                                                                                              {
                                                                                                                                                  // Newly created sets are handed to the app state
                                                                                                                                                  // through BeginInvoke on the UI thread, without
                                                                                                                                                  // waiting for it.
                                                                                                                                                  this.Dispatcher.BeginInvoke((Action)(() => { appState.AddHashSet(hashset); }));
                                                                                                                                              }

                                                                                                                                              // Cancellation is checked only after a file has been
                                                                                                                                              // imported and saved, so the file in progress always
                                                                                                                                              // completes.
                                                                                                                                              if (pcb.IsCanceled)
                                                                                                                                              {
                                                                                                                                                  break;
                                                                                                                                              }
                                                                                                                                          }
                                                                                                                                      });

                                                                                  // Folder statistics are refreshed only when at least
                                                                                  // one entry was imported.
                                                                                  if (entriesCount > 0)
                                                                                  {
                                                                                      appState.FolderTreeController.ReloadOutdatedStatisticsOnly();
                                                                                  }
                                                                              });

            // The count is shown even after a cancel, so it covers the files processed until then.
            MessageBox.Show(this, Message.HashSetEntriesImported.Translate(entriesCount), TitleOrCaption.DbUpdateSucceeded.Translate());
        }

        private void CreateServerExportCommandBindingOnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = App.State?.IsConnected == true && CockpitLicense.Singleton.FeatureServerConnection && (e.Parameter is FolderInformation || e.Parameter is FolderTreeSnapshot);
        }

        /// <summary>
        /// A FolderInformation parameter gives an export named after that folder; a snapshot gives
        /// one named after the database's short file name and passes a null folder to Execute. The
        /// return email defaults to the configured one, else user@machine, and the edited value is
        /// saved back once the dialog is confirmed. The export is attached to the parameter only
        /// when the progress run succeeds and yields an export.
        /// </summary>
        private void CreateServerExportCommandBindingOnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var folderInfoIfFolder = e.Parameter as FolderInformation;
            var statProvider = (IFolderStatProvider)e.Parameter;
            var appState = App.State;

            var newServerExport = new NewServerExport(appState)
            {
                Name = folderInfoIfFolder?.NameWithPathFallback ?? appState.PatternCollection.ShortBaseFilename,
                ReturnEmail = ClientServerSettings.Singleton.ReturnEmail.NullIfEmpty() ?? $"{Environment.UserName}@{Environment.MachineName}"
            };

            TryUseServerJobDirectoryFromConnection();

            var dlg = new NewServerExportWindow(newServerExport)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            bool? uresp = this.VisualizeModalDialog(dlg);

            if (uresp != true)
            {
                return;
            }

            ClientServerSettings.Singleton.ReturnEmail = newServerExport.ReturnEmail;

            ServerExport export = null;

            if (ProgressWindow.Execute(this, Message.BuildServerExport.Translate(), pcb => export = newServerExport.Execute(pcb, folderInfoIfFolder), true) && export != null)
            {
                statProvider.AddServerExport(export);
            }
        }

        private void ImportCsvHashSetsCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = App.State.IsConnected && CockpitLicense.Singleton.FeatureAdditionalHashes;
        }

        private void ImportCsvHashSetsCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            HashSourceInfo.ImportCsv(App.State, null);
        }

        /// <summary>
        /// confirmed starts true, so Yes is the default button. The filter accepts every file and
        /// only reports progress every 250 files; with 900 files that happens at 250, 500 and 750.
        /// </summary>
        private void RemoveAllFlaggedFilesCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            int noFiles = App.State.GetFlaggedForProcessingCount(out _);
            bool confirmed = true;

            this.ShowYesNoQueryMessageBox(ref confirmed, false, TitleOrCaption.DbCleanup, UserQuestion.ReallyRemoveAllFlaggedFromDatabase, noFiles);

            if (!confirmed)
            {
                return;
            }

            AnonymousAppUsageCollector.Track(MaWiCoBi.RemoveAllFlaggedFiles, 1, noFiles);

            ProgressWindow.Execute(this, TitleOrCaption.DbCleanup.Translate(), pcb =>
            {
                int counter = 0;

                Func<File, int, bool> filter = (file, totalCount) =>
                {
                    if (++counter % 250 == 0)
                    {
                        pcb.SetProgress(counter, totalCount, "{0:n0} / {1:n0}", counter, totalCount);
                    }

                    return true;
                };

                App.State.RemoveAllFlaggedForProcessingFiles(pcb, filter: filter, isDeletion: false);
            }, true);
        }

        /// <summary>
        /// Three answers: Yes deletes permanently, No moves the files to the recycle bin, and
        /// Cancel aborts; No is the default button. The licence is checked only after the question
        /// and needs a valid licence with the delete feature, unless
        /// DebuggerTools.IsDortarenValidatedUser holds.
        /// </summary>
        private void DeleteAllFlaggedFilesCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            int noFiles = App.State.GetFlaggedForProcessingCount(out long noBytes);

            if (noFiles == 0)
            {
                MessageBox.Show(this, Message.NoFilesToDelete.Translate(), Message.ImpossibleDeleteOperation.Translate());
                return;
            }

            var userAnswer = MessageBox.Show(this,
                                             Message.ReallyDeleteAllFlagsFromFiles.Translate(noFiles, SIUnitConverter.Convert(noBytes, false, 2, "B", " ", null)),
                                             Message.DeletingFilesConfirmMessageBoxTitle.Translate(),
                                             MessageBoxButton.YesNoCancel,
                                             MessageBoxImage.Question,
                                             MessageBoxResult.No);

            if (userAnswer == MessageBoxResult.Cancel)
            {
                return;
            }

            if (!LicenseInformation.Default.LicenseIsValid || !CockpitLicense.Singleton.FeatureDelete)
            {
                if (!DebuggerTools.IsDortarenValidatedUser)
                {
                    throw new PureInformativeException(Message.LicensedFeatureWarning.Translate(), Message.LicensedFeatureTitle.Translate(), this, MessageBoxImage.Information);
                }
            }

            int deletedFilesCount = 0;
            long deletedFilesSize = 0L;

            try
            {
                AnonymousAppUsageCollector.Track(MaWiCoBi.DeleteAllFlaggedFiles, 1, noFiles);

                ProgressWindow.Execute(this, Message.DeletingFiles.Translate(), pcb =>
                {
                    bool useRecycleBin = userAnswer == MessageBoxResult.No;
                    int counter = 0;

                    // Decides per file whether it leaves the database: true only when the file is
                    // gone from disk after the delete attempt, so files that could not be deleted
                    // stay in the database. The count includes files that were already missing,
                    // but their size is added only when Delete returned true. The progress line
                    // every 250 files shows the size so far in megabytes, for example 2,500,000
                    // bytes as 2.5.
                    Func<File, int, bool> filter = (file, totalCount) =>
                    {
                        if (++counter % 250 == 0)
                        {
                            pcb.SetProgress(counter, totalCount, Message.DeletedFilesStatusLineFormat.Translate(counter, deletedFilesSize / 1e6, file.ParentFolder?.ToVfs()));
                        }

                        bool deleted = file.Delete(useRecycleBin);

                        if (file.Exists() == FileSystemExistence.None)
                        {
                            ++deletedFilesCount;

                            if (deleted)
                            {
                                deletedFilesSize += file.Size;
                            }

                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    };

                    App.State.RemoveAllFlaggedForProcessingFiles(pcb, filter, true);
                }, true);
            }
            finally
            {
                // The finally block runs even when deletion throws or is canceled: it refreshes
                // statistics when anything was deleted and always shows the totals reached.
                if (deletedFilesCount > 0)
                {
                    App.State.FolderTreeController.ReloadOutdatedStatisticsOnly();
                }

                MessageBox.Show(this, string.Format("Total: {0:n0} ({1})", deletedFilesCount, SIUnitConverter.Convert(deletedFilesSize, false, 2, "B", " ", null)), Message.DeletingFiles.Translate());
            }
        }

        private void HasFlaggedFilesCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = App.State.IsConnected && App.State.HasFlaggedFiles;
        }

        /// <summary>
        /// The command's own text serves as the caption of the result box.
        /// </summary>
        private void RemoveAllProcessingFlagsCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var cmd = (RoutedUICommand)e.Command;

            int count = App.State.RemoveAllProcessingFlags();

            AnonymousAppUsageCollector.Track(MaWiCoBi.RemoveAllProcessingFlags, 1, count);
            MessageBox.Show(this, Message.RemovedAllProcessingFlagsFrom.Translate(count), cmd.Text);
        }

        #endregion

        #region event handler methods - debug

        private void WpfBindingLeaksMenuItemClick(object sender, RoutedEventArgs e)
        {
            Window wnd = new ReflectPropertyDescriptorWindow();
            wnd.Owner = this;
            wnd.ShowDialog();
        }

        /// <summary>
        /// Needs an open database; the debug window is disposed after its modal run.
        /// </summary>
        private void SqlMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (!App.State.IsConnected)
            {
                return;
            }

            using (var dlg = new SqlDebugWindow())
            {
                this.VisualizeModalDialog(dlg);
            }
        }

        #endregion

        #region event handler methods - XmlDockSite

        /// <summary>
        /// Each closed document that takes part in document communication is notified after the
        /// dock site has closed it.
        /// </summary>
        private void DockSiteOnWindowClosed(object sender, DockingWindowsEventArgs e)
        {
            foreach (var dockingWindow in e.Windows)
            {
                if (dockingWindow is IDocWindowCommunication docWin)
                {
                    logger.Info("DockSiteOnWindowClosed: " + dockingWindow.Title);
                    docWin.NotifyClosed();
                }
            }
        }

        /// <summary>
        /// Any participating document whose CanClose returns false vetoes the whole batch; the
        /// check is skipped while database-specific documents are closed on disconnect.
        /// </summary>
        private void DockSiteOnWindowClosing(object sender, DockingWindowsEventArgs e)
        {
            if (this.isClosingAllDocWindowCommunicationWindows)
            {
                return;
            }

            foreach (var dockingWindow in e.Windows)
            {
                if (dockingWindow is IDocWindowCommunication docWin)
                {
                    logger.Info("DockSiteOnWindowClosing: " + dockingWindow.Title);

                    if (!docWin.CanClose())
                    {
                        e.Cancel = true;
                        return;
                    }
                }
            }
        }

        #endregion

        #region app-state event handler methods

        /// <summary>
        /// The disconnect event can be raised from another thread, so the windows are closed on the
        /// UI thread. Invoke waits, so they are closed before the disconnect goes on.
        /// </summary>
        private void OnDisconnectingDb(object sender, EventArgs eventArgs)
        {
            Action code = this.CloseAllDocWindowCommunicationWindows;

            if (this.Dispatcher.CheckAccess())
            {
                code();
            }
            else
            {
                this.Dispatcher.Invoke(code);
            }
        }

        #endregion

        #region private instance methods

        /// <summary>
        /// Iterates over a copy because closing removes windows from the documents collection. Only
        /// documents reporting IsDatabaseSpecific are closed, and the flag is reset in finally so a
        /// throwing close does not leave the veto switched off.
        /// </summary>
        private void CloseAllDocWindowCommunicationWindows()
        {
            try
            {
                this.isClosingAllDocWindowCommunicationWindows = true;

                foreach (var dockingWindow in this.dockSite.Documents.ToArray())
                {
                    if (dockingWindow is IDocWindowCommunication docWin && docWin.IsDatabaseSpecific)
                    {
                        dockingWindow.Close();
                    }
                }
            }
            finally
            {
                this.isClosingAllDocWindowCommunicationWindows = false;
            }
        }

        /// <summary>
        /// Every new document gets copies of this window's command bindings before it is added, so
        /// routed commands raised inside it reach these handlers; documents implementing
        /// ISpreadCommandBindings pass them on to their own children. focus true activates the
        /// document, false only opens it.
        /// </summary>
        private void AddNewDocument(DocumentWindow doc, bool focus)
        {
            doc.CommandBindings.AddRange(this.CommandBindings);

            if (doc is ISpreadCommandBindings sdb)
            {
                sdb.SpreadCommandBindings();
            }

            this.dockSite.DocumentWindows.Add(doc);

            if (focus)
            {
                doc.Activate(focus);
            }
            else
            {
                doc.Open();
            }
        }

        /// <summary>
        /// Creates a missing document through its parameterless constructor with the app state as
        /// data context, then defers to the general overload below.
        /// </summary>
        private T ActivateOrCreateDocument<T>(Func<T, bool> predicate = null)
            where T : DocumentWindow, IDocWindowCommunication, new()
        {
            return this.ActivateOrCreateDocument(() =>
            {
                return new T
                {
                    DataContext = App.State
                };
            }, predicate);
        }

        /// <summary>
        /// Looks for open document windows of type T, filtered by the predicate when one is given.
        /// SingleOrDefault throws when more than one matches, so at most one such window may exist
        /// per predicate. A missing window is created and added with focus; an existing one is
        /// activated.
        /// </summary>
        [NotNull]
        private T ActivateOrCreateDocument<T>(Func<T> creator, Func<T, bool> predicate = null)
            where T : DocumentWindow, IDocWindowCommunication
        {
            var seq = this.dockSite.DocumentWindows.OfType<T>();

            if (predicate != null)
            {
                seq = seq.Where(predicate);
            }

            T result = seq.SingleOrDefault();

            if (result == null)
            {
                result = creator();
                this.AddNewDocument(result, true);
            }
            else
            {
                result.Activate();
            }

            return result;
        }

        private void AddFolderInfoToScanQueueCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = e.Parameter is FolderInformation || e.Parameter is FolderTreeSnapshot;
        }

        /// <summary>
        /// A folder parameter queues that folder, and a snapshot queues every virtual root found in
        /// it; folders without an existing file-system path are skipped. PathToAdd must be set
        /// before each AddPathToQueue call, which receives the server-connection licence feature.
        /// The scan part is activated even when nothing was queued.
        /// </summary>
        private void AddFolderInfoToScanQueueCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var snapshot = e.Parameter as FolderTreeSnapshot;

            var paths = snapshot == null ? new[]
                                            {
                                                (FolderInformation)e.Parameter
                                            } :
                snapshot.SearchAllVirtualRoots();

            foreach (var folderInfo in paths)
            {
                var vfs = folderInfo.Folder.ToVfs();

                if (vfs.HasFileSystemPath && vfs.Exists)
                {
                    App.State.ScanState.PathToAdd = vfs.GetFileSystemPath();
                    App.State.ScanState.AddPathToQueue(CockpitLicense.Singleton.FeatureServerConnection);
                }
            }

            this.partScan.Activate();
        }

        private void UseAsScanSourceCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Disabled when the parameter already is the scan source's filter provider. A
            // parameter that is not an IFileFilterProvider yields null through as, so executing
            // the command clears the filter provider.
            e.CanExecute = (e.Parameter is IFileFilterProvider || e.Parameter is FolderTreeSnapshot) && App.State.SearchPreparation.ScanSource.FilterProvider != (e.Parameter as IFileFilterProvider);
        }

        private void UseAsScanSourceCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var fileFilterProvider = e.Parameter as IFileFilterProvider;

            App.State.SearchPreparation.ScanSource.FilterProvider = fileFilterProvider;
            this.EnsureFilesSourcesVisible();
        }

        private void UseAsRepoSourceCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // RepoSource is cast to FilesSource; otherwise the same rules as for the scan source
            // apply, including clearing the provider for parameters that are not filter providers.
            e.CanExecute = (e.Parameter is IFileFilterProvider || e.Parameter is FolderTreeSnapshot) && ((FilesSource)App.State.SearchPreparation.RepoSource).FilterProvider != (e.Parameter as IFileFilterProvider);
        }

        private void UseAsRepoSourceCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var fileFilterProvider = e.Parameter as IFileFilterProvider;

            ((FilesSource)App.State.SearchPreparation.RepoSource).FilterProvider = fileFilterProvider;
            this.EnsureFilesSourcesVisible();
        }

        private void SelectScanItemFolderInOverviewCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (e.Parameter as IVfsFolder != null) && (App.State?.FolderTreeController?.CurrentSnapshot?.HasRoots == true);
        }

        /// <summary>
        /// The active dock window is remembered first; if the folder cannot be selected in the
        /// overview, that window is activated again before the message appears.
        /// </summary>
        private void SelectScanItemFolderInOverviewCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var vfsFolder = (IVfsFolder)e.Parameter;
            var opener = this.dockSite.ActiveWindow;

            if (!this.partOverview.TrySelectFolder(vfsFolder))
            {
                opener?.Activate();

                MessageBox.Show(this, Message.FolderDoesntLongerExist.Translate());
            }
        }

        /// <summary>
        /// Enabled only for groups with a positive group number; meta groups must also be
        /// non-empty.
        /// </summary>
        private void FlagEntireImageGroupAsFalsePositivesCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var group = e.Parameter as ImageGroup;
            var metaGroup = group as ImageMetaGroup;

            e.CanExecute = group != null && group.GroupNumber > 0 && (metaGroup == null || !metaGroup.IsEmpty);
        }

        private void FlagEntireImageGroupAsFalsePositiveMistakeCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            int countOfChanges = ((ImageGroup)e.Parameter).FlagEntireGroupAsFalsePositives(FalsePositiveKind.OnMistake);
            AnonymousAppUsageCollector.Track(MaWiCoBi.FlagEntireImageGroupAsFalsePositiveMistake, 1, countOfChanges);

            MessageBox.Show(Message.CountOfFlagEntireImageGroupAsFalsePositiveMistake.Translate(countOfChanges), Message.Apply.Translate());
        }

        private void FlagEntireImageGroupAsFalsePositiveSeriesCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            int countOfChanges = ((ImageGroup)e.Parameter).FlagEntireGroupAsFalsePositives(FalsePositiveKind.OnSeries);
            AnonymousAppUsageCollector.Track(MaWiCoBi.FlagEntireImageGroupAsFalsePositiveSeries, 1, countOfChanges);
            MessageBox.Show(Message.CountOfFlagEntireImageGroupAsFalsePositiveSeries.Translate(countOfChanges), Message.Apply.Translate());
        }

        /// <summary>
        /// The selection commands need more than one item in the wrapper's multi-selection.
        /// </summary>
        private void FlagSelectionAsFalsePositivesCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var group = e.Parameter as ImageGroupWrapper;
            e.CanExecute = group != null && group.MultiSelection != null && group.MultiSelection.Count > 1;
        }

        private void FlagSelectionAsFalsePositiveMistakeCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            int countOfChanges = ((ImageGroupWrapper)e.Parameter).ApplyFalsePositiveChangeOnSelection(FalsePositiveKind.OnMistake);
            AnonymousAppUsageCollector.Track(MaWiCoBi.FlagSelectionAsFalsePositiveMistake, 1, countOfChanges);
            MessageBox.Show(Message.CountOfFlagEntireImageGroupAsFalsePositiveMistake.Translate(countOfChanges), Message.Apply.Translate());
        }

        private void FlagSelectionAsFalsePositiveSeriesCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            int countOfChanges = ((ImageGroupWrapper)e.Parameter).ApplyFalsePositiveChangeOnSelection(FalsePositiveKind.OnSeries);
            AnonymousAppUsageCollector.Track(MaWiCoBi.FlagSelectionAsFalsePositiveSeries, 1, countOfChanges);
            MessageBox.Show(Message.CountOfFlagEntireImageGroupAsFalsePositiveSeries.Translate(countOfChanges), Message.Apply.Translate());
        }

        /// <summary>
        /// FalsePositiveKind.None goes through the same group method as the flag commands and
        /// clears the false-positive marks of the whole group; the change count feeds both tracking
        /// and the message.
        /// </summary>
        private void RemoveEntireImageGroupFalsePositivesCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            int countOfChanges = ((ImageGroup)e.Parameter).FlagEntireGroupAsFalsePositives(FalsePositiveKind.None);
            AnonymousAppUsageCollector.Track(MaWiCoBi.RemoveEntireImageGroupFalsePositives, 1, countOfChanges);
            MessageBox.Show(Message.CountOfFlagEntireImageGroupAsFalsePositiveNone.Translate(countOfChanges), Message.Apply.Translate());
        }

        #endregion

        #region public instance methods - implemented from IUserFeedback

        /// <summary>
        /// UI settings for the app state come directly from the application settings.
        /// </summary>
        IUISettings IUserFeedback.UISettings => Settings.Default;

        #endregion

        #region private types

        /// <summary>
        /// Identifiers passed to AnonymousAppUsageCollector. The values are explicit, so inserting
        /// or reordering members leaves the numbers of existing members unchanged.
        /// </summary>
        private enum MaWiCoBi
        {
            RestoreLastSavedLayout = 0,
            ResetWindowLayout = 1,
            CreateNewDB = 2,
            RemoveAllFlaggedFiles = 3,
            DeleteAllFlaggedFiles = 4,
            RemoveAllProcessingFlags = 5,
            ExpandFoldersWithProcessingFlags = 6,
            ExpandFoldersWithErrors = 7,
            ExpandFoldersWithServerExports = 8,
            OpenInWindowsExplorer = 9,
            ApplyImageCategoriesToEntireSearchResult = 10,
            ApplyImageCategoriesToSelectedFiles = 11,
            MergeAllHitGroupCategories = 12,
            FlagEntireImageGroupAsFalsePositiveMistake = 13,
            FlagEntireImageGroupAsFalsePositiveSeries = 14,
            FlagSelectionAsFalsePositiveMistake = 15,
            FlagSelectionAsFalsePositiveSeries = 16,
            RemoveEntireImageGroupFalsePositives = 17,
            RemoveFolderRecursively = 18,
            RemoveMissingFilesRecursively = 19,
            InvertFlagsRecursively = 20,
            SetFlagsRecursively = 21,
            UnsetFlagsRecursively = 22,
            RelocateFolder = 23
        }

        #endregion
    }
}
