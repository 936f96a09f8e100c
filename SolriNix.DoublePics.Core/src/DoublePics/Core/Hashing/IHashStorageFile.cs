/*
 * One entry of a hash-tree storage: the stored data, the names it was integrated under, and the
 * preview images kept beside it (one per frame index).
 */
using System.IO;
using SolriNix.Public.DoublePics.REST.Types.HashTree;
using SolriNix.VirtualFileSystem;

namespace SolriNix.DoublePics.Core.Hashing
{
    public interface IHashStorageFile
    {
        /// <summary>
        /// The hash written in base-54 digits, which also names the entry's folders.
        /// </summary>
        string Base54Name { get; }

        IHashTreeSourceReference[] References { get; }

        /// <summary>
        /// The stored data as a virtual file.
        /// </summary>
        IHashTreeStorageFile GetVfsFile();

        /// <summary>
        /// The preview image of frame index; it need not exist.
        /// </summary>
        IVfsFile GetPreviewImageFile(int index);

        /// <summary>
        /// Stores the preview image of frame index from the stream's current position on.
        /// </summary>
        void InsertPreviewImageFile(Stream preview, int index);
    }
}
