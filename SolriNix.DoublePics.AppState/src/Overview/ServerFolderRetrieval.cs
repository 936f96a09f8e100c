/*
 * Loads all file information of a server folder in one task, starting as soon as the object is
 * built. LoadInfos fetches the ID ranges, requests slot details in chunks of 100 while reporting a
 * 0–1 fraction to Progress, and returns the list sorted by name. Disposing cancels the remaining
 * chunks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SolriNix.Common;
using SolriNix.Public.Basics;
using SolriNix.Public.DoublePics.REST;
using SolriNix.Public.DoublePics.REST.Types;
using Nito.AsyncEx;


namespace SolriNix.DoublePics.AppState.Overview
{
	[Obsolete("war nur für Testzwecke; vielleicht trotzdem was interessantes drin")]
	public class ServerFolderRetrieval : IDisposable
	{
		private readonly ServerConnection serverConnection;
		private readonly long serverFolderId;
		private readonly CancellationTokenSource cts = new CancellationTokenSource();
		private static readonly XElement emptyFilter = new XElement("x");

		[CLSCompliant(false)] // because PropertyProgress<T> is not CLS-compliant (has non-compl optional ctor param).
		public PropertyProgress<double> Progress { get; } = new PropertyProgress<double>();

		/// <summary>
		/// The load starts from the constructor, and InfoLoader is the only way to observe its
		/// result.
		/// </summary>
		public ServerFolderRetrieval(AppState appState, long serverFolderId, object sourceViewModel)
		{
			this.serverConnection = appState.ServerConnection;
			this.serverFolderId = serverFolderId;
			this.SourceViewModel = sourceViewModel;

			// ReSharper disable once PossiblyImpureMethodCallOnReadonlyVariable
			// (property progress has nothing to do with providing a one-time monitor for a given task)
			InfoLoader = this.LoadInfos(Progress).CreateMonitor();
		}

		public AppState AppState => serverConnection.AppState;

		public object SourceViewModel { get; }

		public TaskMonitor<ICollection<ServerFileInformation>> InfoLoader { get; }

		/// <summary>
		/// LoadInfos disposes the token source when it finishes, so Cancel can hit an already
		/// disposed source here.
		/// </summary>
		void IDisposable.Dispose()
		{
			try
			{
				cts.Cancel();
			}
			catch (ObjectDisposedException)
			{
				// not an issue
			}
			cts.Dispose();
		}

		/// <summary>
		/// Cancellation is checked only between chunks; each slot request itself gets no token.
		/// Progress is reported before each chunk is fetched, so it reaches 1.0 before the last
		/// request returns. Names are sorted using the current culture and ignoring case.
		/// </summary>
		private async Task<ICollection<ServerFileInformation>> LoadInfos(IProgress<double> p)
		{
			var all = await serverConnection.Communicator.GetFileIdsAsync(emptyFilter, serverFolderId, null, cts.Token).ConfigureAwait(false);
			int total = all.Sum(r => (int) r.Count());
			var allInfos = new List<ServerFileInformation>(total);
			var appState = AppState;

			int counter = 0;
			foreach (var range in all.DecompressRanges().ToChunks(100))
			{
				if (cts.IsCancellationRequested)
					break;
				counter += range.Count;
				p?.Report((double) counter / total);
				var slotInfos = await serverConnection.Communicator.GetSlotInfosAsync(range, null, default(CancellationToken)).ConfigureAwait(false);
				allInfos.AddRange(slotInfos.Select(slot => ServerFileInformation.CreateForSlotInfo(slot.DowngradeIfNeeded(), appState)));
			}
			allInfos.Sort((x, y) => string.Compare(x.NormalizedName, y.NormalizedName, StringComparison.CurrentCultureIgnoreCase));

			// The token source is disposed at this point, which is why Dispose tolerates
			// ObjectDisposedException.
			cts.Dispose();
			return allInfos;
		}
	}
}
