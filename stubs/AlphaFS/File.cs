// Stand-in for AlphaFS's Alphaleonis.Win32.Filesystem.File: the members the callers use, handed on
// to System.IO.File.
namespace Alphaleonis.Win32.Filesystem
{
    public static class File
    {
        public static bool Exists(string path)
        {
            return System.IO.File.Exists(path);
        }

        public static void Move(string sourceFileName, string destFileName)
        {
            System.IO.File.Move(sourceFileName, destFileName);
        }

        public static void Delete(string path)
        {
            System.IO.File.Delete(path);
        }
    }
}
