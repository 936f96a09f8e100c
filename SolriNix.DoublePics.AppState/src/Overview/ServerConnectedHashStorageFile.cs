/*
 * Points to one hash-tree storage entry on the server and reaches it only through the
 * communicator, identified by its name and hash.
 */
using System.IO;
using SolriNix.Common;
using SolriNix.DoublePics.CS;
using SolriNix.DoublePics.Core.Hashing;
using SolriNix.Public.DoublePics.REST.Types.HashTree;
using SolriNix.VirtualFileSystem;


namespace SolriNix.DoublePics.AppState.Overview
{
	internal sealed class ServerConnectedHashStorageFile : IHashStorageFile
	{
		public ServerConnectedHashStorageFile(NonPublicServerCommunicator communicator, string base54Name, byte[] hash)
		{
			this.Communicator = communicator;
			this.Base54Name = base54Name;
			this.Hash = hash;
		}

		public string Base54Name { get; }

		/// <summary>
		/// Returns null when the name is empty. Otherwise every read asks the server again, since
		/// nothing is cached.
		/// </summary>
		public IHashTreeSourceReference[] References => string.IsNullOrEmpty(this.Base54Name) ? null : this.Communicator.GetHashTreeReferences(this.Base54Name);

		/// <summary>
		/// Both wrappers keep a reference to this object, so they use the same communicator, name
		/// and hash.
		/// </summary>
		public IHashTreeStorageFile GetVfsFile() { return new RestRequestHashTreeStorageFile(this); }
		public IVfsFile GetPreviewImageFile(int index) { return new RestRequestHashTreeStorageFile(this, index); }
		/// <summary>
		/// The preview is stored under the hash, not under Base54Name.
		/// </summary>
		public void InsertPreviewImageFile(Stream preview, int index) { this.Communicator.StorePreviewImageInHashTree(this.Hash, preview, index); }

		#region fields & constants

		internal NonPublicServerCommunicator Communicator { get; }
		internal byte[] Hash { get; }

		#endregion fields & constants
	}
}
