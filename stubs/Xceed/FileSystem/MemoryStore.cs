// Part of the Xceed stand-in: the content of one in-memory file system, shared by the MemoryFile
// and MemoryFolder objects that point into it. Paths are relative to the root, parts joined by \.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xceed.FileSystem
{
    internal sealed class MemoryStore
    {
        /// <summary>Folders map to null, files to their content.</summary>
        private readonly Dictionary<string, byte[]> items = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        public bool IsFolder(string path)
        {
            lock (items)
                return path.Length == 0 || (items.TryGetValue(path, out var data) && data == null);
        }

        public bool IsFile(string path)
        {
            lock (items)
                return items.TryGetValue(path, out var data) && data != null;
        }

        public byte[] GetData(string path)
        {
            lock (items)
                return items[path];
        }

        /// <summary>Stores a file (data) or a folder (null), creating missing parent folders.</summary>
        public void Set(string path, byte[] data)
        {
            lock (items)
            {
                for (var parent = ParentOf(path); parent.Length > 0; parent = ParentOf(parent))
                    if (!items.ContainsKey(parent))
                        items[parent] = null;
                items[path] = data;
            }
        }

        /// <summary>Removes the item and, for a folder, everything inside it.</summary>
        public void Remove(string path)
        {
            lock (items)
                foreach (var key in KeysAtOrBelow(path))
                    items.Remove(key);
        }

        public void Move(string path, string newPath)
        {
            lock (items)
                foreach (var key in KeysAtOrBelow(path))
                {
                    var data = items[key];
                    items.Remove(key);
                    items[newPath + key.Substring(path.Length)] = data;
                }
        }

        /// <summary>The direct children of a folder, with true for folders.</summary>
        public List<KeyValuePair<string, bool>> GetChildren(string path)
        {
            lock (items)
                return items.Where(item => item.Key.Length > 0 && ParentOf(item.Key).Equals(path, StringComparison.OrdinalIgnoreCase))
                    .Select(item => new KeyValuePair<string, bool>(item.Key, item.Value == null)).ToList();
        }

        public static string ParentOf(string path)
        {
            var index = path.LastIndexOf('\\');
            return index < 0 ? string.Empty : path.Substring(0, index);
        }

        public static string NameOf(string path)
        {
            return path.Substring(path.LastIndexOf('\\') + 1);
        }

        public static string Combine(string folderPath, string name)
        {
            return folderPath.Length == 0 ? name : folderPath + "\\" + name;
        }

        private List<string> KeysAtOrBelow(string path)
        {
            return items.Keys.Where(key => path.Length == 0 || key.Equals(path, StringComparison.OrdinalIgnoreCase)
                || key.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }
}
