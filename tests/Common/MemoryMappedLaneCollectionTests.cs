/*
 * Tests MemoryMappedLaneCollection over temporary files, one file per lane. GetOffsets maps a slot
 * number to one pointer per lane, and a write can grow the lanes. A collection reopened read-only
 * sees the values written before. Open builds every collection with the same header and slot
 * sizes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SolriNix.Common;
using Xunit;

namespace SolriNix.Tests.Common
{
	public class MemoryMappedLaneCollectionTests
	{
		/// <summary>
		/// A 16-byte header and 8-byte slots, so each slot holds exactly one long written through a
		/// pointer.
		/// </summary>
		private const int HeaderSize = 16;
		private const int SlotSize = 8;

		[Fact]
		public unsafe void SlotsWrittenThroughCollection_ReadBackUnchangedAfterReopen()
		{
			var paths = new[] { Path.GetTempFileName(), Path.GetTempFileName() };
			// Slot 40000 lies beyond the first cluster of 16384 slots, so writing it grows the lanes.
			var slots = new long[] { 0, 7, 40000 };
			try
			{
				using (var lanes = Open(paths, false))
				{
					foreach (var slot in slots)
					{
						using (var offsets = lanes.GetOffsets(slot, true))
						{
							// Each lane gets its own value: slot 40000 stores 400000 in lane 0 and
							// 400001 in lane 1, so a mix-up between lanes or between slots would
							// show.
							for (int lane = 0; lane < paths.Length; lane++)
							{
								*(long*)offsets.Offsets[lane] = slot * 10 + lane;
							}
						}
					}
				}

				// Reopened read-only, and GetOffsets gets false, so the values are read without
				// growing anything.
				using (var lanes = Open(paths, true))
				{
					foreach (var slot in slots)
					{
						using (var offsets = lanes.GetOffsets(slot, false))
						{
							Assert.Equal(new[] { slot * 10, slot * 10 + 1 }, Enumerable.Range(0, paths.Length).Select(lane => *(long*)offsets.Offsets[lane]));
						}
					}
				}
			}
			finally
			{
				foreach (var path in paths)
				{
					File.Delete(path);
				}
			}
		}

		[Fact]
		public void ReadingASlotBeyondTheLanes_Throws()
		{
			var paths = new[] { Path.GetTempFileName() };
			try
			{
				using (var lanes = Open(paths, false))
				{
					// One past HighestPossibleSlot lies outside the lanes, and a read that may not
					// grow them throws.
					Assert.Throws<ArgumentOutOfRangeException>(() => lanes.GetOffsets(lanes.HighestPossibleSlot + 1, false));
				}
			}
			finally
			{
				File.Delete(paths[0]);
			}
		}

		[Fact]
		public void FailedResize_LetsBlockIfPendingResizeReturn()
		{
			var paths = new[] { Path.GetTempFileName() };
			try
			{
				using (Open(paths, false))
				{
				}

				using (var lanes = Open(paths, true))
				{
					// Read-only lanes cannot grow, so the resize for this write throws.
					Assert.Throws<InvalidOperationException>(() => lanes.GetOffsets(lanes.HighestPossibleSlot + 1, true));

					// Runs on a task with a timeout, so a resize still marked pending after the
					// failure fails the test instead of blocking it.
					var wait = Task.Run(() => lanes.BlockIfPendingResize());
					Assert.True(wait.Wait(TimeSpan.FromSeconds(10)), "BlockIfPendingResize did not return");
				}
			}
			finally
			{
				File.Delete(paths[0]);
			}
		}

		private static MemoryMappedLaneCollection Open(string[] paths, bool readOnly)
		{
			// The file access follows readOnly, so read-only lanes are opened without write access
			// to the file itself.
			var streams = paths.Select(p => new FileStream(p, FileMode.Open, readOnly ? FileAccess.Read : FileAccess.ReadWrite, FileShare.ReadWrite)).ToArray();
			return new MemoryMappedLaneCollection(streams, true, null, HeaderSize, SlotSize, readOnly);
		}
	}
}
