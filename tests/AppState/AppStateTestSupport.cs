using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using SolriNix.Common;
using SolriNix.Common.Hashing;
using SolriNix.DoublePics.AppState;
using SolriNix.DoublePics.AppState.Overview;
using SolriNix.DoublePics.AppState.Search;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.Core.Hashing;
using SolriNix.DoublePics.CorePatterns;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.Tests.LogicalModel;
using AppStateType = SolriNix.DoublePics.AppState.AppState;

namespace SolriNix.Tests.AppStateJobs
{
	/// <summary>
	/// The program's GUI thread for the tests: one thread that runs sent and posted work in order.
	/// </summary>
	internal sealed class GuiThread : SynchronizationContext, IDisposable
	{
		private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
		private readonly Thread thread;

		public GuiThread()
		{
			thread = new Thread(() =>
			{
				SetSynchronizationContext(this);
				foreach (var work in queue.GetConsumingEnumerable())
					work();
			}) { IsBackground = true, Name = "GUI" };
			thread.Start();
		}

		/// <summary>
		/// Errors of posted work, which the program's dispatcher would report.
		/// </summary>
		public List<Exception> Errors { get; } = new List<Exception>();

		public override SynchronizationContext CreateCopy() => this;

		public override void Post(SendOrPostCallback d, object state)
		{
			try
			{
				queue.Add(() =>
				{
					try { d(state); }
					catch (Exception ex) { lock (Errors) Errors.Add(ex); }
				});
			}
			catch (InvalidOperationException)
			{
				// Posted after the test ended (the GUI is closed).
			}
		}

		public override void Send(SendOrPostCallback d, object state)
		{
			if (Thread.CurrentThread == thread)
			{
				d(state);
				return;
			}
			Exception error = null;
			using (var done = new ManualResetEventSlim())
			{
				queue.Add(() =>
				{
					try { d(state); }
					catch (Exception ex) { error = ex; }
					finally { done.Set(); }
				});
				done.Wait();
			}
			if (error != null)
				ExceptionDispatchInfo.Capture(error).Throw();
		}

		/// <summary>
		/// Waits until everything posted so far has run.
		/// </summary>
		public void Drain() => Send(_ => { }, null);

		public void Dispose()
		{
			queue.CompleteAdding();
			thread.Join();
		}
	}

	/// <summary>
	/// The host's feature switches: everything, the server connection only when a test asks.
	/// </summary>
	internal sealed class Features : AppStateType.IFeatureSet
	{
		public bool Server { get; set; }
		public bool FeatureDelete => true;
		public bool FeatureImageSearchOptimizers => true;
		public bool FeatureCategories => true;
		public bool FeatureRecursiveFilter => true;
		public bool FeatureFilteredSearchInput => true;
		public bool FeatureAdditionalHashes => true;
		public bool FeatureCategoryExport => true;
		public bool FeatureSimpleReports => true;
		public bool FeatureCopyFullStructure => true;
		public bool FeatureServerConnection => Server;
		public bool FeatureSqlWindow => true;
	}

	/// <summary>
	/// Answers as a user would: confirms every dialog, picks the file or folder the test has set,
	/// answers questions with the set answer and runs work under a progress that nobody cancels.
	/// </summary>
	internal sealed class TestUser : IUserFeedback, IUISettings
	{
		public string FileToPick { get; set; }
		public string FolderToPick { get; set; }
		public bool Answer { get; set; } = true;
		public string TextToEnter { get; set; }
		public List<string> Messages { get; } = new List<string>();

		public IUISettings UISettings => this;
		public bool UseColorManagement => false;
		public IntegratedThumbnailUsage IntegratedThumbnailUsage => default(IntegratedThumbnailUsage);

		public bool RunWithProgress(Action<IProgressCallback> code, string title = null)
		{
			var pcb = new DummyProgressCallback(false);
			code(pcb);
			return !((IProgressCallback)pcb).IsCanceled;
		}

		public bool PrepareHashSourceExport(HashSourceExport data) => true;
		public bool PrepareHashSetCsvImport(HashSetImport data)
		{
			// The user picks the file; the preview finds the hash column.
			data.SelectFileCommand.Execute(null);
			return data.HashColumn != null;
		}

		public bool PrepareSmartFlagging(SmartFlaggingOptions data) => true;
		public bool PrepareServerUpdateJob(NewServerDbUpdate data) => true;

		public string OpenFileDialog(string title, string defaultExt, string fileName = null, string filter = null, int filterIndex = 1, IEnumerable<string> customPlaces = null) => FileToPick;
		public string SaveFileDialog(string title, string defaultExt, string fileName = null, string filter = null, int filterIndex = 1, IEnumerable<string> customPlaces = null) => FileToPick;
		public string SelectFolderDialog(string title, bool showNewFolderButton, string preselectedFolder = null) => FolderToPick;

		public void ShowInfoMessageBox(TitleOrCaption title, string message) => Messages.Add(message);

		public bool ShowYesNoQueryMessageBox(ref bool answer, bool showCancelButton, TitleOrCaption title, string message)
		{
			Messages.Add(message);
			answer = Answer;
			return true;
		}

		public bool SimpleTextInputBox(string windowTitle, string inputLabel, ref string text)
		{
			text = TextToEnter;
			return text != null;
		}

		public void ScrollIntoView(FolderTreeItem treeItem, bool activated) { }
		public void EnsureFilesSourcesVisible() { }
		public void ShowSearchResultDocWindow(SearchBase target, Task task) { }
		public void ShowLazyLoadingFileInfoDump(Task<FileInfoLoader[]> data, string title) { }
		public IntegrationCategoryManager ManageIntegrationCategory(CategoryInfo category) => throw new NotSupportedException();
		public bool SelectIntegrationPoint(IntegrationPointSelectorContext context) => false;
	}

	/// <summary>
	/// A new collection in a folder of its own, opened by an AppState as the program opens it, on
	/// a GUI thread without a WPF dispatcher (Mono has none that works).
	/// </summary>
	public abstract class AppStateTestBase : CollectionTestBase, IDisposable
	{
		internal GuiThread Gui { get; } = new GuiThread();
		internal TestUser User { get; } = new TestUser();
		internal Features Features { get; } = new Features();
		internal AppStateType AppState { get; private set; }

		protected AppStateTestBase()
		{
			System.IO.Directory.CreateDirectory(Directory);
			Initializer.InitializePlugins();
			HashGenerators.Initialize(typeof(IHashGenerator).Assembly, typeof(WhirlpoolGenerator).Assembly);
			// The search providers, composed from this part's assembly as the program does.
			Controller.Initialize(typeof(Controller).Assembly);
		}

		internal AppStateType NewAppState()
		{
			return AppState = new AppStateType(Gui, Features, null, User);
		}

		internal AppStateType OpenAppState()
		{
			CreateCollection();
			NewAppState().ConnectToDbWithWait(new DoublePicsDb(BaseFilename));
			Gui.Drain();
			return AppState;
		}

		/// <summary>
		/// Waits (on the GUI thread) until the condition gives a value, as a user waits for the screen.
		/// </summary>
		internal T WaitFor<T>(Func<T> condition) where T : class
		{
			var watch = System.Diagnostics.Stopwatch.StartNew();
			while (true)
			{
				T result = null;
				Gui.Send(_ => result = condition(), null);
				if (result != null)
					return result;
				if (watch.Elapsed > TimeSpan.FromSeconds(30))
					throw new TimeoutException();
				Thread.Sleep(20);
			}
		}

		public new void Dispose()
		{
			((IDisposable)AppState)?.Dispose();
			Gui.Dispose();
			base.Dispose();
		}
	}
}
