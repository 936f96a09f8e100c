/*
 * Access to the raw memory of pattern slots: a handle that points at one selected slot, and the
 * delegates that get a slot's (or the header's) address to read or write it. The delegates return
 * true when they wrote to the memory.
 */
using System;

namespace SolriNix.Common
{
	[CLSCompliant(false)]
	public interface ISlotBasedMemoryAccessor : IDisposable
	{
		long SlotNumber { get; }

		void SelectSlot(long slot);
	}

	[CLSCompliant(false)]
	public unsafe delegate bool ProcessDataHandler(long slot, int slotSize, byte* data);

	[CLSCompliant(false)]
	public unsafe delegate bool ProcessTwoDataHandler(long slot1, long slot2, int slotSize, byte* data1, byte* data2);

	[CLSCompliant(false)]
	public unsafe delegate bool ProcessHeaderHandler(int headerSize, byte* header);
}
