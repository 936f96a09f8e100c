using System.Linq;
using SolriNix.DoublePics.AppState.Search;
using SolriNix.DoublePics.AppState.Search.Preparation;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.Tests.AppStateJobs;

namespace SolriNix.Tests.Search
{
	/// <summary>
	/// Searches started through the setups of AppState's search controller, as the program's search
	/// windows start them, and run to their end.
	/// </summary>
	public abstract class SearchTestBase : AppStateTestBase
	{
		/// <summary>
		/// Opens the collection (again), so that the folder tree holds what is in the database.
		/// </summary>
		internal void Connect()
		{
			(AppState ?? NewAppState()).DisconnectIfConnected();
			AppState.ConnectToDbWithWait(new DoublePicsDb(BaseFilename));
			Gui.Drain();
		}

		internal T Setup<T>() where T : SearchSetupBase
		{
			return AppState.SearchPreparation.AllSearchProviders.OfType<T>().Single();
		}

		internal TSearch Run<TSearch>(SearchSetupBase setup) where TSearch : SearchBase
		{
			setup.ExecuteStartNewSearch(out var search).Wait();
			Gui.Drain();
			return (TSearch)search;
		}
	}
}
