/*
 * Queues the path, size and MD5 of an image frame stored outside the file, and applies them to the
 * slot's ExternalImageFrame, creating that entity when the slot has none. Only tracked entities in
 * the context are changed; saving is left to the caller.
 */
using System;
using SolriNix.DoublePics.StoreModel;
using JetBrains.Annotations;
using LinqKit;

namespace SolriNix.DoublePics.LogicalModel.ScanProcess.Internals
{
    internal sealed class DelayedExternalImageFrame : DelayedSlotChangeItem
    {
        public DelayedExternalImageFrame([NotNull] ScanFileStatistics file, long slotNumber,
            string externalRelativePath, long size, [NotNull] byte[] md5)
            : base(file, Kind.ExternalImageFrame, slotNumber)
        {
            this.externalRelativePath = externalRelativePath;
            this.size = size;
            this.md5 = md5;
        }

        public override int HandleSlot(DoublePicsEntities context, ImageSlot slot)
        {
            // The reference is loaded first so that an existing frame is updated rather than a
            // second one created.
            context.Entry(slot).Reference(sl => sl.ExternalImageFrame).LoadIfNotLoaded();
            var extif = slot.ExternalImageFrame;
            if (extif == null)
            {
                extif = context.ExternalImageFrames.Create();
                extif.SlotNumber = SlotNumber;
                slot.ExternalImageFrame = extif;
            }
            // The Guid constructor requires exactly 16 bytes, so md5 must be a 16-byte digest.
            extif.Md5 = new Guid(md5);
            extif.RelativePath = externalRelativePath;
            extif.Size = size;
            return 1;
        }

        private readonly string externalRelativePath;
        private readonly long size;
        private readonly byte[] md5;
    }
}
