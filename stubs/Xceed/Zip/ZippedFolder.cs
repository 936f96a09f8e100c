// Stand-in for Xceed.Zip.ZippedFolder: a folder inside a zip archive. Its path ends with / (the
// archive's root has the empty path); it exists while any entry lies in it.
using System.Collections.Generic;
using System.Linq;
using Xceed.FileSystem;

namespace Xceed.Zip
{
    public class ZippedFolder : AbstractFolder
    {
        private readonly ZipArchive archive;
        private string path;

        internal ZippedFolder(ZipArchive archive, string path)
        {
            this.archive = archive ?? (ZipArchive)this;
            this.path = path;
        }

        public override string Name
        {
            get
            {
                var trimmed = path.TrimEnd('/');
                return trimmed.Substring(trimmed.LastIndexOf('/') + 1);
            }
            set
            {
                var trimmed = path.TrimEnd('/');
                var newPath = trimmed.Substring(0, trimmed.LastIndexOf('/') + 1) + value + "/";
                if (Exists)
                    archive.RenameEntries(path, newPath);
                path = newPath;
            }
        }

        public override string FullName => archive.FullName + "\\" + path.Replace('/', '\\');

        public override bool Exists => archive.EntriesAtOrBelow(path).Any();

        public override AbstractFolder ParentFolder
        {
            get
            {
                var trimmed = path.TrimEnd('/');
                return archive.GetFolder(trimmed.Substring(0, trimmed.LastIndexOf('/') + 1));
            }
        }

        /// <summary>Adds a folder entry.</summary>
        public override void Create()
        {
            archive.AddFolderEntry(path);
        }

        /// <summary>Removes the folder's entries.</summary>
        public override void Delete()
        {
            archive.RemoveEntries(path);
        }

        protected override AbstractFile GetChildFile(string name)
        {
            return new ZippedFile(archive, path + name);
        }

        protected override AbstractFolder GetChildFolder(string name)
        {
            return new ZippedFolder(archive, path + name + "/");
        }

        protected override IEnumerable<FileSystemItem> EnumerateChildren()
        {
            var files = new List<FileSystemItem>();
            var folderNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var entry in archive.EntriesAtOrBelow(path))
            {
                var rest = entry.FileName.Substring(path.Length);
                var slash = rest.IndexOf('/');
                if (slash < 0)
                {
                    if (rest.Length > 0)
                        files.Add(new ZippedFile(archive, entry.FileName));
                }
                else if (slash > 0 && folderNames.Add(rest.Substring(0, slash)))
                {
                    files.Add(new ZippedFolder(archive, path + rest.Substring(0, slash + 1)));
                }
            }
            return files;
        }
    }
}
