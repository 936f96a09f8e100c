/*
 * Adds locking on top of the base lane, so that many callers can work on slots at the same time
 * while growing and disposing run alone. Slot, header, flush and page-touch work runs under a read
 * lock of one ReaderWriterLockSlim. Resize and Dispose take the write lock, so no handler is
 * holding a slot or header address while the lane grows or closes. WorkOnSlot grows on demand by
 * holding an upgradeable lock, upgrading to write only when the slot is past capacity, and then
 * downgrading to a read lock for the handler. Every wait is bounded by the timeout and ends in a
 * TimeoutException.
 */
using System;
using System.IO;
using System.Threading;
using JetBrains.Annotations;
using SolriNix.Common.Internal;
using NLog;

namespace SolriNix.Common
{
    /// <summary>
    /// extension of the internal memorymapped lane to be more accessible, allowing simultaneous access and offering locking and convenience methods.
    /// </summary>
    [CLSCompliant(false)]
    public class MemoryMappedLane : Internal.MemoryMappedLane
    {
        /// <summary>
        /// NoRecursion means a handler that calls another locking method of the same lane on the
        /// same thread gets a LockRecursionException; the field is not readonly because Dispose
        /// sets it to null.
        /// </summary>
        private ReaderWriterLockSlim rwl = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// Held in milliseconds for the Try* lock calls; the default of 60 seconds becomes 60000.
        /// </summary>
        private readonly int timeoutMilliSeconds;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Flags combine; None locks the lane and leaves flushing to the caller.
        /// </summary>
        [Flags]
        public enum WorkOptions
        {
            None = 0,
            ForceImmediateFlush = 0x01,
            DangerousNoLock = 0x10
        }

        public const int DefaultSlotsPerCluster = 16384; //lane gets bigger in these capacity blocks
        public const int DefaultTimeoutSeconds = 60; //max seconds to wait for a lock to succeed before throwing

        public MemoryMappedLane(FileStream file, int headerSize, int slotSize,
            Boolean readOnly, int slotsPerCluster = DefaultSlotsPerCluster,
            int timeoutSeconds = DefaultTimeoutSeconds)
            : base(file, headerSize, slotSize, readOnly, slotsPerCluster)
        {
            this.timeoutMilliSeconds = timeoutSeconds * 1000;
        }

        /// <summary>
        /// process a specific slot, locking the whole lane; resize if neccessary
        /// </summary>
        /// <param name="slot">the index of the slot, based zero</param>
        /// <param name="handler">the processing delegate that provides the raw memory</param>
        public unsafe void WorkOnSlot(long slot,
            [InstantHandle] ProcessDataHandler handler, WorkOptions options = WorkOptions.None)
        {
            // DangerousNoLock skips every lock, so the caller must keep other threads from growing
            // or disposing the lane meanwhile.
            var useSynchronisation = (options & WorkOptions.DangerousNoLock) == 0;
            var forceFlush = (options & WorkOptions.ForceImmediateFlush) > 0;
            // Only one thread at a time can hold the upgradeable lock, but it coexists with plain
            // readers; this lets the size check and a possible resize happen without another
            // grower slipping in.
            if (useSynchronisation && !this.rwl.TryEnterUpgradeableReadLock(this.timeoutMilliSeconds))
            {
                throw new TimeoutException("WorkOnSlot-UR");
            }

            try
            {
                if (slot > this.HighestPossibleSlot)
                {
                    if (useSynchronisation)
                    {
                        // Entering the write lock from the upgradeable lock waits until all
                        // current readers have left.
                        if (!this.rwl.TryEnterWriteLock(this.timeoutMilliSeconds))
                        {
                            throw new TimeoutException("WorkOnSlot-W");
                        }

                        try
                        {
                            this.ResizeInternal(slot);
                        }
                        finally
                        {
                            this.rwl.ExitWriteLock();
                        }
                    }
                    else
                    {
                        // without synchronisation all re-alloc trys can fail.
                        throw new InvalidOperationException("Cannot grow in DangerousNoLock-Mode!");
                    }
                }

                if (useSynchronisation)
                {
                    // An upgradeable-lock holder may take the read lock; releasing the upgradeable
                    // lock afterwards leaves only a read lock for the handler, so other callers
                    // can check sizes and grow in turn.
                    if (!this.rwl.TryEnterReadLock(this.timeoutMilliSeconds))
                    {
                        throw new TimeoutException("WorkOnSlot-R");
                    }

                    this.rwl.ExitUpgradeableReadLock();
                }

                // The handler gets the slot's raw address and returns true when it wrote to the
                // memory.
                bool dirty = handler(slot, this.SlotSize, this.GetSlotAddress(slot));
                // A flush happens only when the caller asked for it and the handler reported a
                // write.
                if (forceFlush && dirty)
                {
                    this.FlushInternal();
                }
            }
            finally
            {
                // Which lock is still held depends on where execution stopped: before the
                // downgrade it is the upgradeable lock, after it the read lock.
                if (useSynchronisation)
                {
                    if (this.rwl.IsUpgradeableReadLockHeld)
                    {
                        this.rwl.ExitUpgradeableReadLock();
                    }
                    else if (this.rwl.IsReadLockHeld)
                    {
                        this.rwl.ExitReadLock();
                    }
                    else
                    {
                        throw new InvalidOperationException("invalid state of rwl!");
                    }
                }
            }
        }

        /// <summary>
        /// process the two given slots at once, locking the whole lane
        /// </summary>
        /// <param name="slot1">the index of the first slot, based zero</param>
        /// <param name="slot2">the index of the second slot, based zero</param>
        /// <param name="handler">the processing delegate that provides the raw memory</param>
        /// <param name="forceImmediateFlush">flush neccessary when memory is written to</param>
        public unsafe void WorkOnTwoSlots(long slot1, long slot2,
            [InstantHandle] ProcessTwoDataHandler handler, Boolean forceImmediateFlush = false)
        {
            // Only a read lock is taken, so this method can never grow the lane; a slot past
            // capacity fails before the handler runs.
            if (!this.rwl.TryEnterReadLock(this.timeoutMilliSeconds))
            {
                throw new TimeoutException("WorkOnTwoSlots-R");
            }

            try
            {
                if (slot1 > this.HighestPossibleSlot || slot2 > this.HighestPossibleSlot)
                {
                    throw new NotSupportedException("Cannot grow size in compare mode!");
                }

                // Both addresses stay valid together for the handler, for example to compare or
                // copy one record into another.
                bool dirty = handler(slot1, slot2, this.SlotSize, this.GetSlotAddress(slot1), this.GetSlotAddress(slot2));
                if (forceImmediateFlush && dirty)
                {
                    this.FlushInternal();
                }
            }
            finally
            {
                this.rwl.ExitReadLock();
            }
        }

        /// <summary>
        /// process a header-chunk, locking the whole lane
        /// </summary>
        /// <param name="handler">the processing delegate that provides the raw memory of the header</param>
        public unsafe void WorkOnHeader([InstantHandle] ProcessHeaderHandler handler)
        {
            if (!this.rwl.TryEnterReadLock(this.timeoutMilliSeconds))
            {
                throw new TimeoutException("WorkOnHeader");
            }

            try
            {
                // Unlike the slot methods, a true result here always triggers a flush.
                if (handler(this.HeaderSize, this.GetHeaderAddress()))
                {
                    this.FlushInternal();
                }
            }
            finally
            {
                this.rwl.ExitReadLock();
            }
        }

        // flush memorymap to filesystem
        public void Flush()
        {
            // A read lock lets a flush run alongside slot handlers but never during a resize or
            // dispose.
            if (!this.rwl.TryEnterReadLock(this.timeoutMilliSeconds))
            {
                throw new TimeoutException("Flush");
            }

            try
            {
                this.FlushInternal();
            }
            finally
            {
                this.rwl.ExitReadLock();
            }
        }

        /// <summary>
        /// uses locks to ensure save touching of pages
        /// </summary>
        /// <param name="cancellation">mechanism to cooperatively time out</param>
        public void TriggerPageFaultsForEntireLane(CancellationToken cancellation)
        {
            // The read lock is held for the whole walk, which the token can end early.
            if (!this.rwl.TryEnterReadLock(this.timeoutMilliSeconds))
            {
                throw new TimeoutException("TriggerPageFaultsForEntireLane");
            }

            try
            {
                this.TriggerPageFaultsForEntireLaneInternal(cancellation);
            }
            finally
            {
                this.rwl.ExitReadLock();
            }
        }

        // allow resizing on demand (like WorkOnSlot)
        public void Resize(long slotsNeeded)
        {
            // The write lock waits for every running handler to finish before the base grows.
            if (!this.rwl.TryEnterWriteLock(this.timeoutMilliSeconds))
            {
                throw new TimeoutException("Resize");
            }

            try
            {
                this.ResizeInternal(slotsNeeded);
            }
            finally
            {
                this.rwl.ExitWriteLock();
            }
        }

#region IDisposable

        // omitted Finalizer because we have no native resources ourself here, handled in base
        // thus can use simple Dispose-Pattern (avoiding extra Dispose(false) to prevent finalization)
        protected override void Dispose(bool disposing)
        {
            // Dispose-Pattern
            if (!disposing)
            {
                // dispose base, leaving out the sync-part: can't justify during GC
                // the GC collects this object (no dispose) and the base file (not its child) likely in the same round
                base.Dispose(false);
                return;
            }

            // cleanup of this implementation
            if (this.rwl == null)
            {
                return; //prevent second dispose run
            }

            // The write lock waits for in-flight operations; on timeout the lock is left in place,
            // so Dispose can be called again.
            if (!this.rwl.TryEnterWriteLock(this.timeoutMilliSeconds))
            {
                throw new TimeoutException("Dispose");
            }

            try
            {
                // dispose base (flush memory map):
                base.Dispose(disposing);
            }
            finally
            {
                // The lock must be released before it is disposed, because disposing a
                // ReaderWriterLockSlim that is still held throws SynchronizationLockException;
                // setting the field to null makes a second Dispose return early.
                this.rwl.ExitWriteLock();
                DisposableHelpers.DisposeAndSetNull(ref this.rwl);
            }
        }

        private void FlushInternal()
        {
            // Converts the stored milliseconds back to seconds for the base, e.g. 60000 to 60.
            this.FlushInternal(this.timeoutMilliSeconds / 1000);
        }
#endregion
    }
}
