// Stand-in for AlphaFS's Alphaleonis.Win32.Filesystem.Path: the members the callers use, handed on
// to System.IO.Path.
namespace Alphaleonis.Win32.Filesystem
{
    /// <summary>
    /// Each member hands on to System.IO.Path, so results follow System.IO's rules rather than
    /// AlphaFS's own long-path handling.
    /// </summary>
    public static class Path
    {
        public static readonly char DirectorySeparatorChar = System.IO.Path.DirectorySeparatorChar;

        public static readonly char AltDirectorySeparatorChar = System.IO.Path.AltDirectorySeparatorChar;

        public static string Combine(params string[] paths)
        {
            return System.IO.Path.Combine(paths);
        }

        public static string GetFileName(string path)
        {
            return System.IO.Path.GetFileName(path);
        }

        public static string GetFileNameWithoutExtension(string path)
        {
            return System.IO.Path.GetFileNameWithoutExtension(path);
        }

        public static string GetDirectoryName(string path)
        {
            return System.IO.Path.GetDirectoryName(path);
        }

        public static string GetExtension(string path)
        {
            return System.IO.Path.GetExtension(path);
        }

        public static string GetFullPath(string path)
        {
            return System.IO.Path.GetFullPath(path);
        }

        public static string ChangeExtension(string path, string extension)
        {
            return System.IO.Path.ChangeExtension(path, extension);
        }
    }
}
