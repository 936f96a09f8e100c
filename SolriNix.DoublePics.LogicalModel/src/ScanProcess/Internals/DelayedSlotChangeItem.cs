/*
 * Base for queued changes that target one image slot of a file. It stores the slot number, and
 * subclasses apply themselves to that ImageSlot in HandleSlot.
 */
using SolriNix.DoublePics.StoreModel;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.LogicalModel.ScanProcess.Internals
{
    internal abstract class DelayedSlotChangeItem : DelayedChangeItem
    {
        protected DelayedSlotChangeItem([NotNull] ScanFileStatistics file, Kind changeKind, long slotNumber)
            : base(file, changeKind)
        {
            SlotNumber = slotNumber;
        }

        public long SlotNumber { get; }
        public abstract int HandleSlot([NotNull] DoublePicsEntities context, [NotNull] ImageSlot slot);
    }
}
