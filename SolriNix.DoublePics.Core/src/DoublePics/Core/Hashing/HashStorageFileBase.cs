/*
 * An entry of the local hash tree: a leaf folder holding the data file, the info file with the
 * references and the preview images. Derived classes say where the folder is and how the
 * references are read and added; the data and preview files are found from the folder.
 */
using System;
using System.IO;
using SolriNix.Public.DoublePics.REST.Types.HashTree;
using SolriNix.VirtualFileSystem;
using SolriNix.VirtualFileSystem.Interop.AlphaFS;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace SolriNix.DoublePics.Core.Hashing
{
    public abstract class HashStorageFileBase : IHashStorageFile
    {
        public abstract string BaseFolderPath { get; }

        public abstract string Base54Name { get; }

        public abstract IHashTreeSourceReference[] References { get; }

        public abstract void AddToReferences(HashStorageSourceReference reference);

        public IHashTreeStorageFile GetVfsFile()
        {
            return new StorageVfsFile(Path.Combine(BaseFolderPath, HashTreeStorage.DataFilename), this);
        }

        public virtual IVfsFile GetPreviewImageFile(int index)
        {
            return new LongPathVfsFile(GetPreviewImageFileName(index));
        }

        public void InsertPreviewImageFile(Stream preview, int index)
        {
            // Like the preview cache of the pattern collection, an existing file is overwritten
            // and the stream is copied from where it stands.
            using (var fs = new FileStream(GetPreviewImageFileName(index), FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                preview.CopyTo(fs);
            }
        }

        public override string ToString()
        {
            return BaseFolderPath;
        }

        /// <summary>
        /// Frame 2 of the entry in R\AB\C\DEF is R\AB\C\DEF\preview2.wdp.
        /// </summary>
        private string GetPreviewImageFileName(int index)
        {
            return Path.Combine(BaseFolderPath, "preview" + index + ".wdp");
        }

        /// <summary>
        /// The data file of an entry; entries compare by their base-54 names.
        /// </summary>
        private sealed class StorageVfsFile : LongPathVfsFile, IHashTreeStorageFile
        {
            public StorageVfsFile(string path, IHashStorageFile source)
                : base(path)
            {
                Source = source;
            }

            public IHashStorageFile Source { get; }

            public int CompareTo(object obj)
            {
                return string.CompareOrdinal(Source.Base54Name, (obj as IHashTreeStorageFile)?.Source.Base54Name);
            }
        }
    }
}
