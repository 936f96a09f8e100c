/*
 * A file of the local file system, reached through AlphaFS so that paths longer than MAX_PATH
 * work. Exists, Size and the times are read once and kept until Refresh.
 */
using System;
using System.IO;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;

namespace SolriNix.VirtualFileSystem.Interop.AlphaFS
{
    public class LongPathVfsFile : IVfsFile
    {
        private readonly FileInfo info;
        private readonly IVfsMedium medium;

        public LongPathVfsFile(string path, IVfsMedium medium = null)
        {
            info = new FileInfo(path);
            this.medium = medium;
        }

        public string Name => info.Name;

        public bool Exists => info.Exists;

        public bool IsReparsePoint => info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0;

        public bool HasFileSystemPath => true;

        public IVfsFolder ParentFolder => info.DirectoryName == null ? null : new LongPathVfsFolder(info.DirectoryName, medium);

        public DateTime CreationDateTimeUtc => info.CreationTimeUtc;

        public bool HasLastWriteDateTime => true;

        public DateTime LastWriteDateTimeUtc => info.LastWriteTimeUtc;

        public long Size => info.Length;

        public string GetFileSystemPath()
        {
            return info.FullName;
        }

        public void Refresh()
        {
            info.Refresh();
        }

        public void Delete()
        {
            info.Delete();
        }

        public StreamWithVfsSource OpenRead()
        {
            return OpenRead(FileShare.Read);
        }

        public StreamWithVfsSource OpenRead(FileShare share, bool nonseekableForwardOnly = false)
        {
            var stream = info.Open(FileMode.Open, FileAccess.Read, share);
            return new StreamWithVfsSource(stream, this);
        }

        /// <summary>
        /// Local files are equal when their full paths are, ignoring case.
        /// </summary>
        public bool Equals(IVfsFile other)
        {
            return other is LongPathVfsFile file && string.Equals(file.info.FullName, info.FullName, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return info.FullName;
        }
    }
}
