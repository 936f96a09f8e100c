// Stand-in for AlphaFS's Alphaleonis.Win32.Filesystem.DirectoryInfo: the members the callers use,
// handed on to System.IO.DirectoryInfo.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Alphaleonis.Win32.Filesystem
{
    /// <summary>
    /// Every call goes to System.IO.DirectoryInfo, so paths follow System.IO's rules rather than
    /// AlphaFS's own long-path handling.
    /// </summary>
    public sealed class DirectoryInfo
    {
        private readonly System.IO.DirectoryInfo info;

        public DirectoryInfo(string path)
        {
            info = new System.IO.DirectoryInfo(path);
        }

        public string Name => info.Name;

        public string FullName => info.FullName;

        public string Extension => info.Extension;

        public bool Exists => info.Exists;

        public FileAttributes Attributes => info.Attributes;

        public DirectoryInfo Parent => info.Parent == null ? null : new DirectoryInfo(info.Parent.FullName);

        public void Create()
        {
            info.Create();
        }

        public void Delete()
        {
            info.Delete();
        }

        public void MoveTo(string destDirName)
        {
            info.MoveTo(destDirName);
        }

        public IEnumerable<DirectoryInfo> EnumerateDirectories()
        {
            return info.EnumerateDirectories().Select(d => new DirectoryInfo(d.FullName));
        }

        public IEnumerable<FileInfo> EnumerateFiles()
        {
            return info.EnumerateFiles().Select(f => new FileInfo(f.FullName));
        }

        public IEnumerable<FileInfo> EnumerateFiles(string searchPattern)
        {
            return info.EnumerateFiles(searchPattern).Select(f => new FileInfo(f.FullName));
        }

        public override string ToString()
        {
            return info.ToString();
        }
    }
}
