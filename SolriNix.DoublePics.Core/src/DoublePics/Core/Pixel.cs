/*
 * Overlays four byte fields on one 32-bit Value: B at offset 0, G at 1, R at 2 and A at 3. On a
 * little-endian machine Value therefore reads as 0xAARRGGBB, the same order as Color.ToArgb, and
 * Color rebuilds a System.Drawing color from the bytes.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace SolriNix.DoublePics.Core
{
    /// <summary>
    /// a unit of image information
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 4, Pack = 1)]
    [CLSCompliant(false)]
    public struct Pixel
    {
        [FieldOffset(2)]
        public byte R;
        [FieldOffset(1)]
        public byte G;
        [FieldOffset(0)]
        public byte B;
        [FieldOffset(3)]
        public byte A;

        [FieldOffset(0)]
        public uint Value;

        /// <summary>
        /// the <see cref="Color"/> equivalent to this struct
        /// </summary>
        /// <value>the <see cref="Color"/> equivalent to this struct</value>
        public Color Color => Color.FromArgb(A, R, G, B);
    }
}
