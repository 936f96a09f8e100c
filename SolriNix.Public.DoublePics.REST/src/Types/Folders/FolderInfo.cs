/*
 * A folder of a server database with its subfolders down to the depth asked for, and what kind of
 * folder it is: one of a file-system medium, a file read as a folder (a container such as a zip
 * file) or a folder inside such a file.
 */
using System;
using System.Collections.Generic;

namespace SolriNix.Public.DoublePics.REST.Types.Folders
{
    public class FolderInfo
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public FolderVirtualizationState VirtualizationState { get; set; }

        /// <summary>
        /// The UniqueId of the category value the folder stands for.
        /// </summary>
        public Guid? CategoryValue { get; set; }

        /// <summary>
        /// The id of the category whose values are integrated below this folder.
        /// </summary>
        public long? IntegrationCategory { get; set; }

        public int SubsCount { get; set; }

        /// <summary>
        /// Null below the depth asked for; SubsCount still counts the subfolders.
        /// </summary>
        public List<FolderInfo> Subs { get; set; }
    }

    /// <summary>
    /// The folder tree names these states twice: as the store model derives them and as the tree
    /// shows them (None, Medium, JuncPoint, Aliased).
    /// </summary>
    public enum FolderVirtualizationState
    {
        /// <summary>No root and no parent known.</summary>
        Unknown,
        /// <summary>A file-system root, or a folder below one.</summary>
        IsFileRoot,
        /// <summary>A file read as a folder, or a root that is no file system.</summary>
        IsFile,
        /// <summary>A folder inside a file read as a folder.</summary>
        IsFileOrChild,

        None = Unknown,
        Medium = IsFileRoot,
        JuncPoint = IsFile,
        Aliased = IsFileOrChild,
    }
}
