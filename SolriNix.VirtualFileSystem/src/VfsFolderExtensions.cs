/*
 * Walks of a virtual folder's parent chain.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolriNix.VirtualFileSystem
{
    public static class VfsFolderExtensions
    {
        /// <summary>
        /// Lazily yields the folder and then each parent up to the root, whose ParentFolder is
        /// null. Nothing for a null folder.
        /// </summary>
        public static IEnumerable<IVfsFolder> EnumerateTowardsRoot(this IVfsFolder folder)
        {
            for (var item = folder; item != null; item = item.ParentFolder)
                yield return item;
        }

        /// <summary>
        /// The last folder of the parent chain (the folder itself when it has no parent), or null
        /// for a null folder.
        /// </summary>
        public static IVfsFolder GetRoot(this IVfsFolder folder)
        {
            return folder.EnumerateTowardsRoot().LastOrDefault();
        }
    }
}
