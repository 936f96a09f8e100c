// Stand-in for AlphaFS's Alphaleonis.Win32.Filesystem.FileInfo: the members the callers use, handed
// on to System.IO.FileInfo.
using System;
using System.IO;

namespace Alphaleonis.Win32.Filesystem
{
    /// <summary>
    /// Every call goes to System.IO.FileInfo, so paths follow System.IO's rules rather than
    /// AlphaFS's own long-path handling.
    /// </summary>
    public sealed class FileInfo
    {
        private readonly System.IO.FileInfo info;

        public FileInfo(string fileName)
        {
            info = new System.IO.FileInfo(fileName);
        }

        public string Name => info.Name;

        public string FullName => info.FullName;

        public string Extension => info.Extension;

        public bool Exists => info.Exists;

        public long Length => info.Length;

        public FileAttributes Attributes => info.Attributes;

        public DateTime CreationTimeUtc => info.CreationTimeUtc;

        public DateTime LastWriteTimeUtc => info.LastWriteTimeUtc;

        public string DirectoryName => info.DirectoryName;

        public DirectoryInfo Directory => new DirectoryInfo(info.DirectoryName);

        public FileStream Open(FileMode mode, FileAccess access, FileShare share)
        {
            return info.Open(mode, access, share);
        }

        public FileStream OpenRead()
        {
            return info.OpenRead();
        }

        public void Delete()
        {
            info.Delete();
        }

        public void Refresh()
        {
            info.Refresh();
        }

        public override string ToString()
        {
            return info.ToString();
        }
    }
}
