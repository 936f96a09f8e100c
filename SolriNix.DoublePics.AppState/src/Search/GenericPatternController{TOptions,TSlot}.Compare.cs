/*
 * The untyped comparison the search loop calls: the reusable repository handle is moved to the
 * repository slot, the comparison is counted, and the handler compares both slots with this
 * controller's options. With a hits-only optimizer every slot the optimizer offers is a hit, so
 * the comparison is skipped and counts as similar with no difference.
 */
using System;
using SolriNix.Common;
using SolriNix.Public.DoublePics.REST.Types;

namespace SolriNix.DoublePics.AppState.Search
{
    public sealed partial class GenericPatternController<TOptions, TSlot>
    {
        public override bool CompareTwoSlots(ISlotBasedMemoryAccessor scanSlotHandle, long repoSlot, ISlotBasedMemoryAccessor repoSlotHandle, out int totalDifference, out ImageOrientation orientation, ref int counter)
        {
            if (this.canSkipCompare)
            {
                totalDifference = 0;
                orientation = ImageOrientation.Default;
                return true;
            }

            repoSlotHandle.SelectSlot(repoSlot);
            counter++;
            return this.CompareTwoSlots((TSlot) scanSlotHandle, (TSlot) repoSlotHandle, out totalDifference, out orientation);
        }
    }
}
