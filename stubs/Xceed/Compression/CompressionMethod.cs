// Stand-in for Xceed.Compression.CompressionMethod (values are the zip method ids).
namespace Xceed.Compression
{
    public enum CompressionMethod
    {
        Stored = 0,
        Deflated = 8,
        /// <summary>Written as Deflated: DotNetZip has no Deflate64.</summary>
        Deflated64 = 9,
    }
}
