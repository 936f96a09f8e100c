/*
 * A pattern handler whose patterns are computed from the pixels of a decoded frame: the scan step
 * stores the pattern of each frame at the frame's slot, and the handler can give back a small
 * picture of a stored pattern. Pixels are row by row, width per row, top row first.
 */
using System;

namespace SolriNix.DoublePics.Core
{
    [CLSCompliant(false)]
    public interface IPixelPatternHandler : IPatternHandler
    {
        /// <summary>
        /// Computes the pattern of the frame and writes it to the slot, growing the data files when
        /// the slot lies beyond them.
        /// </summary>
        void StorePattern(long slotNumber, Pixel[] pixels, int width, int height);

        /// <summary>
        /// The thumbnail of the slot's pattern, row by row, or null when the handler keeps none.
        /// </summary>
        Pixel[] GetThumbnailPixels(long slotNumber, out int width);
    }
}
