/*
 * Runs MD5 file hash searches over small folders that ScanFolder fills and scans without image
 * analysis. It then checks the grouped hits and which files smart flagging marks for processing.
 * One test deletes files after the scan to show that the existence check leaves them unflagged.
 * Another cancels a search and then all searches on the GUI thread, and checks that a later search
 * still runs. Gui.Drain after each step lets posted GUI work finish before the asserts.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolriNix.DoublePics.AppState.Search;
using SolriNix.DoublePics.AppState.Search.Preparation;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.Common;
using SolriNix.Tests.Patterns;
using Xunit;

namespace SolriNix.Tests.Search
{
	[Collection(nameof(PatternFactoryCollection))]
	public class FileHashSearchTests : SearchTestBase
	{
		[Fact]
		public void ScannedFolderWithTwoEqualFiles_GivesOneGroup_AndSmartFlaggingFlagsOneOfThem()
		{
			ScanFolder(("a.dat", "same content"), ("b.dat", "same content"), ("c.dat", "other content"));

			var setup = Setup<FileHashSearchSetup>();
			setup.HashAcronym = "MD5";
			var search = Run<FileHashSearch>(setup);

			var group = Assert.Single(search.Groups);
			// Only a.dat and b.dat share content, so c.dat has no partner and forms no group;
			// these two are all the hits.
			Assert.Equal(new[] { "a.dat", "b.dat" }, group.Select(hit => hit.FileInfo.File.Name));
			Assert.Equal(2, search.Hits.Count);

			new SmartFlaggingOptions { HitListKind = HitListKind.ShowOnlyDuplicateFiles, IgnoreMultiImageFiles = false }
				.Execute(new DummyProgressCallback(false), AppState, search.Groups.ToArray(), false);
			Gui.Drain();
			// Smart flagging keeps one file of the group and flags the rest: a.dat, listed first,
			// stays unflagged and b.dat is flagged.
			Assert.Equal(new[] { false, true }, group.Select(hit => AppState.IsFlaggedForProcessing(hit.FileInfo.File)));
		}

		[Fact]
		public void FilesDeletedAfterTheScan_AreNotFlagged_WhenSmartFlaggingChecksThatTheFilesExist()
		{
			var folder = ScanFolder(("a.dat", "same content"), ("b.dat", "same content"), ("c.dat", "same content"), ("d.dat", "same content"));
			File.Delete(Path.Combine(folder, "b.dat"));
			File.Delete(Path.Combine(folder, "d.dat"));

			var setup = Setup<FileHashSearchSetup>();
			setup.HashAcronym = "MD5";
			var search = Run<FileHashSearch>(setup);
			var group = Assert.Single(search.Groups);
			// Deleting files on disk after the scan does not change the group: all four files are
			// still hits.
			Assert.Equal(new[] { "a.dat", "b.dat", "c.dat", "d.dat" }, group.Select(hit => hit.FileInfo.File.Name));

			new SmartFlaggingOptions { HitListKind = HitListKind.ShowOnlyDuplicateFiles, IgnoreMultiImageFiles = false, CheckFilesExist = true }
				.Execute(new DummyProgressCallback(false), AppState, search.Groups.ToArray(), false);
			Gui.Drain();
			// With CheckFilesExist set, the missing b.dat and d.dat are never flagged. Of the two
			// files left, a.dat is kept and c.dat is flagged.
			Assert.Equal(new[] { false, false, true, false }, group.Select(hit => AppState.IsFlaggedForProcessing(hit.FileInfo.File)));
		}

		[Fact]
		public void CancellingAllSearches_AfterOneEndedCancelled_LetsTheNextSearchRun()
		{
			ScanFolder(("a.dat", "same content"), ("b.dat", "same content"));
			var setup = Setup<FileHashSearchSetup>();
			setup.HashAcronym = "MD5";

			// The user cancels a search as it starts, and all searches are cancelled (as closing the
			// database does) before the GUI has handled its end.
			Gui.Send(_ =>
			{
				Task task = null;
				// A search may finish before the cancellation reaches it, so the start is retried,
				// up to 20 times, until a task ends cancelled.
				for (var tries = 0; tries < 20 && task?.IsCanceled != true; tries++)
				{
					task = setup.ExecuteStartNewSearch(out var search);
					search.RequestCancellation();
					((IAsyncResult)task).AsyncWaitHandle.WaitOne();
				}
				Assert.True(task.IsCanceled);
				AppState.SearchPreparation.CancelAllRunningSearches();
			}, null);
			Gui.Drain();

			Assert.Single(Run<FileHashSearch>(setup).Groups);
		}

		/// <summary>
		/// Opens the collection and scans a folder holding the given files, hashes only.
		/// </summary>
		private string ScanFolder(params (string Name, string Content)[] files)
		{
			OpenAppState();
			var folder = Path.Combine(Directory, "files");
			System.IO.Directory.CreateDirectory(folder);
			foreach (var file in files)
				File.WriteAllText(Path.Combine(folder, file.Name), file.Content);
			AppState.ScanState.PathToAdd = folder;
			// AnalyzeImages is turned off on the queued entry, so the scan stores files and hashes
			// without image data.
			AppState.ScanState.AddPathToQueue(false).AnalyzeImages = false;
			// The empty callback ignores progress; the assert requires the scan to report success.
			Assert.True(AppState.ScanState.StartScanningWithWait(CancellationToken.None, _ => { }));
			Gui.Drain();
			return folder;
		}
	}
}
