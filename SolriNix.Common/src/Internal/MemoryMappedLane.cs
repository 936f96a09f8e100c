/*
 * Gives pointer-level access to a file mapped into memory and laid out as a header followed by
 * fixed-size slots. viewRoot points just past the header, so the header lies headerSize bytes
 * before it and the slots follow it. Resizing tears down the view and the mapping and then
 * connects again using the recorded minimum slot count. Disconnect releases the pointer, flushes
 * the view and disposes the view before the mapping, and an explicit Dispose does the same and can
 * also dispose the FileStream.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;

using SolriNix.Basal;

using NLog;

// ReSharper disable EventExceptionNotDocumented

namespace SolriNix.Common.Internal
{
    [CLSCompliant(false)]
    public partial class MemoryMappedLane : IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read-only lanes map with read access only. The constructor connects immediately, so the
        /// lane is ready to use once it is built.
        /// </summary>
        internal MemoryMappedLane(FileStream file, int headerSize, int slotSize, bool readOnly, int slotsPerCluster)
        {
            this.file = file;
            this.headerSize = headerSize;
            this.slotSize = slotSize;
            memoryMappedFileAccess = readOnly ? MemoryMappedFileAccess.Read : MemoryMappedFileAccess.ReadWrite;
            this.slotsPerCluster = slotsPerCluster;
            Connect();
        }

        /// <summary>
        /// The finalizer calls Dispose(false), which returns without doing anything, so only an
        /// explicit Dispose releases the view and the mapping.
        /// </summary>
        ~MemoryMappedLane()
        {
            Dispose(false);
        }

        public bool DisposeFilestreamOnDispose { get; set; }

        public int HeaderSize
        {
            get { return headerSize; }
        }

        public int SlotSize
        {
            get { return slotSize; }
        }

        public string Filename
        {
            get { return file.Name; }
        }

        public long HighestPossibleSlot
        {
            get { return highestPossibleSlot; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected internal unsafe byte* GetHeaderAddress()
        {
            // viewRoot marks the first byte after the header, so stepping back headerSize bytes
            // reaches the start of the header.
            return viewRoot - headerSize;
        }

        private unsafe delegate object Reader(byte* pointer);

        protected internal unsafe void TriggerPageFaultsForEntireLaneInternal(CancellationToken cancellation)
        {
            // Reads one slot per stride of about one memory page; for example, a 4096-byte page
            // and 64-byte slots give a stride of 64 slots.
            int stepLength = (int) Math.Ceiling(Environment.SystemPageSize / (double) slotSize);

            // Reads one native word, 4 bytes in a 32-bit process and 8 in a 64-bit one.
            Reader readerFunc = IntPtr.Size == 4 ? (Reader) ReadInt32 : ReadInt64;
            for (long i = 0; i < highestPossibleSlot && !cancellation.IsCancellationRequested; i += stepLength)
            {
                byte* addr = GetSlotAddress(i);
                // The value read is boxed and kept alive, so the JIT cannot drop the read that
                // brings the page into memory.
                object preventOptimization = readerFunc(addr);
                GC.KeepAlive(preventOptimization);
            }
        }

        private static unsafe object ReadInt64(byte* pointer)
        {
            return *(long*) pointer;
        }

        private static unsafe object ReadInt32(byte* pointer)
        {
            return *(int*) pointer;
        }

        /// <summary>
        /// minSlotsNeeded is set after disconnecting and before connecting again, so Connect sees
        /// the new size while nothing is mapped.
        /// </summary>
        protected internal void ResizeInternal(long slotsNeeded)
        {
            Disconnect();
            minSlotsNeeded = slotsNeeded;
            Connect();
        }

        /// <summary>
        /// Retries a failed flush every 100 ms and rethrows after timeoutSeconds times ten retries;
        /// 60 seconds allows 600 retries, about one minute in total.
        /// </summary>
        protected internal void FlushInternal(int timeoutSeconds)
        {
            logger.Trace("FLUSH " + Filename);

            int waited = 0;
            bool success = false;
            unsafe
            {
                while (!success)
                {
                    try
                    {
                        view.Flush();
                        success = true;
                    }
                    catch (IOException)
                    {
                        if (++waited > timeoutSeconds * 10)
                        {
                            throw;
                        }
                        logger.Warn("sleeping " + waited);
                        Thread.Sleep(100);
                    }
                }
            }
        }

        private unsafe void Disconnect()
        {
            if (view != null)
            {
                // The raw pointer reference is released and viewRoot cleared before flushing, so
                // nothing uses the old address after this point.
                view.SafeMemoryMappedViewHandle.ReleasePointer();
                viewRoot = null;
                FlushInternal(60);
            }
            // The view is disposed before the mapping it belongs to.
            DisposableHelpers.DisposeAndSetNull(ref view);
            DisposableHelpers.DisposeAndSetNull(ref mmf);
        }

        private readonly FileStream file;
        private readonly int headerSize;
        private readonly int slotSize;
        private readonly MemoryMappedFileAccess memoryMappedFileAccess;
        private readonly int slotsPerCluster;
        private MemoryMappedFile mmf;
        private MemoryMappedViewAccessor view;

        private unsafe byte* viewRoot;
        private long minSlotsNeeded;
        private long highestPossibleSlot;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            Disconnect();
            // The FileStream is disposed only when this flag is set; otherwise it stays open and
            // the creator must dispose it.
            if (DisposeFilestreamOnDispose)
            {
                file.Dispose();
            }
        }
    }
}
