// Stand-in for AlphaFS's Alphaleonis.Win32.Filesystem.Directory: the members the callers use,
// handed on to System.IO.Directory.
using System.Collections.Generic;

namespace Alphaleonis.Win32.Filesystem
{
    public static class Directory
    {
        public static bool Exists(string path)
        {
            return System.IO.Directory.Exists(path);
        }

        public static DirectoryInfo CreateDirectory(string path)
        {
            return new DirectoryInfo(System.IO.Directory.CreateDirectory(path).FullName);
        }

        public static IEnumerable<string> EnumerateDirectories(string path)
        {
            return System.IO.Directory.EnumerateDirectories(path);
        }
    }
}
