/*
 * A file of a virtual file system: a local file, a file in an archive or one on a server. Only
 * files with HasFileSystemPath have a path the operating system can open.
 */
using System;
using System.IO;

namespace SolriNix.VirtualFileSystem
{
    public interface IVfsFile : IEquatable<IVfsFile>
    {
        string Name { get; }

        bool Exists { get; }

        bool IsReparsePoint { get; }

        bool HasFileSystemPath { get; }

        IVfsFolder ParentFolder { get; }

        DateTime CreationDateTimeUtc { get; }

        bool HasLastWriteDateTime { get; }

        DateTime LastWriteDateTimeUtc { get; }

        long Size { get; }

        string GetFileSystemPath();

        /// <summary>
        /// Drops cached state such as Exists and Size, so the next read asks the medium again.
        /// </summary>
        void Refresh();

        void Delete();

        /// <summary>
        /// Opens the file for reading, sharing read access.
        /// </summary>
        StreamWithVfsSource OpenRead();

        /// <summary>
        /// With nonseekableForwardOnly the caller promises to read once from start to end.
        /// </summary>
        StreamWithVfsSource OpenRead(FileShare share, bool nonseekableForwardOnly = false);
    }
}
