/*
 * Base for search setup view models: it keeps a running search number that names each search,
 * starts new searches through the connected Controller, and, when the search type supports
 * database storage, holds a collection of reloadable stored results. ConnectToController must run
 * before a search is started or AppState is read, because both dereference Controller. The store
 * description is always rebuilt as the tab title followed by the search number. That number is
 * raised whenever the reloadable collection grows past it, and Disconnect sets it back to 1 and
 * clears the collection on the GUI thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using SolriNix.Common;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.DoublePics.AppState.Search.ResultGenerators;
using SolriNix.WPF.Controls;
using NLog;
using SolriNix.DoublePics.Core;
using System.Threading.Tasks;
using SolriNix.DoublePics.AppState.Search.Storage;

namespace SolriNix.DoublePics.AppState.Search.Preparation
{
	/// <summary>
	/// Abstract base class for all search view models.
	/// </summary>
	[CLSCompliant(false)]
	public abstract class SearchSetupBase : PureNotifyPropertyChangedBase, IHelpContextProvider
	{
		/// <summary>
		/// Property update cache for property <see cref="SelectedModeBase" />.
		/// </summary>
		protected static readonly PropCache<SearchSetupBase, object> SelectedModeBaseProp = Prop<SearchSetupBase, object>(() => ssb => ssb.SelectedModeBase);

		/// <summary>
		/// Property update cache for property <see cref="StoreDescription" />.
		/// </summary>
		private static readonly PropCache<SearchSetupBase, string> StoreDescriptionProp = Prop<SearchSetupBase, string>(() => ssb => ssb.StoreDescription);

		private bool ignoreNonexistingFiles;

		private string storeDescription;

		/// <summary>
		/// Task-asynchronously starts a new search.
		/// </summary>
		/// <param name="search">The resulting <see cref="SearchBase"/>.</param>
		/// <returns>A task that represents the processing.</returns>
		public Task ExecuteStartNewSearch(out SearchBase search)
		{
			// Snapshot of the number before the generator is built; if searchNumber changes during
			// CreateNewSearchGenerator, for instance through
			// ReloadableSearchResultsOnCollectionChanged, the increment below is skipped.
			int oldNum = searchNumber;
			// The generator is built before the number is bumped, so a generator that copies
			// StoreDescription gets the current text, e.g. 'Title #1', while the setup then moves
			// on to 'Title #2'.
			CreateNewSearchGenerator(out search);

			// Setting true always yields true through the LiveView setter, whatever
			// CanStoreAndReloadToDb returns.
			LiveView = true;

			// increase search number and reset search description in case that the search number was not changed
			if(searchNumber == oldNum)
			{
				++searchNumber;
				ResetStoreDescription();
			}

			// start new search
			Task startTask = Controller.StartNewSearch(search);

			// create generic search and setup windows
			AppState.UserFeedback.ShowSearchResultDocWindow(search, startTask);

			// Runs after the result window has been shown; the base implementation does nothing.
			OnSearchStarted(search, startTask);

			// The task is returned without being awaited, so observing its completion or failure
			// is left to the caller.
			return startTask;
		}

		/// <summary>
		/// Captures the scan repository of the current <see cref="Controller" />.
		/// </summary>
		internal ScanRepoCapture CaptureScanRepo() => new ScanRepoCapture(Controller);

		/// <summary>
		/// Instructs a search view model to connect to the passed <see cref="Controller" />.
		/// </summary>
		/// <param name="controller">The <see cref="Controller" /> to connect to.</param>
		/// <param name="metadata">Metadata found in the REST protocol.</param>
		protected internal virtual void ConnectToController(Controller controller, ISearchExportMetaData metadata)
		{
			// set the controller
			Controller = controller;
			// Metadata may be null, in which case HelpContextId is null as well.
			Metadata = metadata;

			// if stored search is to be supported ...
			if(CanStoreAndReloadToDb)
			{
				var oldResults = ReloadableSearchResults;

				// unsubscribe collection
				if(oldResults != null)
				{
					// The old collection is unsubscribed so that later changes to it no longer
					// move searchNumber once it has been replaced.
					oldResults.CollectionChanged -= ReloadableSearchResultsOnCollectionChanged;
				}

				// ... create collection for stored ones
				ReloadableSearchResults = new ObservableCollection<StoredSearchBase>();

				// and subscribe collection
				ReloadableSearchResults.CollectionChanged += ReloadableSearchResultsOnCollectionChanged;
			}

			// Rebuilds the text from the kept number, e.g. 'Title #3' when searchNumber is 3.
			ResetStoreDescription();
		}

		/// <summary>
		/// Implementations build the generator and return the new search through target;
		/// ExecuteStartNewSearch ignores the returned generator and uses only target.
		/// </summary>
		protected abstract ResultGenerator CreateNewSearchGenerator(out SearchBase target);

		/// <summary>
		/// Disconnects from controller.
		/// </summary>
		protected internal virtual void Disconnect()
		{
			// reset search number
			searchNumber = 1;
			ResetStoreDescription();

			// reset stored search results if any
			if((ReloadableSearchResults == null))
				return;

			LogManager.GetCurrentClassLogger().Trace("SENDing ReloadableSearchResults.Clear to GUI thread");
			// Send blocks until the GUI thread has run Clear, so the collection is empty when
			// Disconnect returns; the resulting reset event computes newNumber 1, which is not
			// above the freshly reset searchNumber, so the description stays at '#1'.
			AppState.SynchronizationContext.Send(_ => ReloadableSearchResults.Clear(), null);
		}

		/// <summary>
		/// Instructs a search view model to reload its saved results.
		/// </summary>
		/// <remarks>
		/// <param name="context">The context to use for loading.</param>
		/// </remarks>
		protected internal virtual void Reload(DoublePicsEntities context)
		{
		}

		/// <summary>
		/// Resets the <see cref="SearchSetupBase.StoreDescription" /> to its default value.
		/// </summary>
		protected void ResetStoreDescription()
		{
			// The n0 format uses the current culture's group separator and no decimals, so number
			// 1234 gives 'Title #1,234' under an English culture.
			StoreDescription = string.Format("{0} #{1:n0}", TitleForTab, searchNumber);
		}

		protected virtual void OnSearchStarted(SearchBase search, Task task)
		{
		}

		/// <summary>
		/// Command target: starts a search and discards both the search and its task.
		/// </summary>
		private void ExecuteStartNewSearch()
		{
			SearchBase search;
			ExecuteStartNewSearch(out search);
		}

		/// <summary>
		/// Starts at 1 and only rises, except in Disconnect, which sets it back to 1.
		/// </summary>
		private int searchNumber = 1;

		private bool liveView = true;

		/// <summary>
		/// Assures that the search number is always larger than all numbers in the assigned set of <see cref="ReloadableSearchResults" />.
		/// </summary>
		private void ReloadableSearchResultsOnCollectionChanged(object sender,
			System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			// Example: with 4 stored results and searchNumber 2, newNumber is 5, so the number
			// becomes 5 and the description 'Title #5'; removals never lower it because of the
			// check below.
			int newNumber = ReloadableSearchResults.Count + 1;

			if(newNumber <= searchNumber)
				return;

			searchNumber = newNumber;
			ResetStoreDescription();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SearchSetupBase" /> class.
		/// </summary>
		public SearchSetupBase()
		{
			// Until ConnectToController or a reset runs, the description is the bare title with no
			// number.
			StoreDescription = TitleForTab;
		}

		/// <summary>
		/// Gets the title for this view model that is shown as the tab and MDI child window header.
		/// </summary>
		/// <value>
		/// The title for the tab to display.
		/// </value>
		public abstract string TitleForTab { get; }
        public abstract string Description { get; }

        /// <summary>
        /// Gets a value indicating whether the results of this search type can be stored (and thus reloaded) in the database.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this search can store its results; otherwise, <c>false</c>.
        /// </value>
        public abstract bool CanStoreAndReloadToDb { get; }

		/// <summary>
		/// Gets the command which starts a new search.
		/// </summary>
		/// <value>
		/// The command to restart a search.
		/// </value>
		public ICommand StartNewSearchCommand
		{
			// A new DirectCommand is created on every read of this property.
			get { return new DirectCommand(ExecuteStartNewSearch); }
		}

		/// <summary>
		/// Gets or sets a value indicating whether files in stored results which do not physically exist anymore are to be ignored, when this search is reloaded.
		/// </summary>
		/// <value>
		/// <c>true</c> if non existing files should be ignored; otherwise, <c>false</c>.
		/// </value>
		public bool IgnoreNonexistingFiles
		{
			get { return ignoreNonexistingFiles; }
			set { this.ChangeAndNotify(ref ignoreNonexistingFiles, value, ssb => ssb.IgnoreNonexistingFiles); }
		}

		/// <summary>
		/// Gets a value indicating whether the search takes a scan repository as input.
		/// </summary>
		/// <value>
		///   <c>true</c> if the search takes a scan repository as its input; otherwise, <c>false</c>.
		/// </value>
		/// <remarks>
		/// This is the default.
		/// </remarks>
		public virtual bool UsesRepoSource
		{
			get { return true; }
		}

		/// <summary>
		/// Filled when <see cref="CanStoreAndReloadToDb" /> returns <c>true</c> with all the available
		/// results which can be reloaded without the need to recalculate the results.
		/// </summary>
		/// <value>
		/// A list of stored results of the derived type of this type.
		/// </value>
		public ObservableCollection<StoredSearchBase> ReloadableSearchResults { get; private set; }

		/// <summary>
		/// Gets the application state.
		/// </summary>
		/// <value>
		/// The application state.
		/// </value>
		public AppState AppState
		{
			// Throws a NullReferenceException while Controller is still null, that is before
			// ConnectToController.
			get { return Controller.AppState; }
		}

		public ISearchExportMetaData Metadata { get; private set; }
		public string HelpContextId => Metadata?.HelpContextId;

		protected internal Controller Controller { get; private set; }

		public bool LiveView
		{
			get { return liveView; }
			set
			{
				// Searches that cannot be stored are always live: when CanStoreAndReloadToDb is
				// false the result is true regardless of value, otherwise it equals value; the
				// notification is raised on every set.
				liveView = !CanStoreAndReloadToDb | value;
				this.OnPropertyChanged(ssb => ssb.LiveView);
			}
		}

		public string StoreDescription
		{
			get { return storeDescription; }
			set { this.ChangeAndNotify(ref storeDescription, value, StoreDescriptionProp); }
		}

		/// <summary>
		/// Gets the selected mode.
		/// </summary>
		/// <value>
		/// The selected mode.
		/// </value>
		public abstract object SelectedModeBase { get; }

		/// <summary>
		/// Gets a value indicating whether the search command is executable.
		/// </summary>
		/// <value>
		///   <c>true</c> if search command shall be executed; otherwise, <c>false</c>.
		/// </value>
		public abstract bool CanStart { get; }
	}
}
