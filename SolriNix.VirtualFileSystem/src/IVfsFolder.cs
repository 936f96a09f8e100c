/*
 * A folder of a virtual file system, with its subfolders and files.
 */
using System.Collections.Generic;

namespace SolriNix.VirtualFileSystem
{
    public interface IVfsFolder
    {
        string Name { get; }

        bool Exists { get; }

        bool IsHiddenNode { get; }

        bool IsSystemNode { get; }

        bool IsReparsePoint { get; }

        bool HasFileSystemPath { get; }

        /// <summary>
        /// Null for the root folder of a medium.
        /// </summary>
        IVfsFolder ParentFolder { get; }

        string GetFileSystemPath();

        IEnumerable<IVfsFolder> EnumerateFolders();

        IEnumerable<IVfsFile> EnumerateFiles();

        /// <summary>
        /// The file of that name in this folder; it need not exist.
        /// </summary>
        IVfsFile GetFile(string name);

        /// <summary>
        /// The subfolder of that name; it need not exist.
        /// </summary>
        IVfsFolder GetFolder(string name);
    }
}
