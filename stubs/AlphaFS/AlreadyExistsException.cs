// Stand-in for AlphaFS's Alphaleonis.Win32.Filesystem.AlreadyExistsException: the error that a file
// or folder to be made is there already.
namespace Alphaleonis.Win32.Filesystem
{
    public class AlreadyExistsException : System.IO.IOException
    {
        public AlreadyExistsException(string message)
            : base(message)
        {
        }
    }
}
