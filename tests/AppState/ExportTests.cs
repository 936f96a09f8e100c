/*
 * Writes six real files into a source tree and registers them under a medium whose root name is
 * that folder. It flags five of them and exports the tree's folder into numbered subfolders of two
 * files each, then checks the folder names and the file count in each.
 */
using System.IO;
using System.Linq;
using SolriNix.Common;
using SolriNix.DoublePics.AppState;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.Tests.Patterns;
using Xunit;

namespace SolriNix.Tests.AppStateJobs
{
	[Collection(nameof(PatternFactoryCollection))]
	public class ExportTests : AppStateTestBase
	{
		[Fact]
		public void FlaggedFilesOfAFolderTree_ExportedWithTwoFilesPerFolder()
		{
			var source = Path.Combine(Directory, "source");
			var target = Path.Combine(Directory, "target");
			System.IO.Directory.CreateDirectory(Path.Combine(source, "sub"));
			System.IO.Directory.CreateDirectory(target);
			CreateCollection();
			WithAccessor(accessor => accessor.ExecuteAgainstContext($"fill", context =>
			{
				var root = AddFolder(context.DB, null, "source");
				var medium = context.DB.Media.Create();
				// DefaultRootName ties the database folder "source" to the folder on disk, so the
				// export can find the files it copies.
				medium.DefaultRootName = source;
				medium.Folder = root;
				context.DB.Media.Add(medium);
				var sub = AddFolder(context.DB, root, "sub");
				var slot = 1;
				foreach (var name in new[] { "r1.jpg", "r2.jpg", "r3.jpg", "sub/s1.jpg", "sub/s2.jpg", "sub/s3.jpg" })
				{
					System.IO.File.WriteAllText(Path.Combine(source, name), name);
					// Names starting with "sub/" go into the sub folder; the slot runs from 1 to
					// 6.
					AddFile(context.DB, name.StartsWith("sub/") ? sub : root, Path.GetFileName(name), slot++);
				}
			}));
			var appState = NewAppState();
			appState.ConnectToDbWithWait(new DoublePicsDb(BaseFilename));

			// All but s3 are flagged for processing; the folder's files go to the target.
			var flagged = appState.ContextAccessor.ExecuteAgainstContext($"flag", context => context.DB.Files.Where(f => f.Name != "s3.jpg").ToList());
			appState.ChangeFlaggedForProcessing(flagged, true);
			// The folder tree has a single top-level folder here, the one named source.
			var folder = appState.FolderTreeController.CurrentSnapshot.SubFolders.Single();
			var settings = new FileExportSettings(User) { TargetDirectory = target, FilesPerFolder = 2, CategorySubfolders = false };
			var count = appState.ContextAccessor.ExportFilesRecursively(folder, new DummyProgressCallback(false), settings, out var failed);

			Assert.Equal(5, count);
			Assert.Empty(failed);
			// The five flagged files are numbered in export order and grouped two per folder:
			// 1..2, 3..4, and 5..5 for the one left over.
			Assert.Equal(new[] { "1..2", "3..4", "5..5" }, System.IO.Directory.GetDirectories(target).Select(Path.GetFileName).OrderBy(n => n));
			// s3 is missing because it was not flagged; with CategorySubfolders off, every file
			// lies directly in a numbered folder.
			Assert.Equal(new[] { "r1.jpg", "r2.jpg", "r3.jpg", "s1.jpg", "s2.jpg" },
				System.IO.Directory.GetFiles(target, "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(n => n));
			Assert.Equal(new[] { 2, 2, 1 }, new[] { "1..2", "3..4", "5..5" }.Select(d => System.IO.Directory.GetFiles(Path.Combine(target, d)).Length));
		}
	}
}
