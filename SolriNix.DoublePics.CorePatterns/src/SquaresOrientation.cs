/*
 * The turns a square pattern comparison may try, by the names the search options use. They are
 * the quarter-turn flags of ImageOrientation, which SquarePatternCompareOptions.Orientations holds
 * because stored searches and server jobs carry it as such.
 */
using SolriNix.Public.DoublePics.REST.Types;

namespace SolriNix.DoublePics.CorePatterns
{
    public static class SquaresOrientation
    {
        public const ImageOrientation Rot0 = ImageOrientation.Rotate0;
        public const ImageOrientation Rot90 = ImageOrientation.Rotate90;
        public const ImageOrientation Rot180 = ImageOrientation.Rotate180;
        public const ImageOrientation Rot270 = ImageOrientation.Rotate270;
    }
}
