/*
 * A zip file, itself any virtual file (on disk or inside another archive), seen as a medium: its
 * root folder is the archive's root. The archive is read only; writing into it is not offered.
 */
using System;
using System.IO;
using Xceed.FileSystem;
using Xceed.Zip;

namespace SolriNix.VirtualFileSystem.Interop.Xceed
{
    public class XceedZipFileMedium : XceedVfsMedium
    {
        private readonly IVfsFile file;
        private readonly XceedVfsFolder rootFolder;

        public XceedZipFileMedium(IVfsFile file)
        {
            this.file = file;
            rootFolder = new XceedVfsFolder(new ZipArchive(new VfsFileAsXceedFile(file)), this);
        }

        public override IVfsFolder RootFolder => rootFolder;

        /// <summary>
        /// Equal when both are zip media over equal files.
        /// </summary>
        public override bool Equals(IVfsMedium other)
        {
            return other is XceedZipFileMedium zip && zip.file.Equals(file);
        }

        public override string ToString()
        {
            return file.ToString();
        }

        protected override void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// The zip file as an Xceed file, so that the archive can read it. It offers no writing.
        /// </summary>
        private sealed class VfsFileAsXceedFile : AbstractFile
        {
            private readonly IVfsFile file;

            public VfsFileAsXceedFile(IVfsFile file)
            {
                this.file = file;
            }

            public override string Name
            {
                get { return file.Name; }
                set { throw new NotSupportedException("A zip file medium cannot rename its file."); }
            }

            public override string FullName => file.ToString();

            public override bool Exists => file.Exists;

            public override AbstractFolder ParentFolder => null;

            public override void Create()
            {
                throw new NotSupportedException("A zip file medium is read only.");
            }

            public override void Delete()
            {
                file.Delete();
            }

            protected override long GetSize()
            {
                return file.Size;
            }

            protected override Stream DoOpenRead()
            {
                return file.OpenRead();
            }

            protected override Stream DoOpenWrite(bool overwrite)
            {
                throw new NotSupportedException("A zip file medium is read only.");
            }
        }
    }
}
