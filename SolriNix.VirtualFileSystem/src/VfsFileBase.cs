/*
 * The base of virtual files that are no local files, such as entries held on a server. Subclasses
 * say what each member means for their medium; streams they open are tied to the file through
 * WrapStream.
 */
using System;
using System.IO;

namespace SolriNix.VirtualFileSystem
{
    public abstract class VfsFileBase : IVfsFile, IComparable
    {
        public abstract string Name { get; set; }

        public abstract bool Exists { get; }

        public abstract bool IsHiddenNode { get; }

        public abstract bool IsSystemNode { get; }

        public abstract bool IsReparsePoint { get; }

        public abstract bool HasFileSystemPath { get; }

        /// <summary>
        /// Null when the file belongs to no medium.
        /// </summary>
        public abstract IVfsMedium Medium { get; }

        public abstract IVfsFolder ParentFolder { get; }

        public abstract DateTime CreationDateTimeUtc { get; set; }

        public abstract DateTime LastWriteDateTimeUtc { get; set; }

        public abstract bool HasCreationDateTime { get; }

        public abstract bool HasLastWriteDateTime { get; }

        public abstract long Size { get; }

        public abstract string GetFileSystemPath();

        public abstract void Refresh();

        public abstract void Create();

        public abstract void Delete();

        public StreamWithVfsSource OpenRead()
        {
            return OpenRead(FileShare.Read);
        }

        public abstract StreamWithVfsSource OpenRead(FileShare share, bool nonseekableForwardOnly = false);

        public abstract StreamWithVfsSource OpenWrite(bool overwrite, FileShare share);

        /// <summary>
        /// Creates the file, or empties it, and opens it for writing.
        /// </summary>
        public abstract StreamWithVfsSource CreateWrite(FileShare share);

        public abstract bool Equals(IVfsFile other);

        /// <summary>
        /// Orders files by their text (ToString), ignoring case.
        /// </summary>
        public virtual int CompareTo(object obj)
        {
            return string.Compare(ToString(), obj?.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hands the stream out with this file as its source.
        /// </summary>
        protected StreamWithVfsSource WrapStream(Stream stream)
        {
            return new StreamWithVfsSource(stream, this);
        }
    }
}
