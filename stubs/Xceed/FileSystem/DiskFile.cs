// Stand-in for Xceed.FileSystem.DiskFile: a file on disk.
using System.IO;

namespace Xceed.FileSystem
{
    public class DiskFile : AbstractFile
    {
        private string fullName;

        public DiskFile(string fullName)
        {
            this.fullName = fullName;
        }

        public override string FullName => fullName;

        public override string Name
        {
            get { return Path.GetFileName(fullName); }
            set
            {
                var newName = Path.Combine(Path.GetDirectoryName(fullName) ?? string.Empty, value);
                if (Exists)
                    File.Move(fullName, newName);
                fullName = newName;
            }
        }

        public override bool Exists => File.Exists(fullName);

        public override AbstractFolder ParentFolder
        {
            get
            {
                var parent = Path.GetDirectoryName(fullName);
                return string.IsNullOrEmpty(parent) ? null : new DiskFolder(parent);
            }
        }

        /// <summary>Creates the file empty, with any missing parent folders.</summary>
        public override void Create()
        {
            var parent = Path.GetDirectoryName(fullName);
            if (!string.IsNullOrEmpty(parent))
                Directory.CreateDirectory(parent);
            File.Create(fullName).Dispose();
        }

        public override void Delete()
        {
            File.Delete(fullName);
        }

        protected override long GetSize()
        {
            return new FileInfo(fullName).Length;
        }

        protected override Stream DoOpenRead()
        {
            return new FileStream(fullName, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        protected override Stream DoOpenWrite(bool overwrite)
        {
            return new FileStream(fullName, overwrite ? FileMode.Truncate : FileMode.Append, FileAccess.Write, FileShare.None);
        }
    }
}
