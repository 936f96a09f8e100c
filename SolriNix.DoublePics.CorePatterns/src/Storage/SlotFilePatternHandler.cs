/*
 * The storage side of a pattern handler: one data file, made through the collection's FileCreator,
 * mapped into memory as a lane of fixed-size slots (one pattern per slot number) behind a small
 * header. The header holds a four-letter signature of the pattern kind and the slot size; a new
 * file gets them written, a file with other ones is refused. Slot handles are the lane's offsets
 * items: while one is held the file cannot grow, and a writer that needs a larger file waits until
 * all are given back. A read-only collection opens the file read-only.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.Public.DoublePics.REST.Types;

namespace SolriNix.DoublePics.CorePatterns.Storage
{
    [CLSCompliant(false)]
    public abstract class SlotFilePatternHandler<TOptions> : IPixelPatternHandler, IPatternHandler<TOptions, MemoryLaneOffsets>
        where TOptions : CompareOptionsBase
    {
        private const int HeaderSize = 16;

        private readonly string fileName;
        private MemoryMappedLaneCollection lanes;

        protected unsafe SlotFilePatternHandler(FileCreator fileCreator, string signature, int slotSize)
        {
            var signatureValue = BitConverter.ToInt32(Encoding.ASCII.GetBytes(signature), 0);
            var stream = fileCreator(string.Empty);
            fileName = stream.Name;
            lanes = new MemoryMappedLaneCollection(new[] { stream }, true, (size, header) =>
                {
                    var fields = (int*)header;
                    if (fields[0] == 0)
                    {
                        fields[0] = signatureValue;
                        fields[1] = slotSize;
                        return true;
                    }
                    if (fields[0] != signatureValue || fields[1] != slotSize)
                        throw new InvalidDataException(fileName + " holds no " + signature + " patterns of " + slotSize + " bytes.");
                    return false;
                }, HeaderSize, slotSize, !stream.CanWrite);
        }

        public abstract PatternHandlerThumbnailKind ThumbnailKind { get; }

        public abstract TOptions CreateOptions();

        public abstract bool Compare(MemoryLaneOffsets first, MemoryLaneOffsets second, TOptions options, out int totalDifference, out ImageOrientation orientation);

        public MemoryLaneOffsets GetLockedSlotHandle(long? slotNumber)
        {
            return lanes.GetOffsets(slotNumber, false);
        }

        public unsafe void StorePattern(long slotNumber, Pixel[] pixels, int width, int height)
        {
            using (var slot = lanes.GetOffsets(slotNumber, true))
                WritePattern(pixels, width, height, slot.Offsets[0]);
        }

        public virtual Pixel[] GetThumbnailPixels(long slotNumber, out int width)
        {
            width = 0;
            return null;
        }

        public unsafe void CopyFrom(IPatternHandler source, long sourceSlotNumber, long targetSlotNumber)
        {
            var sourceHandler = (SlotFilePatternHandler<TOptions>)source;
            // The target is taken first: growing it waits only for this handler's own handles.
            using (var target = lanes.GetOffsets(targetSlotNumber, true))
            using (var sourceSlot = sourceHandler.lanes.GetOffsets(sourceSlotNumber, false))
                Buffer.MemoryCopy(sourceSlot.Offsets[0], target.Offsets[0], target.Length, sourceSlot.Length);
        }

        public void FlushPendingChanges()
        {
            lanes.Flush();
        }

        /// <summary>
        /// Lets a writer waiting to grow the file go first, so a search does not starve the scan.
        /// </summary>
        public void PrepareSlotLoop()
        {
            lanes.BlockIfPendingResize();
        }

        public void PreloadPatternData(IProgressCallback progressCallback)
        {
            using (var cancellation = new CancellationTokenSource())
            {
                EventHandler cancel = (sender, args) => cancellation.Cancel();
                progressCallback.Canceled += cancel;
                try
                {
                    if (!progressCallback.IsCanceled)
                        lanes.TriggerPageFaultsForAllEntireLanes(cancellation.Token);
                }
                finally
                {
                    progressCallback.Canceled -= cancel;
                }
            }
        }

        public void CloseAndRemoveFromDisk()
        {
            Dispose();
            File.Delete(fileName);
        }

        public void Dispose()
        {
            DisposableHelpers.DisposeAndSetNull(ref lanes);
        }

        /// <summary>
        /// Computes the pattern of the frame into the slot's memory.
        /// </summary>
        protected abstract unsafe void WritePattern(Pixel[] pixels, int width, int height, byte* slot);
    }
}
