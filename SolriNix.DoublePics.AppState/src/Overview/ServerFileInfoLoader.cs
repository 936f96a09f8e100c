/*
 * Provides one lazy loader per server file ID, each fetching that file's slot details only when
 * RetrieveSlotInfo is called. BuildCollection expands compressed ID ranges into an array of
 * loaders that all share the same AppState and relative folder.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SolriNix.DoublePics.Catalog;
using SolriNix.DoublePics.CS;
using SolriNix.DoublePics.Repo;
using SolriNix.Public.Basics;
using SolriNix.Public.DoublePics.REST.Types.Filter;
using SolriNix.Public.DoublePics.REST.Types.Slots;
using SolriNix.VirtualFileSystem;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.AppState.Overview
{
	public sealed class ServerFileInfoLoader : FileInfoLoader
	{
		#region creation

		private ServerFileInfoLoader(AppState appState, long fileId, long? relativeFolderId)
        {
            this.appState = appState;
            this.fileId = fileId;
			this.relativeFolderId = relativeFolderId;
        }

		/// <summary>
		/// The ID is formatted with group separators, for example "ID#12,345" in an English
		/// culture.
		/// </summary>
		public override string Placeholder => $"ID#{this.fileId:n0}";

		#endregion creation

		/// <summary>
		/// The array is sized from the summed range counts and then filled by the expanded IDs, so
		/// ranges covering 5 IDs give 5 loaders.
		/// </summary>
		public static FileInfoLoader[] BuildCollection(AppState appState, ICollection<RangeInfo<long>> fileIdRanges, long? relativeFolderId = null)
		{
			var result = new FileInfoLoader[fileIdRanges.Sum(r => (int)r.Count())];

			int i = 0;
			foreach (var fileId in fileIdRanges.DecompressRanges())
				result[i++] = new ServerFileInfoLoader(appState, fileId, relativeFolderId);
			return result;
		}

		protected override FileInformationBase RetrieveSlotInfo(CancellationToken cancellation)
		{
	    	// No folder ID is passed, only the optional relative folder.
	    	var fileInfo = appState.ServerConnection.Communicator.GetSlotInfo(fileId, null, relativeFolderId);
	    	return fileInfo == null ? null : ServerFileInformation.CreateForSlotInfo(fileInfo, appState);
		}

		#region fields & constants

		private readonly AppState appState;
		private readonly long fileId;
		private readonly long? relativeFolderId;
		#endregion fields & constants
	}
}
