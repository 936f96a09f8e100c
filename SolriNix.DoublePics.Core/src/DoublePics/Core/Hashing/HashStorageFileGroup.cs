/*
 * An entry found under the same name in several roots of one hash tree. The first copy (the one
 * of the earliest root) stands for the entry; the references of all copies are merged by file
 * name, summing their counters.
 */
using System.Linq;
using SolriNix.Public.DoublePics.REST.Types.HashTree;
using SolriNix.VirtualFileSystem;

namespace SolriNix.DoublePics.Core.Hashing
{
    public sealed class HashStorageFileGroup : HashStorageFileBase
    {
        private readonly HashStorageFileBase[] copies;

        internal HashStorageFileGroup(IGrouping<string, HashStorageFileBase> copies)
        {
            this.copies = copies.ToArray();
        }

        public override string BaseFolderPath => copies[0].BaseFolderPath;

        public override string Base54Name => copies[0].Base54Name;

        public override IHashTreeSourceReference[] References =>
            copies.SelectMany(c => c.References).GroupBy(r => r.FileName).Select(HashStorageSourceReference.CreateFromFileNameGroup).ToArray();

        public override void AddToReferences(HashStorageSourceReference reference)
        {
            copies[0].AddToReferences(reference);
        }

        /// <summary>
        /// The preview of the first copy that has one; otherwise that of the first copy.
        /// </summary>
        public override IVfsFile GetPreviewImageFile(int index)
        {
            return copies.Select(c => c.GetPreviewImageFile(index)).FirstOrDefault(f => f.Exists) ?? base.GetPreviewImageFile(index);
        }
    }
}
