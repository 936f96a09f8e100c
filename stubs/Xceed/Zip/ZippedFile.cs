// Stand-in for Xceed.Zip.ZippedFile: a file inside a zip archive.
using System.IO;
using Xceed.FileSystem;

namespace Xceed.Zip
{
    public class ZippedFile : AbstractFile
    {
        private readonly ZipArchive archive;
        private string path;

        internal ZippedFile(ZipArchive archive, string path)
        {
            this.archive = archive;
            this.path = path;
        }

        public override string Name
        {
            get { return path.Substring(path.LastIndexOf('/') + 1); }
            set
            {
                var newPath = path.Substring(0, path.LastIndexOf('/') + 1) + value;
                if (Exists)
                    archive.RenameEntries(path, newPath);
                path = newPath;
            }
        }

        public override string FullName => archive.FullName + "\\" + path.Replace('/', '\\');

        public override bool Exists => archive.FindFileEntry(path) != null;

        public override AbstractFolder ParentFolder => archive.GetFolder(path.Substring(0, path.LastIndexOf('/') + 1));

        /// <summary>The entry's comment.</summary>
        public string Comment
        {
            get { return Entry.Comment ?? string.Empty; }
            set
            {
                Entry.Comment = value;
                archive.Changed();
            }
        }

        /// <summary>Creates the entry empty.</summary>
        public override void Create()
        {
            archive.SetEntryData(path, new MemoryStream());
        }

        public override void Delete()
        {
            archive.RemoveEntries(path);
        }

        protected override long GetSize()
        {
            return Entry.UncompressedSize;
        }

        /// <summary>Decrypts with the archive's DefaultDecryptionPassword when the entry is encrypted.</summary>
        protected override Stream DoOpenRead()
        {
            return archive.OpenEntry(Entry);
        }

        /// <summary>
        /// The data is gathered in a temporary file and becomes the entry's content, compressed and
        /// encrypted with the archive's defaults, when the stream is closed.
        /// </summary>
        protected override Stream DoOpenWrite(bool overwrite)
        {
            var buffer = ForwardingStream.CreateTempStream();
            if (!overwrite)
                using (var old = DoOpenRead())
                    old.CopyTo(buffer);
            return new ForwardingStream(buffer, () => archive.SetEntryData(path, buffer));
        }

        private Ionic.Zip.ZipEntry Entry
        {
            get
            {
                var entry = archive.FindFileEntry(path);
                if (entry == null)
                    throw new ItemDoesNotExistException(FullName);
                return entry;
            }
        }
    }
}
