// Stand-in for Xceed.FileSystem.DiskFolder: a folder on disk.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Xceed.FileSystem
{
    public class DiskFolder : AbstractFolder
    {
        private string fullName;

        public DiskFolder(string fullName)
        {
            this.fullName = fullName;
        }

        public override string FullName => fullName;

        public override string Name
        {
            get
            {
                var name = Path.GetFileName(TrimmedName);
                return name.Length == 0 ? fullName : name;
            }
            set
            {
                var newName = Path.Combine(Path.GetDirectoryName(TrimmedName) ?? string.Empty, value);
                if (Exists)
                    Directory.Move(fullName, newName);
                fullName = newName;
            }
        }

        public override bool Exists => Directory.Exists(fullName);

        public override AbstractFolder ParentFolder
        {
            get
            {
                var parent = Path.GetDirectoryName(TrimmedName);
                return string.IsNullOrEmpty(parent) ? null : new DiskFolder(parent);
            }
        }

        public override void Create()
        {
            Directory.CreateDirectory(fullName);
        }

        /// <summary>Deletes the folder with all its content.</summary>
        public override void Delete()
        {
            if (Exists)
                Directory.Delete(fullName, true);
        }

        protected override AbstractFile GetChildFile(string name)
        {
            return new DiskFile(Path.Combine(fullName, name));
        }

        protected override AbstractFolder GetChildFolder(string name)
        {
            return new DiskFolder(Path.Combine(fullName, name));
        }

        protected override IEnumerable<FileSystemItem> EnumerateChildren()
        {
            return Directory.EnumerateFiles(fullName).Select(path => (FileSystemItem)new DiskFile(path))
                .Concat(Directory.EnumerateDirectories(fullName).Select(path => new DiskFolder(path)));
        }

        /// <summary>The path without a trailing separator, unless it is a root such as C:\.</summary>
        private string TrimmedName
        {
            get
            {
                var trimmed = fullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return trimmed.Length == 0 || trimmed.EndsWith(Path.VolumeSeparatorChar.ToString()) ? fullName : trimmed;
            }
        }
    }
}
