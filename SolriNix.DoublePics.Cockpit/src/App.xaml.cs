/*
 * Starts the WPF desktop shell: OnStartup licenses components, localizes docking captions, creates
 * the shared AppState, loads the recent-database list, builds the main window and fills the
 * taskbar jump list. OpenExistingDb checks a chosen database inside a cancellable progress window
 * before handing it to AppState. A DisconnectingDb handler moves the closing database to the top
 * of the recent list. Unhandled exceptions from the dispatcher, from unobserved tasks and from
 * callers of HandleException all end in InternalHandleException, which may shut the application
 * down. OnExit saves settings only on a zero exit code and then disposes AppState.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ActiproSoftware.Products.Docking;
using SolriNix.WPF.Controls;
using JetBrains.Annotations;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Shell;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.Common.BugServiceReference;
using SolriNix.Common.UpdateCheck;
using SolriNix.DoublePics.AppState;
using SolriNix.DoublePics.ForensicReports;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.HierarchicalSettings;
using SolriNix.Public.Basics;
using SolriNix.DoublePics.Cockpit.Properties;
using SolriNix.DoublePics.Cockpit.SpecialViewModels;
using SolriNix.DoublePics.Core;
using SolriNix.WPF.CommonWindows;
using NLog;
using Application = System.Windows.Application;

namespace SolriNix.DoublePics.Cockpit
{
	using System.Runtime;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using System.Threading.Tasks;
	using System.Windows.Shell;

	using SolriNix.DoublePics.AppState.UserFeedback;

	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : INotifyPropertyChanged
	{
		#region statics

		/// <summary>
		/// Attached property, false by default. Setting it on a Window switches AllowsTransparency
		/// through the callback below, and on any other target it has no effect.
		/// </summary>
		public static readonly DependencyProperty EnableWindowTransparencyProperty = DependencyProperty.RegisterAttached(
			"EnableWindowTransparency",
			typeof(bool),
			typeof(App),
			new FrameworkPropertyMetadata(false, EnableWindowTransparencyPropertyChangedCallback));

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		[CanBeNull]
		public static App CurrentApp => Current as App;

		/// <summary>
		/// Null when the running Application is not an App, or before OnStartup has assigned
		/// AppState.
		/// </summary>
		[CanBeNull]
		public static AppState.AppState State => CurrentApp?.AppState;

		public static void HandleException(Exception ex)
		{
			CurrentApp.InternalHandleException(ex);
		}

		public static void SetEnableWindowTransparency(Window target, bool isEnabled)
		{
			target.SetValue(EnableWindowTransparencyProperty, isEnabled);
		}

		private static void TranslateDocking(SRName name, string text)
		{
			SR.SetCustomString(name.ToString(), text);
		}

		/// <summary>
		/// The Conditional attribute removes calls to this method, with their arguments, from
		/// non-DEBUG builds. It logs text five times as a warning and sleeps delay/10 after each:
		/// the default 750 gives 75 ms pauses, 375 ms in all, and zero or a negative delay skips
		/// the sleeps.
		/// </summary>
		[Conditional("DEBUG")]
		internal static void SignificantStartupProgress(string text, int delay = 750)
		{
			for (var n = 0; n < 5; n++)
			{
				logger.Warn(text);
				if (delay > 0)
					Thread.Sleep(delay / 10);
			}
		}

		/// <summary>
		/// Lazily yields three fixed tasks, each restarting the same executable with a different
		/// command-line argument and the Documents folder as working directory. Only the first
		/// title is translated; the language tasks keep fixed strings so each reads in the language
		/// it selects.
		/// </summary>
		private static IEnumerable<JumpTask> FixedJumpTasks()
		{
			var processFilename = FileSystemTools.ProcessFilename;
			var workingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

			yield return new JumpTask
			{
				Title = Message.StartupWithoutDBs.Translate(),
				Description = Message.StartupWithoutDBsDescription.Translate(),
				ApplicationPath = processFilename,
				Arguments = "NODB",
				WorkingDirectory = workingDirectory,
			};

			yield return new JumpTask
			{
				Title = "DEUTSCH erzwingen",
				Description = "Startet eine neue DoublePics-Cockpit-Instanz in deutscher Sprache, unabhängig von den Betriebssystemeinstellungen",
				ApplicationPath = processFilename,
				Arguments = "lang:de",
				WorkingDirectory = workingDirectory,
			};

			yield return new JumpTask
			{
				Title = "force ENGLISH",
				Description = "Starts a new DoublePics-Cockpit instance using English culture, ignoring operating system settings",
				ApplicationPath = processFilename,
				Arguments = "lang:en",
				WorkingDirectory = workingDirectory,
			};
		}

		/// <summary>
		/// Assigning AllowsTransparency throws once the window has been shown, so a failure is only
		/// logged and the window keeps its current setting.
		/// </summary>
		private static void EnableWindowTransparencyPropertyChangedCallback(DependencyObject target, DependencyPropertyChangedEventArgs e)
		{
			var newvalue = (bool)e.NewValue;

			var w = target as Window;
			if (w == null) return;

			try
			{
				w.AllowsTransparency = newvalue;
			}
			catch (Exception ex)
			{
				logger.Warn(ex.Message);
			}
		}

		/// <summary>
		/// Searches the whole exception tree, following every inner of an AggregateException and
		/// the InnerException chain of any other exception. It returns true at the first
		/// DongleRemovedException.
		/// </summary>
		private static bool IsDongleRemovedException(Exception ex)
		{
			if (ex is DongleRemovedException)
				return true;

			var aggregateException = ex as AggregateException;
			if (aggregateException != null)
				return aggregateException.InnerExceptions.Any(IsDongleRemovedException);

			return ex.InnerException != null && IsDongleRemovedException(ex.InnerException);
		}
		#endregion

		public MainWindow MainWindowSingleton { get; private set; }

		public AppState.AppState AppState { get; private set; }

		public ObservableCollection<RecentlyUsedDatabase> RecentlyUsedDBs { get; private set; }

		public App()
		{
			AnonymousWpfAppUsageCollector.HookCommonEvents(this);
		}

		private JumpList jumpList;

		/// <summary>
		/// This event is not raised on the UI thread, so the report is posted to the Dispatcher.
		/// SetObserved keeps the runtime from escalating the exception.
		/// </summary>
		private void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
		{
			Dispatcher.BeginInvoke(new Action<Exception>(InternalHandleException), e.Exception);
			e.SetObserved();
		}

		private void InternalHandleException(Exception ex)
		{
			// Logging comes first so the error is recorded even when the dispatcher is shutting
			// down and no window can be shown.
			logger.Fatal(ex, "unhandled");

			/* Specifically handle the case where the dispatcher is shutting down, so we don't try to show 
			   a windows on an unexisting dispatcher. */
			if (Dispatcher.HasShutdownStarted)
				return;

			// Walks the InnerException chain for the first WarningException or
			// PureInformativeException and shows that instead of its wrapper. For example, an
			// AggregateException holding one PureInformativeException displays just the
			// informative message. An AggregateException with more than one inner stops the search
			// because no single cause can be picked, while one with a single inner continues,
			// since its InnerException is that inner.
			for (var inner = ex; inner != null; inner = inner.InnerException)
			{
				if (inner is WarningException || inner is PureInformativeException)
				{
					ex = inner;
					break;
				}

				var aggregateException = inner as AggregateException;
				if (aggregateException != null)
				{
					if (aggregateException.InnerExceptions.Count > 1)
						break;
				}
			}

			// The report window is owned by the main window's top modal window when there is one,
			// otherwise by the main window. CustomExceptionPreparation adds the last used database
			// to any report.
			ExceptionWindow.HandleException(
				(MainWindow as Cockpit.MainWindow)?.TopModalWindow ?? this.MainWindow,
				ex,
				CustomExceptionPreparation);

			// After the report has been shown, a removed dongle ends the application. A type's
			// metadata token is never zero, so OnExit skips saving settings.
			if (IsDongleRemovedException(ex))
				Shutdown(typeof(DongleRemovedException).MetadataToken);
		}

		private void CustomExceptionPreparation(CreateReportRequest createReportRequest)
		{
			// Passes the base name of the last database opened successfully; OpenExistingDb clears
			// it while an open is in progress.
			createReportRequest.FillPrimaryConnection(Settings.Default.LastUsedDbBaseName);
		}

		private void ApplicationDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			InternalHandleException(e.Exception);
			// The exception is marked handled only once the main window exists; before that it
			// stays unhandled and WPF ends the process.
			e.Handled = Cockpit.MainWindow.Singleton != null;
		}

		internal void OpenExistingDb(String fileName)
		{
			string baseFilename = null;
			// Runs under ProgressWindow: it closes the current database, then opens the file only
			// to check it, testing for cancel between the steps. baseFilename is assigned only at
			// the very end, so a cancel or an exception leaves it null.
			Action<IProgressCallback> doWork = pcb =>
			{
				pcb.SetProgressText(Message.ClosingCurrentDatabase);

				State.DisconnectIfConnected();

				if (pcb.IsCanceled) return;

				pcb.SetProgressText(DbMessage.OpeningDatabase);

				PatternCollection patternCollection;
				try
				{
					// ChangeExtension with null strips the extension, so "D:\Pics\Holiday.dpdb"
					// becomes "D:\Pics\Holiday" before it is passed to Create.
					patternCollection = PatternCollection.Create(Path.ChangeExtension(fileName, null));
				}
				catch (AggregateException ex) when (ex.InnerExceptions.All(
					inner => inner is IOException && Marshal.GetHRForException(inner) == unchecked((int)0x80070020 /*E_PROCESS_CANNOT_ACCESS_FILE*/)))
				{
					// Only when every inner exception is an IOException carrying that HRESULT does
					// the failure become the translated "in use" message; any other exception
					// passes through unchanged.
					throw new PureInformativeException(Message.DatabaseInUseByAnotherProcess.Translate(), ex);
				}

				if (pcb.IsCanceled)
				{
					((IDisposable)patternCollection).Dispose();
					return;
				}

				// The collection is disposed as soon as the check ends; the real connection is
				// made later with a new DoublePicsDb built from baseFilename.
				using (patternCollection)
				{
					if (!patternCollection.Exists)
						throw new PureInformativeException("Missing:" + Environment.NewLine + patternCollection.BaseFilename + ".dpdb");

					if (!System.IO.File.Exists(patternCollection.SQLiteFilename))
						throw new PureInformativeException("Missing:" + Environment.NewLine + patternCollection.SQLiteFilename);
					baseFilename = patternCollection.BaseFilename;
				}
			};

			// Cleared before opening so a failed or cancelled open cannot leave an earlier
			// database recorded as last used.
			Settings.Default.LastUsedDbBaseName = null;

			// Also returns when doWork ended without setting baseFilename, for example when it was
			// cancelled after disconnecting; the previous database then stays closed.
			if (!ProgressWindow.Execute(MainWindow, "DB: " + Path.GetFileNameWithoutExtension(fileName), doWork, true) || baseFilename == null)
				return;

			Settings.Default.LastUsedDbBaseName = baseFilename;
			JumpList.AddToRecentCategory(fileName);

			var exhandler = new Action<Exception>(HandleException);
			// Errors passed to ConnectToDb's callback are posted to the dispatcher so
			// HandleException runs on the UI thread.
			State.ConnectToDb(new DoublePicsDb(baseFilename), ex => Dispatcher.BeginInvoke(exhandler, ex));
		}

		/// <summary>
		/// Startup-Routine
		///
		/// Die StartupURI in der app.xaml hat eigene Probleme verursacht, daher übernehme ich das Starten des Hauptfensters nun selbst.
		/// </summary>
		protected override async void OnStartup(StartupEventArgs e)
		{
			logger.Debug(new
			{
				IsServerGC = GCSettings.IsServerGC,
				GCSettings.LargeObjectHeapCompactionMode,
				GCSettings.LatencyMode,
				GC.MaxGeneration,
			});

			logger.Trace("initialize update check");
			var updateChecker = new UpdateChecker(VersionHolder.Instance);

			logger.Trace("initialize EF metadata");
			// EF metadata is initialized on a pool thread while the rest of startup runs. Because
			// it is awaited only at the end of this async void method, a failure there reaches the
			// dispatcher's unhandled-exception handler after the main window exists.
			var efinit = Task.Run(() => DoublePicsEntities.EnsureMetadataInitialized());

			logger.Trace("set xceed licenses");
			Xceed.Wpf.DataGrid.Licenser.LicenseKey = "XCEED-DATAGRID-LICENSE-KEY";
			Xceed.Zip.Licenser.LicenseKey = "XCEED-ZIP-LICENSE-KEY";
			Xceed.Ftp.Licenser.LicenseKey = "XCEED-FTP-LICENSE-KEY";
			MailBee.ImapMail.Imap.LicenseKey = "MAILBEE-LICENSE-KEY";

			logger.Trace("translate actipro");
			// Climbs to the neutral parent, for example from de-AT to de, so every German regional
			// culture gets the German captions.
			var ci = CultureInfo.CurrentUICulture;
			while (!ci.IsNeutralCulture)
				ci = ci.Parent;

			if (ci.TwoLetterISOLanguageName == "de")
			{
				TranslateDocking(SRName.DockSiteAutoHideSendToMenu, "automatisch ausblenden");
				TranslateDocking(SRName.WindowStripAutoHideAllCommand, "automatisch ausblenden");
				TranslateDocking(SRName.DockSiteCloseSendToMenu, "schließen");
				TranslateDocking(SRName.CaptionControlCloseButtonTT, "schließen");
				TranslateDocking(SRName.WindowStripCloseAllCommand, "schließen");
				TranslateDocking(SRName.TabStripCloseAllButtonTT, "schließen");
				TranslateDocking(SRName.DockSiteDockSendToMenu, "andocken");
				TranslateDocking(SRName.DockSiteDockAsDocumentSendToMenu, "als Dokument andocken");
				TranslateDocking(SRName.DockSiteFloatSendToMenu, "entkoppeln");
				TranslateDocking(SRName.DockSiteHorizontalGroupSendToMenu, "neue horizontale Tabgruppe");
				TranslateDocking(SRName.DockSiteVerticalGroupSendToMenu, "neue vertikale Tabgruppe");
				TranslateDocking(SRName.WindowStripGroup2, "Aktive Werkzeugfenster");
				TranslateDocking(SRName.DockSiteOptionsSendToMenu, "Optionen");
				TranslateDocking(SRName.TabGroupPinCommand, "Tab anheften");
				TranslateDocking(SRName.TabGroupAutoHideCommand, "'angeheftet' umschalten");
				TranslateDocking(SRName.TabGroupCloseAllCommand, "alle Dokumente schließen");
				TranslateDocking(SRName.TabGroupCloseAllButThisCommand, "alle anderen schließen");
				TranslateDocking(SRName.TabGroupConfigRoundedHeadersCommand, "zu Haupt-Dokumentengruppe verschieben");
				TranslateDocking(SRName.WindowStripGroup1, "Aktive Dokumente");
			}
			else
			{
				// Other languages keep the library's default strings except this one caption.
				TranslateDocking(SRName.WindowStripGroup1, "Active Documents");
			}

			logger.Trace("create appstate");
			DoublePics.AppState.AppState.IsRunningWpfGui = true;
			// Created here on the UI thread, so the SynchronizationContext and Dispatcher handed
			// to AppState are the UI thread's.
			var appState = AppState = new AppState.AppState(SynchronizationContext.Current, CockpitLicense.Singleton, Dispatcher, null);

			logger.Trace("initialize appstate from cockpit-settings");
			Settings.Default.InitializeAppState(appState);

			logger.Trace("hook TaskScheduler.UnobservedTaskException");
			jumpList = JumpList.GetJumpList(this);

			TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;

			logger.Trace("done");

			// Built once from settings and afterwards kept in step by the DisconnectingDb handler.
			// Cast<string> throws if an entry is not a string.
			RecentlyUsedDBs = new ObservableCollection<RecentlyUsedDatabase>(
				 Settings.Default.RecentlyUsedDBs
				.Cast<string>()
				.Select(fn => new RecentlyUsedDatabase(fn)));

			// Runs when a database is about to be disconnected and does nothing when none is open.
			appState.DisconnectingDb += (sender, args) =>
			{
				var pc = appState.PatternCollection;
				if (pc == null) return;

				var name = pc.BaseFilename + ".dpdb";

				// Moves the name to the top: every case-insensitive match is removed, the name is
				// inserted at index 0, and the list is cut to 20, so a full list of 20 without the
				// name loses its last entry. Settings are saved at once and the observable list is
				// rebuilt. Dispatcher.Invoke runs all of this on the UI thread and waits for it.
				var a = new Action(() =>
				{
					var list = Settings.Default.RecentlyUsedDBs;

					// alle Vorkommen löschen, einen Neuen ganz oben einfügen...
					foreach (var f in list.Cast<string>().ToArray())
						if (f.Equals(name, StringComparison.OrdinalIgnoreCase))
							list.Remove(f);

					list.Insert(0, name);

					while (list.Count > 20)
						list.RemoveAt(list.Count - 1);

					Settings.Default.Save();
					RecentlyUsedDBs.Clear();
					foreach (var f in list)
						RecentlyUsedDBs.Add(new RecentlyUsedDatabase(f));
				});
				Dispatcher.Invoke(a);
			};

			HelpProvider.Initialize("Cockpit", VersionHolder.Instance,
				(chm, online) =>
				{
					chm.Candidates.Clear();
					// No local help candidates remain, so help goes online. {version} is filled
					// with 5, while {lang} and {topic} stay in the template.
					online.UriTemplate = "http://manual.example/v{version}/{lang}/Topic-{topic}.html"
						.InjectSingleValue("version", "5");
				},
				"en");

			ReportRootBase.Initialize(VersionHolder.Instance);

			// Created only after AppState, settings and RecentlyUsedDBs are ready. The private
			// setter raises no notification, hence the explicit OnPropertyChanged.
			MainWindowSingleton = new MainWindow(this);
			OnPropertyChanged(nameof(MainWindowSingleton));
			MainWindowSingleton.Show();

			foreach (var item in jumpList.JumpItems)
				logger.Info("existing JI in cat [{0}]: {1}", item.CustomCategory, item);

			// The fixed tasks are appended to the items already in the list, and Apply commits the
			// result to the taskbar.
			jumpList.JumpItems.AddRange(FixedJumpTasks());
			jumpList.Apply();

			// Resumes only after the dispatcher has worked off its higher-priority pending work,
			// so the update checker is attached after the main window's initial work.
			await Dispatcher.Yield(DispatcherPriority.ContextIdle);

			updateChecker.SetMainWindowForOwnership(MainWindowSingleton, CockpitLicense.Singleton);

			await efinit;
		}

		private void JumpList_JumpItemsRejected(object sender, JumpItemsRejectedEventArgs e)
		{
			// Zip pairs each rejection reason with the item at the same index.
			foreach (var tuple in e.RejectionReasons.Zip(e.RejectedItems, Tuple.Create))
				logger.Error("{0}: [{1}] {2}", tuple.Item1, tuple.Item2.CustomCategory, tuple.Item2);
		}

		private void JumpList_JumpItemsRemovedByUser(object sender, JumpItemsRemovedEventArgs e)
		{
			foreach (var item in e.RemovedItems)
				logger.Warn("user removed: [{0}] {1}", item.CustomCategory, item);
		}

		protected override void OnExit(ExitEventArgs e)
		{
			AppRunner.StopWatchedTraceOutput("App: Saving settings");
			// A nonzero code, such as after a dongle shutdown, skips both saves and leaves the
			// stored settings as they were.
			if (e.ApplicationExitCode == 0)
			{
				Settings.Default.Save();
				Options.Singleton.Save(StoragePriority.RoamingUserAppData);
			}
			else
			{
				logger.Warn("skip settings-save because ExitCode != 0 => {0}", e.ApplicationExitCode);
			}
			AppRunner.StopWatchedTraceOutput("App: Disposing AppState");
			// Disposes AppState if it is disposable and sets the property to null.
			this.AppState.DisposeIfDisposableAndSetNull(x => this.AppState = x);
		}

		public event PropertyChangedEventHandler PropertyChanged;

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
