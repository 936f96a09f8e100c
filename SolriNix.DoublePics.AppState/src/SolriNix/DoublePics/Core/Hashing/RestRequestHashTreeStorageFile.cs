/*
 * Represents one hash-tree entry held on a remote server as a read-only virtual file: the whole
 * tree when no index is given, otherwise the indexed preview entry. All data comes from the
 * source's communicator over HTTP. Reading returns a buffered response stream, wrapped in a
 * caching layer when the caller needs seeking. Renaming, refreshing, creating, deleting, writing
 * and asking for a file-system path all throw NotSupportedException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Overview;
using SolriNix.Public.DoublePics.REST;
using SolriNix.Public.DoublePics.REST.Types;
using SolriNix.VirtualFileSystem;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.Core.Hashing
{
	#region Using Directives




	#endregion Using-Directives

	public class RestRequestHashTreeStorageFile : VfsFileBase, IHashTreeStorageFile
	{
		#region fields

		private readonly ServerConnectedHashStorageFile source;
		private readonly int? index;
		private readonly string id;
		private readonly string shortId;

		#endregion fields

		#region .ctor

		internal RestRequestHashTreeStorageFile([NotNull] ServerConnectedHashStorageFile source, int? index = null)
		{
			if (source == null)
			{
				throw new ArgumentNullException(nameof(source));
			}

			this.source = source;
			this.index = index;
			// Example: index 3 gives "3:" plus the name; without an index the id is just the name.
			// Equals compares these ids.
			this.id = (index.HasValue ? index + ":" : string.Empty) + source.Base54Name;
			// Keeps the first four characters of the name plus an ellipsis for ToString, using
			// "????" when the name is null.
			this.shortId = (index.HasValue ? index + ":" : string.Empty) + (source.Base54Name?? "????").Substring(0, 4) + "…";
		}

		#endregion .ctor

		#region properties

		public override string Name
		{
			get { return "HTTP-" + this.id; }
			set { throw new NotSupportedException(); }
		}

		public override bool Exists
		{
			// Without an index, the entry is taken to exist without a request; with an index,
			// every call asks the server for the entry's name.
			get { return this.index == null || this.source.Communicator.GetHashTreeName(this.source.Hash, this.index) != null; }
		}

		public override bool IsHiddenNode { get { return false; } }
		public override bool IsSystemNode { get { return false; } }
		public override bool IsReparsePoint { get { return false; } }
		public override bool HasFileSystemPath { get { return false; } }
		public override IVfsMedium Medium { get { return null; } }
		public override IVfsFolder ParentFolder { get { return null; } }

		public override DateTime CreationDateTimeUtc { get; set; }
		public override DateTime LastWriteDateTimeUtc { get; set; }
		public override bool HasCreationDateTime => false;
		public override bool HasLastWriteDateTime => false;

		public override long Size
		{
			// The size is only known from a response, so it is not offered here.
			get { throw new NotSupportedException(); }
		}

		IHashStorageFile IHashTreeStorageFile.Source
		{
			get
			{
				return this.source;
			}
		}

		#endregion properties

		#region methods
		
		public override string GetFileSystemPath()
		{
			throw new NotSupportedException();
		}

		public override void Refresh()
		{
			throw new NotSupportedException();
		}

		public override void Create()
		{
			throw new NotSupportedException();
		}

		public override void Delete()
		{
			throw new NotSupportedException();
		}

		public override StreamWithVfsSource OpenRead(FileShare share, bool nonseekableForwardOnly = false)
		{
			var wr = this.source.Communicator.LoadFromHashTree(this.source.Hash, this.index);

			// Non-OK responses are disposed. A 404 returns null, and any other status throws.
			if (wr.StatusCode != HttpStatusCode.OK)
			{
				using (wr)
				{
					if (wr.StatusCode == HttpStatusCode.NotFound)
					{
						return null;
					}
					throw new Exception(string.Format("Expected StatusCode '{0}' but got '{1}'!", HttpStatusCode.OK, wr.StatusCode));
				}
			}
			Stream httpContent = wr.GetResponseStream();
			if (httpContent == null)
			{
				return null;
			}

			// Seekable mode needs the content length to size the cache, so a missing or zero
			// length is rejected.
			if (!nonseekableForwardOnly)
			{
				var length = wr.ContentLength;
				if (length < 1)
				{
					httpContent.Dispose();
					wr.Dispose();
					throw new NotSupportedException("Cannot map file without length!");
				}
				// The cache name combines HTS_ with the id, so different entries get different
				// names.
				httpContent = new DoublePics.Core.AccessREST.CachingStream(httpContent, length, "HTS_" + this.id);
			}

			// Reads are buffered in 80 KiB (81920-byte) blocks on top of the HTTP or caching
			// stream.
			var bufferedHttpStream = new BufferedStream(httpContent, 80 * 1024);
			return this.WrapStream(bufferedHttpStream);
		}

		public override StreamWithVfsSource OpenWrite(bool overwrite, FileShare share)
		{
			throw new NotSupportedException();
		}

		public override StreamWithVfsSource CreateWrite(FileShare share)
		{
			if (this.index == null)
				throw new NotSupportedException();

			// Indexed entries point callers to InsertPreviewImageFile instead.
			throw new NotSupportedException(string.Format("Use {0}.{1} instead!", nameof(IHashStorageFile), nameof(IHashStorageFile.InsertPreviewImageFile)));
		}

		public override bool Equals(IVfsFile other)
		{
			// The id is never null, so a null or differently typed other always compares unequal;
			// two instances are equal when index and name match.
			return (other as RestRequestHashTreeStorageFile)?.id == this.id;
		}

		public override string ToString()
		{
			return string.Format("[R-HashTree{0}]\\{1} (HTTP)", this.index != null ? "-Preview" : string.Empty, this.shortId);
		}

		#endregion methods
	}
}
