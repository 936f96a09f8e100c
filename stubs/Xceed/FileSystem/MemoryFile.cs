// Stand-in for Xceed.FileSystem.MemoryFile: a file held in memory.
using System;
using System.IO;

namespace Xceed.FileSystem
{
    public class MemoryFile : AbstractFile
    {
        private readonly MemoryStore store;
        private string path;

        /// <summary>A file with a generated name at the root of a new, empty memory file system.</summary>
        public MemoryFile()
            : this(new MemoryStore(), Guid.NewGuid().ToString("N"))
        {
        }

        internal MemoryFile(MemoryStore store, string path)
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

        public override bool Exists => store.IsFile(path);

        public override AbstractFolder ParentFolder => new MemoryFolder(store, MemoryStore.ParentOf(path));

        public override void Create()
        {
            store.Set(path, new byte[0]);
        }

        public override void Delete()
        {
            store.Remove(path);
        }

        protected override long GetSize()
        {
            return store.GetData(path).Length;
        }

        protected override Stream DoOpenRead()
        {
            return new MemoryStream(store.GetData(path), false);
        }

        /// <summary>The written content is stored when the stream is closed.</summary>
        protected override Stream DoOpenWrite(bool overwrite)
        {
            var buffer = new MemoryStream();
            if (!overwrite)
            {
                var old = store.GetData(path);
                buffer.Write(old, 0, old.Length);
            }
            return new ForwardingStream(buffer, () => store.Set(path, buffer.ToArray()));
        }
    }
}
