/*
 * The worker behind one pattern of a PatternCollection: it keeps the pattern data of every slot
 * in its data files and may keep a thumbnail per slot.
 */
using System;
using SolriNix.Common;

namespace SolriNix.DoublePics.Core
{
    public interface IPatternHandler : IDisposable
    {
        PatternHandlerThumbnailKind ThumbnailKind { get; }

        /// <summary>
        /// Copies the data of one slot of another handler of the same kind into a slot of this one.
        /// </summary>
        void CopyFrom(IPatternHandler source, long sourceSlotNumber, long targetSlotNumber);

        void FlushPendingChanges();

        /// <summary>
        /// Called once before a search walks over the slots.
        /// </summary>
        void PrepareSlotLoop();

        /// <summary>
        /// Reads the data files ahead into memory; the callback reports progress and may cancel.
        /// </summary>
        void PreloadPatternData(IProgressCallback progressCallback);

        /// <summary>
        /// Closes the data files and deletes them.
        /// </summary>
        void CloseAndRemoveFromDisk();
    }
}
