/*
 * Runs real folder scans through the application's ScanState and checks what reaches the database
 * and the scan counters. Scan queues a folder with image analysis turned off, waits for the scan,
 * and drains queued GUI work so the item's counters are read afterwards. HashesByName reads each
 * file's MD5 hash row id through the context accessor, sorted by file name. The tests cover
 * duplicate contents sharing one hash row, a rescan that skips unchanged files, a scan cancelled
 * part way and then resumed, and a cancel sent from another thread while a scan is waiting.
 */
using System.IO;
using System.Linq;
using System.Threading;
using SolriNix.DoublePics.AppState.ScanProcess;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.Tests.AppStateJobs;
using SolriNix.Tests.Patterns;
using Xunit;

namespace SolriNix.Tests.Scan
{
	/// <summary>
	/// Folder scans through ScanState, with its helper processes. Pictures are not analysed:
	/// decoding them is WPF's, which Mono lacks, so the files are hashed only.
	/// </summary>
	[Collection(nameof(PatternFactoryCollection))]
	public class FolderScanTests : AppStateTestBase
	{
		private ScanItem Scan(string folder)
		{
			var scanState = AppState.ScanState;
			scanState.PathToAdd = folder;
			var item = scanState.AddPathToQueue(false);
			item.AnalyzeImages = false;
			// In these tests StartScanningWithWait returns true for a scan that ran to the end,
			// and Gui.Drain then runs the work queued for the UI before anything is read.
			Assert.True(scanState.StartScanningWithWait(CancellationToken.None, _ => { }));
			Gui.Drain();
			return item;
		}

		private string[] HashesByName()
		{
			// Each entry is the file name, "=", and the id of its MD5 hash row; equal ids mean
			// that the files share one Hash row.
			return AppState.ContextAccessor.ExecuteAgainstContext($"read files", context => context.DB.Files
				.SelectMany(f => f.Hashes.Where(h => h.Source.Acronym == "MD5"), (f, h) => new { f.Name, h.Id })
				.ToList()
				.OrderBy(f => f.Name)
				.Select(f => f.Name + "=" + f.Id)
				.ToArray());
		}

		[Fact]
		public void Scan_TwoIdenticalFilesAndAnother_StoresThreeFilesSharingOneHash()
		{
			OpenAppState();
			var folder = Path.Combine(Directory, "files");
			System.IO.Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "a.dat"), "same content");
			File.WriteAllText(Path.Combine(folder, "b.dat"), "same content");
			File.WriteAllText(Path.Combine(folder, "c.dat"), "other content");

			var item = Scan(folder);

			var hashes = HashesByName().Select(h => h.Split('=')).ToArray();
			Assert.Equal(new[] { "a.dat", "b.dat", "c.dat" }, hashes.Select(h => h[0]));
			// a.dat and b.dat have the same content and point to one hash row, while c.dat has its
			// own.
			Assert.Equal(hashes[0][1], hashes[1][1]);
			Assert.NotEqual(hashes[0][1], hashes[2][1]);
			var counters = item.PreviousFolders.Single(f => f.FullPath.Name == "files");
			// All three files are new, so all three count as unknown, and none is skipped, fails
			// its probe or has an error.
			Assert.Equal(new[] { 3, 3, 0, 0, 0 }, new[] { counters.TotalFiles, counters.UnknownFiles, counters.SkippedUnchanged, counters.FailedProbes, counters.ProcessingErrors });
			Assert.Equal(1, item.FoldersDone);
		}

		[Fact]
		public void Rescan_SkipsUnchangedFiles_AndProcessesTheChangedOneAgain()
		{
			OpenAppState();
			var folder = Path.Combine(Directory, "files");
			System.IO.Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "a.dat"), "first");
			File.WriteAllText(Path.Combine(folder, "b.dat"), "second");
			File.WriteAllText(Path.Combine(folder, "c.dat"), "third");
			Scan(folder);
			var before = HashesByName();

			// The second scan sees no changes, and the third follows a rewrite of b.dat only.
			var unchanged = Scan(folder);
			File.WriteAllText(Path.Combine(folder, "b.dat"), "second, changed");
			var changed = Scan(folder);

			Assert.Equal(new[] { 3, 3, 0 }, new[] { unchanged.TotalFiles, unchanged.SkippedUnchanged, unchanged.UnknownFiles });
			Assert.Equal(new[] { 3, 2, 1 }, new[] { changed.TotalFiles, changed.SkippedUnchanged, changed.UnknownFiles });
			var after = HashesByName();
			// Sorted by name, index 1 is b.dat: its hash row changes, while those of a.dat and
			// c.dat stay the same.
			Assert.Equal(new[] { before[0], before[2] }, new[] { after[0], after[2] });
			Assert.NotEqual(before[1], after[1]);
		}

		[Fact]
		public void ScanCancelledPartWay_StartedAgain_StoresAllFiles_AndTheDatabaseReopens()
		{
			OpenAppState();
			var folder = Path.Combine(Directory, "files");
			// Ten folders of 20 files each, every content distinct (e.g. "3/7"), so there are 200
			// hash rows once all files are stored.
			for (var f = 0; f < 10; f++)
			{
				var sub = System.IO.Directory.CreateDirectory(Path.Combine(folder, "f" + f)).FullName;
				for (var i = 0; i < 20; i++)
					File.WriteAllText(Path.Combine(sub, i + ".dat"), f + "/" + i);
			}
			var scanState = AppState.ScanState;
			scanState.PathToAdd = folder;
			var item = scanState.AddPathToQueue(false);
			item.AnalyzeImages = false;
			// The user cancels once two folders are done.
			var cancel = new CancellationTokenSource();
			// The token is cancelled as soon as the item reports its second finished folder.
			item.PropertyChanged += (sender, e) =>
			{
				if (item.FoldersDone == 2)
					cancel.Cancel();
			};
			// A cancelled scan makes StartScanningWithWait return false.
			Assert.False(scanState.StartScanningWithWait(cancel.Token, _ => { }));
			Gui.Drain();
			// Some files may already be stored, but not all 200.
			Assert.InRange(HashesByName().Length, 0, 199);

			// Scanning the same folder again stores the remaining files.
			Scan(folder);

			Assert.Equal(200, HashesByName().Length);
			// Reconnecting to the same database file shows that it opens after the cancelled scan
			// and yields a folder tree snapshot.
			AppState.DisconnectIfConnected();
			AppState.ConnectToDbWithWait(new DoublePicsDb(BaseFilename));
			Gui.Drain();
			Assert.True(AppState.IsConnected);
			Assert.NotNull(AppState.FolderTreeController.CurrentSnapshot);
		}

		[Fact]
		public void CancelScanWithWait_FromAnotherThreadWhileAWaitingScanRuns_StopsTheScan()
		{
			OpenAppState();
			var folder = Path.Combine(Directory, "files");
			for (var f = 0; f < 5; f++)
			{
				var sub = System.IO.Directory.CreateDirectory(Path.Combine(folder, "f" + f)).FullName;
				for (var i = 0; i < 5; i++)
					File.WriteAllText(Path.Combine(sub, i + ".dat"), f + "/" + i);
			}
			var scanState = AppState.ScanState;
			scanState.PathToAdd = folder;
			var item = scanState.AddPathToQueue(false);
			item.AnalyzeImages = false;
			// The scan holds after its first folder until the cancel has been asked for.
			var running = new ManualResetEventSlim();
			item.PropertyChanged += (sender, e) =>
			{
				// The handler blocks the scan after its first folder until CanCancelScan turns
				// false or 30 seconds pass, so the cancel arrives while the scan is still running.
				if (item.FoldersDone == 1 && !running.IsSet)
				{
					running.Set();
					SpinWait.SpinUntil(() => !scanState.CanCancelScan, 30000);
				}
			};
			// The scan runs on a pool thread, which leaves this thread free to send the cancel.
			var scan = System.Threading.Tasks.Task.Run(() => scanState.StartScanningWithWait(CancellationToken.None, _ => { }));
			Assert.True(running.Wait(30000));

			scanState.CancelScan(true);

			// The scan task then reports that it did not run to the end, and the state is no
			// longer scanning.
			Assert.False(scan.Result);
			Assert.False(scanState.IsScanning);
		}
	}
}
