/*
 * A folder of any Xceed file system (disk, memory, zip archive, ...). Its subfolders and files
 * share its medium. Only disk folders have a file system path and attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xceed.FileSystem;

namespace SolriNix.VirtualFileSystem.Interop.Xceed
{
    public class XceedVfsFolder : IVfsFolder
    {
        private readonly AbstractFolder folder;
        /// <summary>
        /// May be null, which is the constructor's default; it is passed unchanged to every parent,
        /// subfolder and file wrapper made from this folder, so they all report the same medium.
        /// </summary>
        private readonly XceedVfsMedium medium;

        public XceedVfsFolder(AbstractFolder folder, XceedVfsMedium medium = null)
        {
            this.folder = folder;
            this.medium = medium;
        }

        public string Name => folder.Name;

        public bool Exists => folder.Exists;

        /// <summary>
        /// These three flags read false for folders that are not on disk and for disk folders that
        /// do not exist, since HasDiskAttribute checks both before asking the disk.
        /// </summary>
        public bool IsHiddenNode => HasDiskAttribute(folder, FileAttributes.Hidden);

        public bool IsSystemNode => HasDiskAttribute(folder, FileAttributes.System);

        public bool IsReparsePoint => HasDiskAttribute(folder, FileAttributes.ReparsePoint);

        public bool HasFileSystemPath => folder is DiskFolder;

        public IVfsFolder ParentFolder
        {
            get
            {
                var parent = folder.ParentFolder;
                // A new wrapper is made on each read, so two reads give different objects; at the
                // root, the null parent stays null.
                return parent == null ? null : new XceedVfsFolder(parent, medium);
            }
        }

        public string GetFileSystemPath()
        {
            // Memory and zip folders throw here instead of returning their FullName, so callers
            // should check HasFileSystemPath first.
            if (!HasFileSystemPath)
                throw new NotSupportedException("The folder has no file system path: " + folder.FullName);
            return folder.FullName;
        }

        public IEnumerable<IVfsFolder> EnumerateFolders()
        {
            // The false argument limits the result to direct children. The Select is lazy, so each
            // wrapper is made only as the caller enumerates.
            return folder.GetFolders(false).Select(f => (IVfsFolder) new XceedVfsFolder(f, medium));
        }

        public IEnumerable<IVfsFile> EnumerateFiles()
        {
            return folder.GetFiles(false).Select(f => (IVfsFile) new XceedVfsFile(f, medium));
        }

        public IVfsFile GetFile(string name)
        {
            // The result of folder.GetFile is wrapped as it is; nothing here checks Exists.
            return new XceedVfsFile(folder.GetFile(name), medium);
        }

        public IVfsFolder GetFolder(string name)
        {
            return new XceedVfsFolder(folder.GetFolder(name), medium);
        }

        public override string ToString()
        {
            return folder.FullName;
        }

        /// <summary>
        /// Only existing disk items have attributes; all others have none.
        /// </summary>
        internal static bool HasDiskAttribute(FileSystemItem item, FileAttributes attribute)
        {
            // The type and Exists checks run first, so File.GetAttributes is reached only for
            // existing disk items. For example, a memory folder gives false without any disk
            // access.
            return (item is DiskFolder || item is DiskFile) && item.Exists
                && (File.GetAttributes(item.FullName) & attribute) != 0;
        }
    }
}
