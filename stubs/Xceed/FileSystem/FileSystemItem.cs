// Stand-in for Xceed.FileSystem.FileSystemItem: a file or folder of some file system.
namespace Xceed.FileSystem
{
    public abstract class FileSystemItem
    {
        /// <summary>
        /// Setting the name renames the item in its folder (or only changes the name the item
        /// will be created under, while it does not exist).
        /// </summary>
        public abstract string Name { get; set; }

        public abstract string FullName { get; }

        public abstract bool Exists { get; }

        /// <summary>The folder holding the item, or null for a root.</summary>
        public abstract AbstractFolder ParentFolder { get; }

        public abstract void Create();

        public abstract void Delete();

        public override string ToString()
        {
            return FullName;
        }
    }
}
