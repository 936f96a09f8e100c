/*
 * How a picture is turned: one flag per quarter turn clockwise. A single flag tells the turn of a
 * picture or of a match found by a pattern comparison; a combination tells the turns a comparison
 * may try (All, or any byte value, lets it try every turn). Default, Normal and Angle0 are the
 * callers' names for the unturned picture. All comes before the single flags so that the data
 * contract serializer writes a full byte value as "All".
 */
using System;

namespace SolriNix.Public.DoublePics.REST.Types
{
    [Flags]
    public enum ImageOrientation : byte
    {
        None = 0,
        All = byte.MaxValue,
        Rotate0 = 0x01,
        Rotate90 = 0x02,
        Rotate180 = 0x04,
        Rotate270 = 0x08,
        Default = Rotate0,
        Normal = Rotate0,
        Angle0 = Rotate0
    }
}
