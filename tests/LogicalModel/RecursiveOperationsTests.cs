/*
 * Removes a folder subtree with RemoveRecursively and checks that its files, slots and folders are
 * gone, while the sibling branch and the root remain.
 */
using System.Linq;
using SolriNix.Common;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.Tests.Patterns;
using Xunit;

namespace SolriNix.Tests.LogicalModel
{
	[Collection(nameof(PatternFactoryCollection))]
	public class RecursiveOperationsTests : CollectionTestBase
	{
		[Fact]
		public void RemoveRecursively_RemovesTheFolderTreeWithItsFilesAndSlots_OthersStay()
		{
			CreateCollection();
			WithAccessor(accessor =>
			{
				accessor.ExecuteAgainstContext($"remove", wc =>
				{
					var root = AddFolder(wc.DB, null, "root");
					var removed = AddFolder(wc.DB, root, "removed");
					var below = AddFolder(wc.DB, removed, "below");
					var kept = AddFolder(wc.DB, root, "kept");
					// The removed subtree holds folders removed and below, files a.jpg and b.jpg,
					// and slots 1, 2 and 3.
					AddFile(wc.DB, removed, "a.jpg", 1);
					AddFile(wc.DB, below, "b.jpg", 2, 3);
					AddFile(wc.DB, kept, "c.jpg", 4);

					var count = RecursiveOperations.RemoveRecursively(removed, wc, new DummyProgressCallback(false));

					Assert.Equal(2 + 2, count);
					Assert.Equal(new[] { "c.jpg" }, wc.DB.Files.Select(f => f.Name));
					Assert.Equal(new long[] { 4 }, wc.DB.ImageSlots.Select(sl => sl.SlotNumber));
					// Only the kept branch survives: root, kept, c.jpg and its slot 4.
					Assert.Equal(new[] { "kept", "root" }, wc.DB.Folders.Select(f => f.Name).OrderBy(n => n));
				});
			});
		}
	}
}
