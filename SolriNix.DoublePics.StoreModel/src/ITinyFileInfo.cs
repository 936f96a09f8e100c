/*
 * A read-only view of a file's id, its folder id and its size.
 */
namespace SolriNix.DoublePics.StoreModel
{
    public interface ITinyFileInfo
    {
        long FileId { get; }
        long FolderId { get; }
        long Size { get; }
    } // interface
} // namespace
