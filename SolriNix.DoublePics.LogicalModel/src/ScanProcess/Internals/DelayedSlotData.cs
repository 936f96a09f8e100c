/*
 * Applies everything the scanner reported for one image slot: usage bits and fast-preview hash,
 * the EXIF thumbnail slot number kept in the slot's metadata, optional frame information, and
 * per-pattern scan errors. Metadata is created only when a thumbnail number must be stored, and an
 * existing thumbnail number is cleared when none is reported. A pattern error with a value is
 * created or updated, one with null is deleted, and patterns absent from the dictionary are left
 * untouched. The count starts at one and grows with each error row created, removed or assigned.
 */
namespace SolriNix.DoublePics.LogicalModel.ScanProcess.Internals
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using SolriNix.DoublePics.StoreModel;

    using LinqKit;

    /// <summary>
    /// Delayed pattern-related operations on image slots.
    /// </summary>
    internal sealed class DelayedSlotData : DelayedSlotChangeItem
    {
        /// <summary>
        /// The <see cref="ImageInformation"/> object containing all the frame information value updates.
        /// </summary>
        private readonly ImageInformation imageData;

        /// <summary>
        /// The <see cref="ImageSlot.UsageBits"/> bit field definition.
        /// </summary>
        private readonly long usageBits;

        /// <summary>
        /// The <see cref="ImageSlot.FastPreviewMd5"/> value. Can be null if the mode is not a fast preview one.
        /// </summary>
        private readonly Guid? fastPreviewMd5;

        /// <summary>
        /// The <see cref="ImageMetadata.ThumbSlotNumber"/> value (see <see cref="ImageSlot.SlotNumber"/>
        /// for the definition), put into <see cref="ImageSlot.Metadata"/> <see cref="ImageMetadata"/> object,
        /// that represents an extra image slot containing the EXIF thumbnail.
        /// </summary>
        private readonly long? thumbSlotNumber;

        /// <summary>
        /// Contains the exceptions emitted while requesting other pixel format's frames.
        /// This only includes the allowed pixel formats (non disabled and flagged).
        /// Attempted pixel formats with <c>null</c> as a value will delete associated imager slot
        /// pattern errors.
        /// </summary>
        private readonly Dictionary<Pattern, Tuple<Exception, ScanErrorSource>> errors;

        /// <summary>
        /// Initializes a new instance of the <see cref="DelayedSlotData"/> class.
        /// The class represents slot-specific data reported by the scanner. This covers most of possible state
        /// of an image slot that has been created either through image extraction or handling.
        /// </summary>
        /// <param name="file">
        /// The file statistics.
        /// Cannot be null.
        /// </param>
        /// <param name="slotNumber">
        /// The expected <see cref="ImageSlot.SlotNumber"/> of the image slot.
        /// </param>
        /// <param name="imageData">
        /// The image information object. Can be null.
        /// </param>
        /// <param name="usageBits">
        /// The image's usage flags.
        /// </param>
        /// <param name="fastPreviewMd5">
        /// An MD5 hash value for the fast preview frame or <c>null</c> if it was either not available
        /// or written out.
        /// </param>
        /// <param name="thumbSlotNumber">
        /// A slot number for the image that is an EXIF thumbnail, if found.
        /// </param>
        /// <param name="errors">
        /// A dictionary that contains errors for pixel formats.
        /// </param>
        public DelayedSlotData(
                ScanFileStatistics file,
                long slotNumber,
                ImageInformation imageData,
                long usageBits,
                Guid? fastPreviewMd5,
                long? thumbSlotNumber,
                Dictionary<Pattern, Tuple<Exception, ScanErrorSource>> errors)
            : base(file, Kind.SlotData, slotNumber)
        {
            this.imageData = imageData;
            this.usageBits = usageBits;
            this.fastPreviewMd5 = fastPreviewMd5;
            this.thumbSlotNumber = thumbSlotNumber;
            this.errors = errors;
        }

        /// <inheritdoc />
        public override int HandleSlot(DoublePicsEntities context, ImageSlot slot)
        {
            // Starts at one for the usage bits and preview hash, which are always assigned.
            var operationsCount = 1;
            slot.UsageBits = this.usageBits;
            // A null hash is written as null, which clears any previous preview value.
            slot.FastPreviewMd5 = this.fastPreviewMd5;

            /////
            /// I decided to avoid creation of a separate Delayed* item for this because outside of invoking this
            /// whole class has no way to know whether an operation actually has been performed.
            /// And I am trying to avoid making changes for no reason when it's about the EF-entities.
            /////
            context.Entry(slot).Reference(sl => sl.Metadata).LoadIfNotLoaded();
            // A metadata record is created only to hold a thumbnail number, so with no number
            // reported a missing record stays missing.
            if (this.thumbSlotNumber != null)
            {
                if (slot.Metadata == null)
                {
                    slot.Metadata = context.ImageMetadata.Create();
                    slot.Metadata.SlotNumber = slot.SlotNumber;
                }

                // Assigns only on a difference, which keeps the entity free of needless changes.
                if (slot.Metadata.ThumbSlotNumber != this.thumbSlotNumber)
                {
                    slot.Metadata.ThumbSlotNumber = this.thumbSlotNumber;
                }
            }
            else if (slot.Metadata != null && slot.Metadata.ThumbSlotNumber != null)
            {
                // Clears only when metadata exists and holds a number, so no record is created or
                // touched just to store null.
                slot.Metadata.ThumbSlotNumber = null;
            }

            if (this.imageData != null)
            {
                // Frame information is optional, and a null object leaves the slot's image fields
                // as they are.
                this.imageData.UpdateImageInformation(slot);
            }

            // errors must be non-null because it is enumerated directly, and an empty dictionary
            // changes no pattern errors.
            foreach (var p in this.errors)
            {
                var pattern = p.Key;
                var value = p.Value;

                // SingleOrDefault expects at most one error row per pattern on the slot and throws
                // if there are more.
                var existing = slot.ImagePatternErrors.SingleOrDefault(x => x.Pattern == pattern);
                // With no stored row, a null value does nothing, and a stored row with a null
                // value is deleted as one operation.
                if (existing != null && value == null)
                {
                    context.ImagePatternErrors.Remove(existing);
                    operationsCount++;
                }

                if (value != null)
                {
                    if (existing == null)
                    {
                        // A missing row is created and linked to the slot and pattern for one
                        // operation, and Assign then adds another. For example, a new error counts
                        // two, while updating an existing row counts one.
                        existing = context.ImagePatternErrors.Create();
                        existing.Image = slot;
                        existing.Pattern = pattern;
                        operationsCount++;
                    }

                    ScanError.Assign(existing, context, value);
                    operationsCount++;
                }
            }
            return operationsCount;
        }
    }
}
