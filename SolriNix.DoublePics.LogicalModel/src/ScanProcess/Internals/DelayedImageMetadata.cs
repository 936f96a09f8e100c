/*
 * Applies a metadata update to one image slot. A null or all-null update deletes any existing
 * metadata record, and otherwise the record is created if missing and overwritten from the
 * transport object. The result is 1 when a row is written or deleted and 0 when there was nothing
 * to delete.
 */
namespace SolriNix.DoublePics.LogicalModel.ScanProcess.Internals
{
    using SolriNix.DoublePics.StoreModel;
    using SolriNix.DoublePics.StoreModel.Helpers;

    using LinqKit;

    /// <summary>
    /// An update for the metadata for the image slot identified by the
    /// <see cref="DelayedSlotChangeItem.SlotNumber"/>.
    /// Not both the existing metadata record and the proposed <see cref="MetadataInfo"/>
    /// instance may be <c>null</c>. Otherwise the operation is invalid as there is nothing to update.
    /// </summary>
    internal sealed class DelayedImageMetadata : DelayedSlotChangeItem
    {
        /// <summary>
        /// The metadata update packaged as the transport-type object.
        /// </summary>
        private readonly MetadataInfo metadata;

        /// <summary>
        /// Initializes a new instance of the <see cref="DelayedImageMetadata"/> class. 
        /// </summary>
        /// <param name="file">
        /// The file statistics.
        /// Cannot be null.
        /// </param>
        /// <param name="slotNumber">
        /// The expected <see cref="ImageSlot.SlotNumber"/> of the asscoiated metadata rows.
        /// </param>
        /// <param name="metadata">
        /// An object containing the update data for <see cref="ImageMetadata"/>.
        /// </param>
        public DelayedImageMetadata(ScanFileStatistics file, long slotNumber, MetadataInfo metadata)
            : base(file, Kind.ImageMetadata, slotNumber)
        {
            this.metadata = metadata;
        }

        /// <inheritdoc />
        public override int HandleSlot(DoublePicsEntities context, ImageSlot slot)
        {
            // Load the association
            context.Entry(slot).Reference(sl => sl.Metadata).LoadIfNotLoaded();

            var oldMetadata = slot.Metadata;

            // A null update and one whose fields are all null are treated alike, as a request for
            // the slot to have no metadata.
            if (this.metadata == null || this.metadata.IsAllNull)
            {
                if (oldMetadata != null)
                {
                    // Removing from the set marks the row for deletion, and clearing the reference
                    // keeps the slot from still pointing at it.
                    context.ImageMetadata.Remove(oldMetadata);
                    slot.Metadata = null;

                    return 1;
                }

                return 0;
            }

            if (oldMetadata == null)
            {
                // The new record is created through the set, given this item's slot number and
                // attached to the slot before it is filled in.
                oldMetadata = context.ImageMetadata.Create();
                oldMetadata.SlotNumber = this.SlotNumber;
                slot.Metadata = oldMetadata;
            }

            // WriteToDb fills the record the same way whether it was just created or already
            // existed.
            this.metadata.WriteToDb(oldMetadata);
            return 1;
        }
    }
}
