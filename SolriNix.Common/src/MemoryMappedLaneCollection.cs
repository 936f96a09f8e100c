/*
 * Maps several files side by side, one lane per stream, each with its own header and the same run
 * of fixed-size slots, so one slot number addresses a record in every lane. Callers borrow a
 * MemoryLaneOffsets from GetOffsets, select a slot to get one pointer per lane, and hand it back
 * by disposing it. Growing the lanes remaps them, so a resize runs only while no item is borrowed.
 * Writers asking for a slot beyond the range record the request and wait on offsetsCache until the
 * last item is returned; then one of them resizes every lane to the same slot count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using NLog;
using SolriNix.Common.Internal;

namespace SolriNix.Common
{
    [CLSCompliant(false)]
	public sealed class MemoryMappedLaneCollection : IDisposable
	{
		private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

		internal readonly int SlotSize;
		private readonly MemoryMappedLane[] lanes;
		private readonly bool readOnly;
		/// <summary>
		/// Pool of returned items. It is also the lock and monitor object guarding activeOffsets,
		/// requestMoreSlots and highestPossibleSlot.
		/// </summary>
		private readonly Stack<MemoryLaneOffsets> offsetsCache = new Stack<MemoryLaneOffsets>();
		/// <summary>
		/// Number of items handed out and not yet given back. A resize needs this to be zero.
		/// </summary>
		private int activeOffsets;
		/// <summary>
		/// The largest slot waiting for a resize, or null if none is pending.
		/// </summary>
		private long? requestMoreSlots;
		private long highestPossibleSlot;

		public event GenericObjectEventHandler<long> HighestPossibleSlotChanged;

		public unsafe MemoryMappedLaneCollection(
			[NotNull] FileStream[] streams,
			bool disposeFilestreamOnDispose,
			[InstantHandle] ProcessHeaderHandler headerInitializer,
			int headerSize,
			int slotSize,
			bool readOnly,
			int slotsPerCluster = MemoryMappedLane.DefaultSlotsPerCluster)
		{
			if (streams == null) throw new ArgumentNullException("streams");
			if (streams.Length == 0) throw new ArgumentException("Array must not be empty!", "streams");

			SlotSize = slotSize;
			this.readOnly = readOnly;

			lanes = new MemoryMappedLane[streams.Length];
			try
			{
				for (int i = 0; i < streams.Length; i++)
				{
					var lane =
						lanes[i] =
						new MemoryMappedLane(streams[i], headerSize, slotSize, readOnly, slotsPerCluster) { DisposeFilestreamOnDispose = disposeFilestreamOnDispose };

					// The initializer receives the header size and address and returns true if it
					// changed the header, which is then flushed.
					bool headerModified = headerInitializer != null && headerInitializer(headerSize, lane.GetHeaderAddress());
					if (headerModified)
						lane.FlushInternal(60);

					if (lane.HighestPossibleSlot > highestPossibleSlot)
						highestPossibleSlot = lane.HighestPossibleSlot;
				}

				// Lanes can start with different sizes, so all are grown to the largest and share
				// one slot range.
				foreach (var lane in lanes)
					if (lane.HighestPossibleSlot < highestPossibleSlot)
						lane.ResizeInternal(highestPossibleSlot);

			}
			catch
			{
				// On failure, the lanes created so far are disposed before the exception is
				// rethrown.
				Dispose();
				throw;
			}
		}

		public int LaneCount { get { return lanes.Length; } }

		// ReSharper disable once ConvertToAutoPropertyWithPrivateSetter
		public long HighestPossibleSlot { get { return highestPossibleSlot; } }

		public void BlockIfPendingResize()
		{

			lock (offsetsCache)
				while (requestMoreSlots.HasValue)
				{
					logger.Debug("Monitor.Wait() for activeOffsets dropping to zero...");
					Monitor.Wait(offsetsCache);
				}
		}

		public MemoryLaneOffsets GetOffsets(long? slotNumber, bool expectWrites)
		{
			MemoryLaneOffsets item;

			lock (offsetsCache)
			{
				// A null slotNumber never enters this loop, because a lifted comparison with null
				// is false. A caller that needs a resize must not hold another item, because the
				// wait ends only when the active count reaches zero.
				while (slotNumber > highestPossibleSlot)
				{
					if (!expectWrites)
						throw new ArgumentOutOfRangeException("expectWrites", expectWrites,
							"Lese-Zugriff auf nicht vorhandenen (=Resize erforderlich) Slot ist unsinnig!");

					// Keeps the largest requested slot, so one resize covers every waiting writer.
					if (!requestMoreSlots.HasValue || slotNumber > requestMoreSlots)
						requestMoreSlots = slotNumber.Value;

					// DoResize takes the same lock again, which Monitor allows for the owning
					// thread. PulseAll wakes waiting writers and callers blocked in
					// BlockIfPendingResize, even if the resize throws.
					if (activeOffsets == 0)
						try
						{
							DoResize();
						}
						finally
						{
							logger.Trace("Resize done --> Monitor.PulseAll()");
							requestMoreSlots = null;
							Monitor.PulseAll(offsetsCache);
						}
					else
					{
						logger.Debug("Monitor.Wait() for activeOffsets dropping to zero...");
						// Releases the lock until GiveBack pulses; the loop then checks the range
						// again.
						Monitor.Wait(offsetsCache);
						logger.Debug("...Monitor.Wait() returned");
					}
				}

				if (offsetsCache.Count > 0)
					item = offsetsCache.Pop();
				else
					item = new MemoryLaneOffsets(this);

				item.Initialize(expectWrites);
				activeOffsets++;
			}

			// This runs outside the lock because activeOffsets already counts the item, so no
			// resize can remap the lanes while addresses are filled in.
			if (slotNumber.HasValue)
				item.SelectSlot(slotNumber.Value);


			return item;
		}

		internal void GiveBack(MemoryLaneOffsets item)
		{
			// The item is cleared before it returns to the pool, so a stale handle throws on
			// Offsets.
			item.Reset();

			lock (offsetsCache)
			{
				offsetsCache.Push(item);
				activeOffsets--;
				if(activeOffsets == 0 && requestMoreSlots != null)
				{
					logger.Trace("activeOffsets.Count reached 0 and requestMoreSlots != null [{0}] --> Monitor.PulseAll()", requestMoreSlots);
					Monitor.PulseAll(offsetsCache);
				}
			}
		}

		public unsafe void TriggerPageFaultsForAllEntireLanes(CancellationToken cancellation)
		{
			// Holding an item without a slot keeps activeOffsets above zero, so no resize runs
			// while pages are touched.
			using (var offsets = GetOffsets(null, false))
			{
				foreach (var lane in lanes)
				{
					if (cancellation.IsCancellationRequested) return;
					lane.TriggerPageFaultsForEntireLaneInternal(cancellation);
				}
			}
		}

		
		internal unsafe void FillInAddresses(long slot, byte*[] offsets)
		{
			if (slot > highestPossibleSlot)
				throw new ArgumentOutOfRangeException("slot", slot, "slot must be in existing range -- cannot resize within SelectSlot()!");

			for (int i = 0; i < lanes.Length; i++)
				offsets[i] = lanes[i].GetSlotAddress(slot);
		}
		private void DoResize()
		{
			if (readOnly) throw new InvalidOperationException("Cannot resize in RO-mde!");
			long newHighestPossibleSlot;

			lock (offsetsCache)
			{
				// Checked again under the lock, since remapping while pointers are handed out
				// would leave those pointers invalid.
				if (activeOffsets > 0) throw new InvalidOperationException("Cannot resize while there are active items!");

				logger.Debug("increasing SlotNumbers to min. {0}", requestMoreSlots.Value);

				foreach (var lane in lanes)
					lane.ResizeInternal(requestMoreSlots.Value);

				// A lane may grow beyond the request, but all lanes must end at the same count or
				// slot numbers would no longer line up.
				var maxSlotNumber = lanes.Max(lane => lane.HighestPossibleSlot);
				var minSlotNumber = lanes.Min(lane => lane.HighestPossibleSlot);

				logger.Trace("HighestPossibleSlot of {0} lanes now in range {1}..{2} (should be equal)", LaneCount, minSlotNumber, maxSlotNumber);

				if (minSlotNumber != maxSlotNumber)
					throw new InvalidDataException("Lanes have different HighestPossibleSlot! (should never happen)");

				newHighestPossibleSlot = highestPossibleSlot = minSlotNumber;
				requestMoreSlots = null;
			}

			// Fired after the lock is released, so handlers run without holding it.
			SolriNixNullSafeEventHandlerFireHelper.Fire(HighestPossibleSlotChanged, this, newHighestPossibleSlot);
        }

		public void Flush()
		{
			foreach (var lane in lanes)
				lane.FlushInternal(60);
		}


		public void Dispose()
		{
			// Clears the pool, then disposes each lane and sets its array entry to null.
			logger.Info("used max. {0} MemoryLaneOffsets items", offsetsCache.Count);
			offsetsCache.Clear();
			offsetsCache.TrimExcess();

			for (int i = 0; i < lanes.Length; i++)
				DisposableHelpers.DisposeAndSetNull(ref lanes[i]);
		}
	}
}
