// Stand-in for Xceed.FileSystem.AbstractFolder: a folder that finds, creates, lists and copies its
// files and subfolders. Names may be relative paths with \ or / between the parts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Xceed.FileSystem
{
    public abstract class AbstractFolder : FileSystemItem
    {
        /// <summary>The file at that relative path; it need not exist.</summary>
        public AbstractFile GetFile(string relativeName)
        {
            string name;
            return FolderOf(relativeName, out name).GetChildFile(name);
        }

        /// <summary>The folder at that relative path; it need not exist.</summary>
        public AbstractFolder GetFolder(string relativeName)
        {
            string name;
            var parent = FolderOf(relativeName, out name);
            return name.Length == 0 ? parent : parent.GetChildFolder(name);
        }

        /// <summary>
        /// Creates the file empty; an existing file is emptied with overwrite and is an error
        /// without.
        /// </summary>
        public AbstractFile CreateFile(string relativeName, bool overwrite)
        {
            var file = GetFile(relativeName);
            if (!overwrite && file.Exists)
                throw new IOException("The file already exists: " + file.FullName);
            file.Create();
            return file;
        }

        /// <summary>Creates the folder unless it exists, and returns it.</summary>
        public AbstractFolder CreateFolder(string relativeName)
        {
            var folder = GetFolder(relativeName);
            if (!folder.Exists)
                folder.Create();
            return folder;
        }

        /// <summary>
        /// The files of the folder (and of its subfolders when recursive) whose names match every
        /// filter; a filter is a name pattern with * and ?.
        /// </summary>
        public AbstractFile[] GetFiles(bool recursive, params object[] filters)
        {
            var matchers = ToMatchers(filters);
            return EnumerateItems(recursive).OfType<AbstractFile>()
                .Where(file => matchers.All(m => m.IsMatch(file.Name))).ToArray();
        }

        public AbstractFolder[] GetFolders(bool recursive, params object[] filters)
        {
            var matchers = ToMatchers(filters);
            return EnumerateItems(recursive).OfType<AbstractFolder>()
                .Where(folder => matchers.All(m => m.IsMatch(folder.Name))).ToArray();
        }

        public void CopyFilesTo(AbstractFolder destinationFolder, bool recursive, bool replaceExistingFiles)
        {
            CopyFilesTo(null, null, destinationFolder, recursive, replaceExistingFiles);
        }

        /// <summary>
        /// Copies the files (with recursive also those of the subfolders, into subfolders of the
        /// same names) into the destination folder.
        /// </summary>
        public void CopyFilesTo(FileSystemEvents events, object userData, AbstractFolder destinationFolder, bool recursive, bool replaceExistingFiles)
        {
            var copies = new List<Tuple<AbstractFile, AbstractFile>>();
            CollectCopies(this, destinationFolder, recursive, copies);
            var allItems = new ProgressionInfo(copies.Count);
            foreach (var copy in copies)
            {
                copy.Item1.CopyContent(events, userData, copy.Item2, replaceExistingFiles, allItems);
                allItems.Processed++;
            }
        }

        protected abstract AbstractFile GetChildFile(string name);

        protected abstract AbstractFolder GetChildFolder(string name);

        /// <summary>The files and folders directly inside this existing folder.</summary>
        protected abstract IEnumerable<FileSystemItem> EnumerateChildren();

        private static void CollectCopies(AbstractFolder source, AbstractFolder destination, bool recursive, List<Tuple<AbstractFile, AbstractFile>> copies)
        {
            foreach (var item in source.EnumerateChildren().ToList())
            {
                if (item is AbstractFile file)
                    copies.Add(Tuple.Create(file, destination.GetChildFile(file.Name)));
                else if (recursive)
                    CollectCopies((AbstractFolder)item, destination.GetChildFolder(item.Name), true, copies);
            }
        }

        private IEnumerable<FileSystemItem> EnumerateItems(bool recursive)
        {
            foreach (var item in EnumerateChildren().ToList())
            {
                yield return item;
                if (recursive && item is AbstractFolder folder)
                    foreach (var inner in folder.EnumerateItems(true))
                        yield return inner;
            }
        }

        private AbstractFolder FolderOf(string relativeName, out string name)
        {
            var parts = relativeName.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(part => part != ".").ToList();
            var folder = this;
            for (var i = 0; i < parts.Count - 1; i++)
                folder = folder.GetChildFolder(parts[i]);
            name = parts.Count == 0 ? string.Empty : parts[parts.Count - 1];
            return folder;
        }

        private static Regex[] ToMatchers(object[] filters)
        {
            return (filters ?? new object[0]).Select(filter =>
            {
                var pattern = filter as string;
                if (pattern == null)
                    throw new NotSupportedException("Only name patterns are supported as filters.");
                return new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }).ToArray();
        }
    }
}
