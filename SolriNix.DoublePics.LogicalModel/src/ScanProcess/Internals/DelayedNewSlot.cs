/*
 * Gives a new image slot its position among the slots of its file. The index is fixed when the
 * item is built and written when it is applied, and applying always counts as one operation.
 */
namespace SolriNix.DoublePics.LogicalModel.ScanProcess.Internals
{
    using SolriNix.DoublePics.StoreModel;

    /// <summary>
    /// Represents a new <see cref="ImageSlot"/> preserved in <see cref="ScanFileStatistics"/>.
    /// Is assigned the <see cref="P:ImageSlot.Index"/> identifying the order of slots within a <see cref="File"/>.
    /// </summary>
    internal sealed class DelayedNewSlot : DelayedSlotChangeItem
    {
        /// <summary>
        /// The order index assigned to the slot.
        /// </summary>
        private readonly int index;

        /// <summary>
        /// Initializes a new instance of the <see cref="DelayedNewSlot"/> class.
        /// </summary>
        /// <param name="file">
        /// The file statistics.
        /// Cannot be null.
        /// </param>
        /// <param name="slotNumber">
        /// The expected <see cref="ImageSlot.SlotNumber"/> of the new rows to be introduced.
        /// </param>
        /// <param name="index">
        /// The index assigned to the slot.
        /// </param>
        public DelayedNewSlot(ScanFileStatistics file, long slotNumber, int index)
            : base(file, Kind.NewSlot, slotNumber)
        {
            // slotNumber goes to the base as the expected SlotNumber of the slot, while index only
            // sets the ordering, so the two are independent values.
            this.index = index;
        }

        /// <inheritdoc />
        public override int HandleSlot(DoublePicsEntities context, ImageSlot slot)
        {
            slot.Index = this.index;
            return 1;
        }
    }
}
