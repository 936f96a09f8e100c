// Stand-in for Xceed.Compression.CompressionLevel.
namespace Xceed.Compression
{
    public enum CompressionLevel
    {
        Lowest = 1,
        Normal = 6,
        Highest = 9,
    }
}
