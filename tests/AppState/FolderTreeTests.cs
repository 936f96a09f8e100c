/*
 * Checks that the folder tree loaded after connecting to a collection database matches what was
 * stored there, both its folder structure and its file statistics. Each test fills the database
 * through an accessor, connects a fresh AppState on the GUI dispatcher, and waits until the folder
 * tree controller's snapshot reports FullyLoaded before reading it. The second test also flags a
 * file, deletes it from the database and reloads the tree, checking that the flagged count and
 * size follow the reload.
 */
using System.Linq;
using SolriNix.DoublePics.AppState;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.Tests.Patterns;
using Xunit;

namespace SolriNix.Tests.AppStateJobs
{
	[Collection(nameof(PatternFactoryCollection))]
	public class FolderTreeTests : AppStateTestBase
	{
		[Fact]
		public void NestedFolders_LoadAsTree_StatisticsCountTheFiles()
		{
			CreateCollection();
			WithAccessor(accessor => accessor.ExecuteAgainstContext($"fill", context =>
			{
				var pictures = AddFolder(context.DB, null, "Pictures");
				AddFile(context.DB, pictures, "a.jpg", 1);
				AddFile(context.DB, pictures, "b.txt");
				var holiday = AddFolder(context.DB, pictures, "Holiday");
				AddFile(context.DB, holiday, "c.jpg", 2, 3);
				var beach = AddFolder(context.DB, holiday, "Beach");
				AddFile(context.DB, beach, "d.jpg", 4);
				AddFile(context.DB, beach, "e.jpg", 5);
			}));

			var appState = NewAppState();
			Gui.Send(_ => appState.ConnectToDb(new DoublePicsDb(BaseFilename)), null);
			// WaitFor gets null until the current snapshot reports FullyLoaded, and the snapshot
			// once it does, because the tree is loaded after ConnectToDb returns.
			var snapshot = WaitFor(() => appState.FolderTreeController.CurrentSnapshot?.LoadingStatus == FolderTreeSnapshot.Status.FullyLoaded ? appState.FolderTreeController.CurrentSnapshot : null);

			// Pictures is the only top-level folder, so Single would throw if the root had more or
			// fewer children.
			var pictures = (FolderInformation)snapshot.Children.Single();
			var holiday = pictures.SubFolders.Single();
			var beach = holiday.SubFolders.Single();
			Assert.Equal(new[] { "Pictures", "Holiday", "Beach" }, new[] { pictures, holiday, beach }.Select(fi => fi.NameWithPathFallback));
			// FileCount counts a folder's own files: Pictures has a.jpg and b.txt (2), Holiday has
			// c.jpg (1) and Beach has d.jpg and e.jpg (2).
			Assert.Equal(new[] { 2, 1, 2 }, new[] { pictures, holiday, beach }.Select(fi => fi.Statistics.FileCount));
			// Recursive counts add the subfolders: Beach 2, Holiday 1 + 2 = 3, Pictures 2 + 3 = 5,
			// so the text file is counted too.
			Assert.Equal(new[] { 5, 3, 2 }, new[] { pictures, holiday, beach }.Select(fi => fi.Statistics.RecursiveFileCount));
			Assert.Equal(5, pictures.Statistics.RecursiveFrameCount);
			// The snapshot's root total equals Pictures' recursive count because Pictures is its
			// only child.
			Assert.Equal(5, snapshot.Statistics.RecursiveFileCount);
			Assert.Empty(Gui.Errors);
		}

		[Fact]
		public void FlaggedFileRemoved_Reload_FlaggedSizeIsZero()
		{
			CreateCollection();
			long folderId = 0, fileId = 0;
			WithAccessor(accessor => accessor.ExecuteAgainstContext($"fill", context =>
			{
				var pictures = AddFolder(context.DB, null, "Pictures");
				var file = AddFile(context.DB, pictures, "a.jpg", 1);
				// The size is set after AddFile and saved explicitly, so the stored file's size
				// matches the 1000 given to the flagged entry below.
				file.Size = 1000;
				context.DB.SaveChanges();
				folderId = pictures.FolderId;
				fileId = file.FileId;
			}));

			var appState = NewAppState();
			Gui.Send(_ => appState.ConnectToDb(new DoublePicsDb(BaseFilename)), null);
			var first = WaitFor(() => appState.FolderTreeController.CurrentSnapshot?.LoadingStatus == FolderTreeSnapshot.Status.FullyLoaded ? appState.FolderTreeController.CurrentSnapshot : null);
			// The TinyFileInfo repeats the stored file's ids and size, so before the removal one
			// file of 1000 bytes is flagged.
			Gui.Send(_ => appState.ChangeFlaggedForProcessing(new[] { new TinyFileInfo { FileId = fileId, FolderId = folderId, Size = 1000 } }, true), null);
			Assert.Equal(1, appState.GetFlaggedForProcessingCount(out var flaggedSize));
			Assert.Equal(1000, flaggedSize);

			// The file is deleted straight from the database, so only the reload that follows can
			// show the flagged set that it is gone.
			appState.ContextAccessor.ExecuteAgainstContext($"remove", context =>
			{
				context.DB.Files.Remove(context.DB.Files.Find(fileId));
				context.DB.SaveChanges();
			});
			Gui.Send(_ => appState.FolderTreeController.ReloadFull(), null);
			// Requiring a snapshot other than first stops the wait from returning the old
			// snapshot, which is already FullyLoaded.
			WaitFor(() => appState.FolderTreeController.CurrentSnapshot != first && appState.FolderTreeController.CurrentSnapshot?.LoadingStatus == FolderTreeSnapshot.Status.FullyLoaded ? appState.FolderTreeController.CurrentSnapshot : null);

			// After the reload the deleted file no longer counts as flagged, and neither does its
			// size.
			Assert.Equal(0, appState.GetFlaggedForProcessingCount(out flaggedSize));
			Assert.Equal(0, flaggedSize);
			Assert.Empty(Gui.Errors);
		}
	}
}
