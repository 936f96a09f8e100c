// Stand-in for Xceed.FileSystem.AbstractFile: a file whose content is read and written through
// streams, and copied between any two file systems.
using System.IO;

namespace Xceed.FileSystem
{
    public abstract class AbstractFile : FileSystemItem
    {
        public long Size
        {
            get
            {
                ThrowIfMissing();
                return GetSize();
            }
        }

        public Stream OpenRead()
        {
            ThrowIfMissing();
            return DoOpenRead();
        }

        /// <summary>
        /// The file must exist. With overwrite the old content is dropped, otherwise the written
        /// data is appended to it.
        /// </summary>
        public Stream OpenWrite(bool overwrite)
        {
            ThrowIfMissing();
            return DoOpenWrite(overwrite);
        }

        public AbstractFile CopyTo(AbstractFolder destinationFolder, bool replaceExistingFiles)
        {
            return CopyTo(null, null, destinationFolder, replaceExistingFiles);
        }

        public AbstractFile CopyTo(AbstractFile destinationFile, bool replaceExistingFiles)
        {
            return CopyTo(null, null, destinationFile, replaceExistingFiles);
        }

        /// <summary>Copies the file into the folder under its own name.</summary>
        public AbstractFile CopyTo(FileSystemEvents events, object userData, AbstractFolder destinationFolder, bool replaceExistingFiles)
        {
            return CopyTo(events, userData, destinationFolder.GetFile(Name), replaceExistingFiles);
        }

        public AbstractFile CopyTo(FileSystemEvents events, object userData, AbstractFile destinationFile, bool replaceExistingFiles)
        {
            CopyContent(events, userData, destinationFile, replaceExistingFiles, new ProgressionInfo(1));
            return destinationFile;
        }

        /// <summary>
        /// Raises ItemProgression, creates the destination when missing and copies the bytes,
        /// raising ByteProgression after each block.
        /// </summary>
        internal void CopyContent(FileSystemEvents events, object userData, AbstractFile destination, bool replaceExistingFiles, ProgressionInfo allItems)
        {
            ThrowIfMissing();
            if (!replaceExistingFiles && destination.Exists)
                throw new IOException("The destination file already exists: " + destination.FullName);

            events?.RaiseItemProgression(this, new ItemProgressionEventArgs(userData, this, destination, allItems));
            if (!destination.Exists)
                destination.Create();

            var bytes = new ProgressionInfo(GetSize());
            var buffer = new byte[81920];
            using (var source = DoOpenRead())
            using (var target = destination.OpenWrite(true))
            {
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    target.Write(buffer, 0, read);
                    bytes.Processed += read;
                    events?.RaiseByteProgression(this, new ByteProgressionEventArgs(userData, this, destination, bytes));
                }
            }
        }

        protected abstract long GetSize();

        protected abstract Stream DoOpenRead();

        protected abstract Stream DoOpenWrite(bool overwrite);

        private void ThrowIfMissing()
        {
            if (!Exists)
                throw new ItemDoesNotExistException(FullName);
        }
    }
}
