// Stand-in for Xceed.FileSystem.IBatchUpdateable: groups several changes into one write.
namespace Xceed.FileSystem
{
    public interface IBatchUpdateable
    {
        void BeginUpdate();

        void BeginUpdate(FileSystemEvents events, object userData);

        void EndUpdate();

        void EndUpdate(FileSystemEvents events, object userData);
    }
}
