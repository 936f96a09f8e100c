/*
 * A reusable handle from a MemoryMappedLaneCollection that holds one pointer per lane for the
 * selected slot. While it is held, no resize can run. Dispose returns it to the pool, after which
 * it must not be used. Offsets throws ObjectDisposedException until a slot is selected, and
 * SlotNumber reads 0 until then.
 */
using System;

namespace SolriNix.Common
{
    [CLSCompliant(false)]
	public sealed class MemoryLaneOffsets : ISlotBasedMemoryAccessor, IDisposable
	{
		private readonly MemoryMappedLaneCollection controller;
		private readonly unsafe byte*[] offsets;
		private long? slotNumber;
		private bool writable;

		public unsafe MemoryLaneOffsets(MemoryMappedLaneCollection controller)
		{
			this.controller = controller;
			offsets = new byte*[controller.LaneCount];
		}

		public long SlotNumber
		{
			get { return slotNumber ?? 0; }
		}
		public unsafe byte*[] Offsets
		{
			get
			{
				if (slotNumber == null) throw new ObjectDisposedException("MemoryLaneOffsets");
				return offsets;
			}
		}
		public int Length
		{
			get { return controller.SlotSize; }
		}

		public bool Writable
		{
			get { return writable; }
		}

		public unsafe void SelectSlot(long slot)
		{
			controller.FillInAddresses(slot, offsets);
			slotNumber = slot;
		}

		public long GetHighestSlotNumber()
		{
			return controller.HighestPossibleSlot;
		}

		public void Dispose()
		{
			controller.GiveBack(this);
		}

		internal void Reset()
		{
			slotNumber = null;
			writable = false;
		}

		internal void Initialize(bool expectWrites)
		{
			writable = expectWrites;
		}
	}
}
