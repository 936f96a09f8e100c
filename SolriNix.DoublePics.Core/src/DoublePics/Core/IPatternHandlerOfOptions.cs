/*
 * A pattern handler that can compare: it creates the compare options that fit its patterns, hands
 * out locked handles on slots, and compares the patterns of two selected slots under such options.
 */
using System;
using SolriNix.Common;
using SolriNix.Public.DoublePics.REST.Types;

namespace SolriNix.DoublePics.Core
{
    [CLSCompliant(false)]
    public interface IPatternHandler<TOptions, TSlot> : IPatternHandler
        where TOptions : CompareOptionsBase
        where TSlot : ISlotBasedMemoryAccessor
    {
        TOptions CreateOptions();

        /// <summary>
        /// A handle on the given slot, or with null an empty handle that SelectSlot points at a
        /// slot later. While it is held the data files cannot grow; disposing it gives it back.
        /// </summary>
        TSlot GetLockedSlotHandle(long? slotNumber);

        /// <summary>
        /// True when the two patterns are similar under the options; orientation tells the turn of
        /// the second picture against the first for which totalDifference was found.
        /// </summary>
        bool Compare(TSlot first, TSlot second, TOptions options, out int totalDifference, out ImageOrientation orientation);
    }
}
