/*
 * Loads the files of one server folder for display and can save them all into a chosen local
 * folder. GetAffectedIDsAsync asks the server for the folder's file ID ranges, records the total
 * and splits the IDs into large chunks. LoadChunk then turns each list of IDs into
 * ServerFileInformation items and updates LoadProgress. DownloadAll works on whatever Files holds
 * at that point. DoCopy streams each file into the destination, renaming through CreateFile when a
 * name is taken and refusing paths that resolve outside the destination.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alphaleonis.Win32.Filesystem;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.FolderContentSearch;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.Public.Basics;
using SolriNix.Public.DoublePics.REST;
using SolriNix.Public.DoublePics.REST.Types;
using SolriNix.VirtualFileSystem;
using JetBrains.Annotations;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using File = Alphaleonis.Win32.Filesystem.File;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;
using Path = Alphaleonis.Win32.Filesystem.Path;


namespace SolriNix.DoublePics.AppState.Overview
{
	public class ServerFolderLoader : FolderContentSearchResult<ServerFileInformation, long>
	{
		/// <summary>
		/// Shared, never-modified element passed as the filter argument on every file ID request.
		/// </summary>
		private static readonly System.Xml.Linq.XElement emptyFilter = new System.Xml.Linq.XElement("x");

		private readonly ServerConnection serverConnection;
		private readonly long serverFolderId;

		public ServerFolderLoader(AppState appState, long serverFolderId, object sourceViewModel) : base(appState)
		{
			serverConnection = appState.ServerConnection;
			this.serverFolderId = serverFolderId;
			this.SourceViewModel = sourceViewModel;
		}

		/// <summary>
		/// A new command object is built on every read; each one runs DownloadAll.
		/// </summary>
		public System.Windows.Input.ICommand DownloadAllCommand
		{
			get { return new WPF.Controls.DirectCommand(DownloadAll); }
		}

		public object SourceViewModel { get; }

		protected override int LoaderChunkSize
		{
			get { return 100; }
		}

		/// <summary>
		/// Sets IsLoading and TotalFileCount before returning, so LoadChunk can compute progress
		/// only after this has run.
		/// </summary>
		protected override async Task<LinkedList<List<long>>> GetAffectedIDsAsync()
		{
			this.IsLoading = true;
			var allDetails = await serverConnection.Communicator.GetFileIdsAsync(
																			emptyFilter,
																			serverFolderId,
																			null,
																			CancelToken).ConfigureAwait(false);
			// Each range's count is cast to int and summed, giving the number of individual IDs
			// the ranges expand to.
			this.TotalFileCount = allDetails.Sum(r => (int) r.Count());

			// NOTE: 14,000+ affected IDs lead to a significant slow-down for both Entity Framework and SQLite (several secs each time),
			// so we split into chunks.
			return new LinkedList<List<long>>(allDetails.DecompressRanges().ToChunks(50000));
		}

		/// <summary>
		/// The counter is advanced before the server call, so progress reflects IDs requested
		/// rather than received; for example, 200 of 500 gives 0.4.
		/// </summary>
		protected override List<ServerFileInformation> LoadChunk(List<long> chunk, double startPercent, double stopPercent, ref int counter)
		{
			counter += chunk.Count;
			LoadProgress = (double) counter / TotalFileCount.Value;

			var slotInfos = serverConnection.Communicator.GetSlotInfos(
																  chunk,
																  serverFolderId,
																  null);

			var results = new List<ServerFileInformation>(slotInfos.Count);
			results.AddRange(slotInfos.Select(slot => ServerFileInformation.CreateForSlotInfo(slot.DowngradeIfNeeded(), AppState)));
			return results;
		}

		/// <summary>
		/// Creates the file with CreateNew so an existing file is never overwritten; on a clash it
		/// tries "name (2).ext", "name (3).ext" and so on until one can be created. Missing parent
		/// folders are created first. Errors other than AlreadyExistsException leave the loop and
		/// propagate. FileShare.Delete lets DoCopy delete the file while the stream is still open.
		/// </summary>
		private static FileStream CreateFile(string filename)
		{
			var extension = Path.GetExtension(filename);
			var withoutExtension = Path.ChangeExtension(filename, null);

			FileStream fs;
			for (int tries = 0;; )
			{
				// tries is incremented before the test, so the first pass uses the name unchanged
				// and the first renamed try is " (2)".
				var filenameToTry = ++tries > 1 ? $"{withoutExtension} ({tries}){extension}" : filename;
				try
				{
					var fi = new FileInfo(filenameToTry);
					if (!fi.Directory.Exists)
						fi.Directory.Create();
					fs = fi.Open(FileMode.CreateNew, FileAccess.Write, FileShare.Delete);
					break;
				}
				catch (Alphaleonis.Win32.Filesystem.AlreadyExistsException)
				{
					// not breaked -- continue the iteration
				}
			}

			return fs;
		}

		/// <summary>
		/// A separator is appended to the base so that "C:\dl" does not count as containing
		/// "C:\dl2\x". The comparison ignores case, and fullPath must already be a full path.
		/// </summary>
		private static bool IsInsideFolder(string fullPath, string folder)
		{
			var baseFull = Path.GetFullPath(folder).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
						   + System.IO.Path.DirectorySeparatorChar;
			return fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The checks run in a fixed order: an empty result, then confirmation of a partial result
		/// after a cancel, then folder selection. Each failed check raises a WarningException or
		/// returns quietly before any file is written.
		/// </summary>
		private void DownloadAll()
		{
			if (Files.Count == 0)
				throw new WarningException("Empty result cannot be downloaded.");

			if (HasBeenCanceled)
			{
				bool proceed = false;
				AppState.UserFeedback.ShowYesNoQueryMessageBox(
					ref proceed, false, TitleOrCaption.Warning,
					"Loading has been canceled and only the partial result will be downloaded.\r\nContinue anyways?");
				if (!proceed)
					return;
			}

			// Bytes are divided by 1048576 to give MiB for the dialog text.
			double totalSizeInMiB = Files.Sum(sfi => sfi.FileSize) / 1048576.0;
			var path = AppState.UserFeedback.SelectFolderDialog($"Select destination folder for {totalSizeInMiB:n2} MiB (no file will be overridden, conflicting files will be renamed automatically)", true);
			if (string.IsNullOrWhiteSpace(path))
				return;

			if (!Directory.Exists(path))
				throw new WarningException($"Folder {path} does not exist!");

			List<Tuple<ServerFileInformation, Exception>> skipped = null;
			// The progress dialog's Canceled event is bridged to a token for the copy. The handler
			// is removed in finally, before the token source is disposed.
			AppState.UserFeedback.RunWithProgress(pcb =>
			{
				using (var cts = new CancellationTokenSource())
				{
					EventHandler cancelHandler = (sender, args) => cts.Cancel();
					try
					{
						pcb.Canceled += cancelHandler;
						skipped = DoCopy(path, pcb, cts.Token);
					}
					finally
					{
						pcb.Canceled -= cancelHandler;
					}
				}
			}, "Downloading...");

			// skipped stays null if the callback never assigned it; the null-conditional check
			// treats that as nothing skipped.
			if (skipped?.Count > 0)
				throw new WarningException($"{skipped.Count} files have been skipped.");
		}

		/// <summary>
		/// Once the dialog is canceled, every remaining file is still visited and recorded as
		/// skipped with a null exception. Files whose stream cannot be opened are recorded with the
		/// error they reported.
		/// </summary>
		private List<Tuple<ServerFileInformation, Exception>> DoCopy(string path, IProgressCallback pcb, CancellationToken cancellation)
		{
			var skipped = new List<Tuple<ServerFileInformation, Exception>>(Files.Count);
			int counter = 0;
			foreach (var sfi in Files)
			{
				pcb.SetProgress(++counter, Files.Count, "{0}\r\n{1:n1} KiB", sfi.NormalizedName, sfi.FileSize / 1024.0);
				if (pcb.IsCanceled)
					skipped.Add(Tuple.Create<ServerFileInformation, Exception>(sfi, null));
				else
				{
					bool isOriginal;
					Exception err;
					using (var source = sfi.GetStreamAndPath(false, out isOriginal, out err, false))

						if (source == null)
							skipped.Add(Tuple.Create(sfi, err));
						else
						{
							// Removes '*', turns ':' into '~' and strips leading separators so
							// Combine does not treat the name as rooted; for example
							// "\photos\a:b*.jpg" becomes "photos\a~b.jpg".
							var filename = sfi.FullPathString.Replace("*", string.Empty).Replace(':', '~')
											  .TrimStart(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
							// GetFullPath resolves ".." segments, so the containment check sees
							// the real target location.
							var targetPath = Path.GetFullPath(Path.Combine(path, filename));
							if (!IsInsideFolder(targetPath, path))
								skipped.Add(Tuple.Create<ServerFileInformation, Exception>(
									sfi, new InvalidDataException($"File path {sfi.FullPathString} points outside the destination folder.")));
							else
								using (var target = CreateFile(targetPath))
									try
									{
										// When cancellation arrives as OperationCanceledException,
										// the partly written target is deleted while its stream is
										// still open.
										source.CopyToAsync(target, 65536, cancellation).Wait(cancellation);
									}
									catch (OperationCanceledException)
									{
										File.Delete(target.Name);
										skipped.Add(Tuple.Create<ServerFileInformation, Exception>(sfi, null));
									}
						}
				}
			}

			return skipped;
		}
	}
}
