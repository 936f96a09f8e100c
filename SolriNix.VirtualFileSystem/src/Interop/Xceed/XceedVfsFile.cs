/*
 * A file of any Xceed file system (disk, memory, zip archive, ...). Only disk files have a file
 * system path, attributes and times; the others report creation and last write as unknown
 * (DateTime.MinValue). Xceed streams know no sharing, so the FileShare asked for is not applied.
 */
using System;
using System.IO;
using Xceed.FileSystem;

namespace SolriNix.VirtualFileSystem.Interop.Xceed
{
    internal sealed class XceedVfsFile : IVfsFile
    {
        private readonly AbstractFile file;
        private readonly XceedVfsMedium medium;

        public XceedVfsFile(AbstractFile file, XceedVfsMedium medium)
        {
            this.file = file;
            this.medium = medium;
        }

        public string Name => file.Name;

        public bool Exists => file.Exists;

        public bool IsReparsePoint => XceedVfsFolder.HasDiskAttribute(file, FileAttributes.ReparsePoint);

        public bool HasFileSystemPath => file is DiskFile;

        public IVfsFolder ParentFolder
        {
            get
            {
                var parent = file.ParentFolder;
                return parent == null ? null : new XceedVfsFolder(parent, medium);
            }
        }

        public DateTime CreationDateTimeUtc => HasFileSystemPath ? File.GetCreationTimeUtc(file.FullName) : DateTime.MinValue;

        public bool HasLastWriteDateTime => HasFileSystemPath;

        public DateTime LastWriteDateTimeUtc => HasFileSystemPath ? File.GetLastWriteTimeUtc(file.FullName) : DateTime.MinValue;

        /// <summary>
        /// Throws ItemDoesNotExistException for a missing file.
        /// </summary>
        public long Size => file.Size;

        public string GetFileSystemPath()
        {
            if (!HasFileSystemPath)
                throw new NotSupportedException("The file has no file system path: " + file.FullName);
            return file.FullName;
        }

        /// <summary>
        /// Xceed items read their state anew on each call, so there is nothing to drop.
        /// </summary>
        public void Refresh()
        {
        }

        public void Delete()
        {
            file.Delete();
        }

        public StreamWithVfsSource OpenRead()
        {
            return OpenRead(FileShare.Read);
        }

        /// <summary>
        /// Throws ItemDoesNotExistException for a missing file. Streams of zipped files cannot
        /// seek.
        /// </summary>
        public StreamWithVfsSource OpenRead(FileShare share, bool nonseekableForwardOnly = false)
        {
            return new StreamWithVfsSource(file.OpenRead(), this);
        }

        /// <summary>
        /// Equal when both are Xceed files with the same full name, ignoring case.
        /// </summary>
        public bool Equals(IVfsFile other)
        {
            return other is XceedVfsFile xceedFile && string.Equals(xceedFile.file.FullName, file.FullName, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return file.FullName;
        }
    }
}
