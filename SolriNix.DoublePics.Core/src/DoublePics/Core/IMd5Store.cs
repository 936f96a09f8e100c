/*
 * A store of blobs named by their MD5 checksum, such as the preview frames of a pattern
 * collection.
 */
namespace SolriNix.DoublePics.Core
{
    public interface IMd5Store
    {
        /// <summary>
        /// The path where the blob with this 16-byte MD5 is kept; extension is appended as given.
        /// </summary>
        string GetMd5StoreFileName(byte[] md5, string extension);
    }
}
