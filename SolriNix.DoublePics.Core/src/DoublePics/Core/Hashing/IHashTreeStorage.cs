/*
 * A content-addressed store of files: each file is kept once under its hash, together with the
 * list of names it was integrated under. It is kept on disk (HashTreeStorage) or on a server.
 */
using SolriNix.VirtualFileSystem;

namespace SolriNix.DoublePics.Core.Hashing
{
    public interface IHashTreeStorage
    {
        /// <summary>
        /// The entry stored under this hash, or null when there is none.
        /// </summary>
        IHashStorageFile GetStorageFile(byte[] hash);

        /// <summary>
        /// Stores input (or, when it is already stored, only records the new reference) and
        /// returns its entry. A null hash is computed and handed back; move deletes the source.
        /// </summary>
        IHashStorageFile IntegrateAndReturnStorageLocation(StreamWithVfsSource input, bool move, ref byte[] hash, params HashStorageSourceReference[] references);
    }
}
