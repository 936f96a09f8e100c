/*
 * Checks in the background whether a change log has new versions and shows them in a
 * ChangeLogWindow owned by the main window. The constructor decides from the forced or configured
 * interval whether to check at all. It then loads the change log on a worker task and handles the
 * result back on the constructing UI thread. The window opens only once the owner window is loaded
 * and either versions were added or a manual check asked for it. The last check date is stamped
 * when the window is shown, or when a load succeeds with nothing new.
 */
#region Using Directives

using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SolriNix.Common;
using SolriNix.Common.BugServiceReference;
using SolriNix.Common.UpdateCheck;
using SolriNix.Public.Basics;
using SolriNix.WPF.CommonWindows;
using JetBrains.Annotations;
using NLog;

#endregion

namespace SolriNix.WPF.Controls {
	public class UpdateChecker {
		/// <summary>
		/// Throws when app is null, or when a check is due but the current thread has no
		/// SynchronizationContext. When checks are disabled or not yet due, it returns early and
		/// leaves the change log and sync context null, so the instance never shows a window.
		/// </summary>
		public UpdateChecker([NotNull] IVersionHolderWithAppName app,
			[CanBeNull] UpdateCheckInterval? forcedInterval = null,
			[CanBeNull] IUpdateCheckInterval config = null,
			Action<ChangeLog.LoadOptions> loadOptionsConfigurator = null) {
			if (app == null) {
				throw new ArgumentNullException("app");
			}

			if (config == null) {
				config = app.AppSettings as IUpdateCheckInterval;
			}

			this.app = app;
			this.config = config;

			if (config != null) {
				// A forced interval wins over the configured one, so ManualCheck's EveryRun checks
				// even when checks are disabled in settings. Without any config, every
				// construction checks.
				var interval = forcedInterval ?? config.UpdateCheckInterval;
				if (interval == UpdateCheckInterval.Disabled) {
					return;
				}

				if (interval != UpdateCheckInterval.EveryRun) {
					// The enum's numeric value is used as a day count from the start of the last
					// check day. A last check on the 3rd at 17:00 with a value of 7 gives a next
					// check at midnight starting the 10th.
					var lastCheckDate = DateTime.SpecifyKind(config.LastUpdateCheck, DateTimeKind.Local).Date;
					var nextCheck = lastCheckDate.AddDays((double) interval);
					if (DateTime.Now < nextCheck) {
						return;
					}
				}
			}

			this.loadOptionsConfigurator = loadOptionsConfigurator;

			syncContext = SynchronizationContext.Current;
			if (syncContext == null) {
				throw new InvalidOperationException(
					"Must be constructed from a (GUI) thread with " + "SynchronizationContext!");
			}

			changelog = new ChangeLog();
			// Subscribed before the load starts so no added version is missed; HandleTaskResult
			// unsubscribes again.
			changelog.Versions.CollectionChanged += VersionsOnCollectionChanged;

			Task.Factory
				.StartNew(LoadChangeLog)
				.ContinueWith(HandleTaskResult, TaskScheduler.FromCurrentSynchronizationContext());
		}

		private readonly IVersionHolderWithAppName app;
		private readonly IUpdateCheckInterval config;
		private readonly Action<ChangeLog.LoadOptions> loadOptionsConfigurator;
		private readonly SynchronizationContext syncContext;
		private readonly ChangeLog changelog;
		private readonly CancellationTokenSource cts = new CancellationTokenSource();
		private Window mainWindow;
		private IEditionProvider editionAccessor;
		private ChangeLogWindow logWindow;
		/// <summary>
		/// Set by added versions or by a manual request, and cleared when the version list is
		/// reset.
		/// </summary>
		private bool logWindowShouldBeShown;

		public static readonly ICommand ManualCheckCommand = new DirectCommand(ExecuteManualCheck, CanExecuteManualCheck);
		public static readonly ICommand FullChangelogCommand = new DirectCommand(ExecuteFullChangelog, CanExecuteManualCheck);
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Activates a ChangeLogWindow the owner already owns instead of opening a second one.
		/// Otherwise it builds a checker with EveryRun, which always passes the interval test, and
		/// marks the window as wanted so it opens even if no versions are added.
		/// </summary>
		public static void ManualCheck(
			IVersionHolderWithAppName app,
			Window ownerWindow,
			IEditionProvider editionProvider,
			Action<ChangeLog.LoadOptions> loadOptionsConfigurator) {
			AnonymousWpfAppUsageCollector.TrackFeatureUse(WpfCclFeature.ManualUpdateCheck);
			var existingWindow = ownerWindow.OwnedWindows.OfType<ChangeLogWindow>().SingleOrDefault();
			if (existingWindow != null) {
				existingWindow.Activate();
				return;
			}

			var checker = new UpdateChecker(
				app,
				UpdateCheckInterval.EveryRun,
				loadOptionsConfigurator: loadOptionsConfigurator) {logWindowShouldBeShown = true};
			checker.SetMainWindowForOwnership(ownerWindow, editionProvider);
		}

		public static Version TryGetLastUsedVersionFromAppSettings(ApplicationSettingsBase settings) {
			var localFileSettingsProvider = settings.Providers.OfType<LocalFileSettingsProvider>().FirstOrDefault();
			if (localFileSettingsProvider == null)
				return null;

			var methodInfo = localFileSettingsProvider.GetType()
				.GetMethod(
					"GetPreviousConfigFileName",
					BindingFlags.Instance | BindingFlags.NonPublic);

			if (methodInfo == null)
				return null;

			var fileName = ((Func<bool, string>) Delegate.CreateDelegate(
				typeof(Func<bool, string>),
				localFileSettingsProvider,
				methodInfo)).Invoke(false);

			if (string.IsNullOrEmpty(fileName))
				return null;

			var fileInfo = new FileInfo(fileName);
			var directoryInfo = fileInfo.Directory;
			if (directoryInfo == null)
				return null;

			Version version;
			Version.TryParse(directoryInfo.Name, out version);

			return version;
		}

		/// <summary>
		/// Falls back to the app settings for the edition provider. If the window is not loaded
		/// yet, the attempt to show is deferred to its Loaded event.
		/// </summary>
		public void SetMainWindowForOwnership(Window window, IEditionProvider editionProvider = null) {
			editionAccessor = editionProvider ?? (app.AppSettings as IEditionProvider);
			if (window.IsLoaded) {
				mainWindow = window;
				ShowWindowIfNeededAndPossible();
				return;
			}

			window.Loaded += MainWindowGotLoaded;
		}

		/// <summary>
		/// Guards both commands, because their Execute handlers dereference these values without
		/// checks.
		/// </summary>
		private static bool CanExecuteManualCheck(object arg) {
			return
				LicenseInformation.Default != null &&
					LicenseInformation.Default.VersionHolder != null &&
						Application.Current != null && Application.Current.MainWindow != null;
		}

		private static void ExecuteManualCheck(object obj) {
			var editionAccessor = obj as IEditionProvider;
			// The configurator runs last in OnOptionsConfigurator, so clearing the last seen
			// version here overrides the one taken from settings.
			ManualCheck(
				LicenseInformation.Default.VersionHolder,
				Application.Current.MainWindow,
				editionAccessor,
				options => { options.LastSeenChangeLogVersion = null; });
		}

		private static void ExecuteFullChangelog(object obj) {
			var editionAccessor = obj as IEditionProvider;
			ManualCheck(
				LicenseInformation.Default.VersionHolder,
				Application.Current.MainWindow,
				editionAccessor,
				options => { options.LoadEntireChangeLog = true; });
		}

		/// <summary>
		/// Unsubscribes first so this runs once, then re-enters with the window now loaded and the
		/// already resolved edition provider.
		/// </summary>
		private void MainWindowGotLoaded(object sender, RoutedEventArgs e) {
			var window = (Window) sender;
			window.Loaded -= MainWindowGotLoaded;

			SetMainWindowForOwnership(window, editionAccessor);
		}

		private void VersionsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
			switch (e.Action) {
			case NotifyCollectionChangedAction.Add:
				logWindowShouldBeShown = true;
				ShowWindowIfNeededAndPossible();
				break;
			case NotifyCollectionChangedAction.Reset:
				logWindowShouldBeShown = false;
				break;
			}
		}

		private void LoadChangeLog() {
			changelog.Load(app, OnOptionsConfigurator);
		}

		/// <summary>
		/// When no last seen version is set yet and the settings implement IChangelogInfo, it is
		/// taken from settings. An empty stored value is first seeded from the previous config
		/// folder's version and saved. A stored string that is not a version makes the Version
		/// constructor throw. The caller's configurator runs last.
		/// </summary>
		private void OnOptionsConfigurator(ChangeLog.LoadOptions options) {
			options.SyncContext = syncContext;
			options.CancellationToken = cts.Token;

			var changeLogProvider = app.AppSettings as IChangelogInfo;

			if (options.LastSeenChangeLogVersion == null && changeLogProvider != null) {
				var appSettings = app.AppSettings as ApplicationSettingsBase;

				if (string.IsNullOrEmpty(changeLogProvider.LastSeenChangeLogVersion) && appSettings != null) {
					var lastUsedVersion = TryGetLastUsedVersionFromAppSettings(appSettings);
					if (lastUsedVersion != null) {
						changeLogProvider.LastSeenChangeLogVersion = lastUsedVersion.ToString();
						changeLogProvider.Save();
					}
				}

				if (!string.IsNullOrEmpty(changeLogProvider.LastSeenChangeLogVersion)) {
					options.LastSeenChangeLogVersion = new Version(changeLogProvider.LastSeenChangeLogVersion);
				}
			}

			if (loadOptionsConfigurator != null) {
				loadOptionsConfigurator(options);
			}
		}

		private void ShowWindowIfNeededAndPossible() {
			// Any one of these blocks showing: no change log (the check was skipped), the owner is
			// not loaded yet, this checker already opened a window (logWindow is never reset), or
			// nothing asks for it.
			if (changelog == null || mainWindow == null || logWindow != null || !logWindowShouldBeShown)
				return;

			logWindow = new ChangeLogWindow(changelog, editionAccessor) {
				Owner = mainWindow,
				ShowActivated = true
			};

			logWindow.Closed += OnLogWindowOnClosed;
			logWindow.Show();

			// Stamping only after a successful load means a failed check is tried again on the
			// next run.
			if (changelog.LoadException == null)
				UpdateLastCheckDate();
		}

		private void OnLogWindowOnClosed(object sender, EventArgs e) {
			var senderWindow = (ChangeLogWindow) sender;
			senderWindow.Closed -= OnLogWindowOnClosed;

			cts.Cancel();

			var changeLogProvider = app.AppSettings as IChangelogInfo;

			if (changelog.LoadException == null && changeLogProvider != null) {
				if (changelog.LoadMode == ChangeLog.Mode.Full || changelog.LoadMode == ChangeLog.Mode.FirstUse) {
					changeLogProvider.LastSeenChangeLogVersion = app.Version.ToString();
				}
			}
		}

		private void UpdateLastCheckDate() {
			if (config == null)
				return;

			config.LastUpdateCheck = DateTime.Now;
			logger.Info("set LastUpdateCheck to: {0:o}", config.LastUpdateCheck);
			config.Save();
		}

		/// <summary>
		/// Runs on the UI thread, where a failed load is shown in the exception window without
		/// ending the program. Unsubscribing first means later collection changes no longer open
		/// the window.
		/// </summary>
		private void HandleTaskResult(Task task) {
			changelog.Versions.CollectionChanged -= VersionsOnCollectionChanged;

			if (task.Exception != null) {
				ExceptionWindow.HandleException(new Exception("Update check crashed!", task.Exception));
				return;
			}

			// With new versions the date is stamped when the window is shown; with none, the
			// successful load itself counts as the check.
			if (changelog.LoadException == null && changelog.Versions.Count == 0)
				UpdateLastCheckDate();
		}
	}
}
