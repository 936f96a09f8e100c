/*
 * Maps the file and computes the slot addresses. The mapping covers the header and a whole number
 * of clusters of slots; a writable lane grows the file to that size, at least large enough for
 * slot minSlotsNeeded, and never shrinks it. A read-only lane maps the file as it is.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace SolriNix.Common.Internal
{
    public partial class MemoryMappedLane
    {
        private unsafe void Connect()
        {
            long slotsInFile = Math.Max(0, (file.Length - headerSize) / slotSize);
            long slots = slotsInFile;
            if (memoryMappedFileAccess != MemoryMappedFileAccess.Read)
            {
                // Rounded up to whole clusters: with 16384 slots per cluster, slot 20000 needs
                // 32768 slots.
                slots = Math.Max(slotsInFile, minSlotsNeeded + 1);
                slots = (slots + slotsPerCluster - 1) / slotsPerCluster * slotsPerCluster;
            }

            long capacity = headerSize + slots * slotSize;
            if (file.Length < capacity)
            {
                // Windows would grow the file while mapping it, Mono refuses a mapping larger than
                // the file.
                file.SetLength(capacity);
            }

            mmf = MemoryMappedFile.CreateFromFile(file, null, capacity, memoryMappedFileAccess, null, HandleInheritability.None, true);
            view = mmf.CreateViewAccessor(0, capacity, memoryMappedFileAccess);

            byte* root = null;
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref root);
            viewRoot = root + view.PointerOffset + headerSize;
            highestPossibleSlot = slots - 1;
        }

        protected internal unsafe byte* GetSlotAddress(long slot)
        {
            return viewRoot + slot * slotSize;
        }
    }
}
