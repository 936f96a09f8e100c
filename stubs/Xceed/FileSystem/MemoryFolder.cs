// Stand-in for Xceed.FileSystem.MemoryFolder: a folder held in memory.
using System.Collections.Generic;
using System.Linq;

namespace Xceed.FileSystem
{
    public class MemoryFolder : AbstractFolder
    {
        private readonly MemoryStore store;
        private string path;

        /// <summary>The root of a new, empty memory file system.</summary>
        public MemoryFolder()
            : this(new MemoryStore(), string.Empty)
        {
        }

        internal MemoryFolder(MemoryStore store, string path)
        {
            this.store = store;
            this.path = path;
        }

        public override string FullName => "\\" + path;

        public override string Name
        {
            get { return MemoryStore.NameOf(path); }
            set
            {
                var newPath = MemoryStore.Combine(MemoryStore.ParentOf(path), value);
                if (Exists)
                    store.Move(path, newPath);
                path = newPath;
            }
        }

        public override bool Exists => store.IsFolder(path);

        public override AbstractFolder ParentFolder => path.Length == 0 ? null : new MemoryFolder(store, MemoryStore.ParentOf(path));

        public override void Create()
        {
            if (path.Length > 0)
                store.Set(path, null);
        }

        public override void Delete()
        {
            store.Remove(path);
        }

        protected override AbstractFile GetChildFile(string name)
        {
            return new MemoryFile(store, MemoryStore.Combine(path, name));
        }

        protected override AbstractFolder GetChildFolder(string name)
        {
            return new MemoryFolder(store, MemoryStore.Combine(path, name));
        }

        protected override IEnumerable<FileSystemItem> EnumerateChildren()
        {
            return store.GetChildren(path).Select(child => child.Value
                ? (FileSystemItem)new MemoryFolder(store, child.Key)
                : new MemoryFile(store, child.Key));
        }
    }
}
