/*
 * A medium (disk, archive, server, ...) that holds a tree of virtual folders and files.
 */
namespace SolriNix.VirtualFileSystem
{
    public interface IVfsMedium
    {
        IVfsFolder RootFolder { get; }
    }
}
