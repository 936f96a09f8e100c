/*
 * A folder of the local file system, reached through AlphaFS so that paths longer than MAX_PATH
 * work. Its subfolders and files share its medium.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DirectoryInfo = Alphaleonis.Win32.Filesystem.DirectoryInfo;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace SolriNix.VirtualFileSystem.Interop.AlphaFS
{
    /// <summary>
    /// Wraps one AlphaFS DirectoryInfo built from the given path and answers every query from it.
    /// Parent, subfolder and file requests create fresh LongPathVfsFolder or LongPathVfsFile
    /// wrappers from full paths. The hidden, system and reparse-point flags all go through
    /// HasAttribute. GetFileSystemPath and ToString both return the full path.
    /// </summary>
    public class LongPathVfsFolder : IVfsFolder
    {
        private readonly DirectoryInfo info;
        private readonly IVfsMedium medium;

        public LongPathVfsFolder(string path, IVfsMedium medium = null)
        {
            info = new DirectoryInfo(path);
            this.medium = medium;
        }

        public string Name => info.Name;

        public bool Exists => info.Exists;

        public bool IsHiddenNode => HasAttribute(FileAttributes.Hidden);

        public bool IsSystemNode => HasAttribute(FileAttributes.System);

        public bool IsReparsePoint => HasAttribute(FileAttributes.ReparsePoint);

        public bool HasFileSystemPath => true;

        public IVfsFolder ParentFolder
        {
            get
            {
                // At a root, info.Parent is null, so a root folder reports no parent folder.
                var parent = info.Parent;
                return parent == null ? null : new LongPathVfsFolder(parent.FullName, medium);
            }
        }

        public string GetFileSystemPath()
        {
            return info.FullName;
        }

        public IEnumerable<IVfsFolder> EnumerateFolders()
        {
            // Select is deferred, so the directory is read only when the caller iterates, and read
            // again on each new iteration.
            return info.EnumerateDirectories().Select(d => (IVfsFolder) new LongPathVfsFolder(d.FullName, medium));
        }

        public IEnumerable<IVfsFile> EnumerateFiles()
        {
            return info.EnumerateFiles().Select(f => (IVfsFile) new LongPathVfsFile(f.FullName, medium));
        }

        public IVfsFile GetFile(string name)
        {
            // Only the paths are combined, with no check: GetFile("a.jpg") on C:\Pics gives
            // C:\Pics\a.jpg whether or not that file exists.
            return new LongPathVfsFile(Path.Combine(info.FullName, name), medium);
        }

        public IVfsFolder GetFolder(string name)
        {
            return new LongPathVfsFolder(Path.Combine(info.FullName, name), medium);
        }

        public override string ToString()
        {
            return info.FullName;
        }

        /// <summary>
        /// A missing folder has no attributes at all (rather than all of them).
        /// </summary>
        private bool HasAttribute(FileAttributes attribute)
        {
            // For a folder with Hidden and Directory set, masking with Hidden leaves a nonzero
            // value, so IsHiddenNode is true, while masking with System leaves zero.
            return info.Exists && (info.Attributes & attribute) != 0;
        }
    }
}
