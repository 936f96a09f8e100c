/*
 * Checks the stored result of an image search. The entry from a first run is removed and a second
 * run is stored. That entry survives reconnecting with its counts, reloads to the same groups, and
 * on removal leaves no search or group rows in the database.
 */
using System.Linq;
using SolriNix.DoublePics.AppState.Search;
using SolriNix.DoublePics.AppState.Search.Storage;
using SolriNix.Tests.Patterns;
using Xunit;

namespace SolriNix.Tests.Search
{
	[Collection(nameof(PatternFactoryCollection))]
	public class StoredSearchTests : ImageSearchTestBase
	{
		[Fact]
		public void FinishedSearch_IsStored_ReloadsWithTheSameGroups_AndIsDeleted()
		{
			var setup = CreatePicturesAndConnect();
			Run<ImageBasedSearch>(setup);
			((StoredImageSearch)Assert.Single(setup.ReloadableSearchResults)).RemoveCommand.Execute(null);
			setup.SelectedPattern = setup.AvailablePatterns.Single(p => p.Pattern.Description == "SQ24");
			var groups = Members(Run<ImageBasedSearch>(setup).SequentialGroups);

			Connect();
			var stored = (StoredImageSearch)Assert.Single(setup.ReloadableSearchResults);
			// One group, a.png with b.png, makes two hits.
			Assert.Equal(new[] { 1, 2 }, new[] { stored.GroupCount, stored.HitCount });
			Assert.True(stored.CompletedSuccessfully);
			stored.ExecuteLoad(out var reloaded).Wait();
			Gui.Drain();
			Assert.Equal(groups, Members(((ImageBasedSearch)reloaded).SequentialGroups));

			stored.RemoveCommand.Execute(null);
			Assert.Empty(setup.ReloadableSearchResults);
			// Both tables are counted in one query; removal must have deleted the search and its
			// groups.
			Assert.Equal(0, AppState.ContextAccessor.ExecuteAgainstContext($"count", context => context.DB.ImageSearches.Count() + context.DB.ImageSearchGroups.Count()));
		}
	}
}
