/*
 * Describes a stored hash-tree file that can be compared and that links back to its source hash
 * file.
 */
using System;
using SolriNix.VirtualFileSystem;

namespace SolriNix.DoublePics.Core.Hashing {
    public interface IHashTreeStorageFile : IVfsFile, IComparable {
        IHashStorageFile Source { get; }
    }
}
