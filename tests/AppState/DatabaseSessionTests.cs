/*
 * Creates a database linked to a server through NewDatabaseOptions, then connects and disconnects
 * it twice. After each connect it checks the state the program loads: the server URI and
 * connection, hash sources, the two patterns, and empty hash sets and filters. After each
 * disconnect it checks that this state is cleared.
 */
using System.Linq;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.Tests.Patterns;
using Xunit;

namespace SolriNix.Tests.AppStateJobs
{
	[Collection(nameof(PatternFactoryCollection))]
	public class DatabaseSessionTests : AppStateTestBase
	{
		[Fact]
		public void NewDatabase_WithServerLink_ConnectsAgainWithHashSourcesPatternsAndCollections()
		{
			Features.Server = true;
			var appState = NewAppState();
			string baseFilename = null;
			Gui.Send(_ =>
			{
				var options = new NewDatabaseOptions(appState) { Name = "Case 1", DestinationFolder = Directory };
				options.ConnectToServer = true;
				// The URI is only stored and read back; the asserts check the stored value and
				// that a ServerConnection object exists, not that a server answers.
				options.ServerUri = "http://127.0.0.1:9/";
				baseFilename = options.Execute();
			}, null);

			// A second round shows that a disconnected database opens again with the same state.
			for (var round = 0; round < 2; round++)
			{
				appState.ConnectToDbWithWait(new DoublePicsDb(baseFilename));
				Gui.Drain();

				Assert.True(appState.IsConnected);
				Assert.Equal("http://127.0.0.1:9/", appState.Configuration.ServerUri.Value);
				Assert.NotNull(appState.ServerConnection);
				Assert.Contains(appState.HashSources, hs => hs.HashSource.Acronym == "MD5");
				// Sorting makes the check independent of the dictionary's order.
				Assert.Equal(new[] { "Pixel-Hash", "SQ24" }, appState.PatternsWithHandlers.Values.Select(p => p.Description).OrderBy(d => d));
				Assert.Empty(appState.HashSets);
				Assert.Empty(appState.StoredFilters);
				Assert.NotNull(appState.FolderTreeController.CurrentSnapshot);

				appState.DisconnectIfConnected();
				// Disconnecting clears HashSources to null, not to an empty list.
				Assert.Null(appState.HashSources);
				Assert.False(appState.IsConnected);
			}
		}
	}
}
