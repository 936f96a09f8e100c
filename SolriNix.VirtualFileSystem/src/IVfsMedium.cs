/*
 * A medium (disk, archive, server, ...) that holds a tree of virtual folders and files.
 */
using System;

namespace SolriNix.VirtualFileSystem
{
    public interface IVfsMedium : IEquatable<IVfsMedium>, IDisposable
    {
        IVfsFolder RootFolder { get; }
    }
}
