/*
 * Checks that a new file's delayed changes, queued as a scan queues them for one folder, are all
 * written by a single Process call. The test first prepares an MD5 hash source, a folder and a
 * free image slot through the accessor. It then fills the program's hash storage from the content
 * and wraps five delayed items in a DelayedChangeItemsForFolder. A later context call reads the
 * stored file back and compares name, folder, probe flags, hash, slot and the folder's statistics
 * flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SolriNix.Common.Hashing;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.LogicalModel.ScanProcess;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.Tests.Patterns;
using Xunit;

namespace SolriNix.Tests.LogicalModel
{
	[Collection(nameof(PatternFactoryCollection))]
	public class DelayedChangeItemsTests : CollectionTestBase
	{
		[Fact]
		public void NewFileWithHashSlotDataAndScanStatus_IsStoredInOneBulk()
		{
			CreateCollection();
			var content = Encoding.ASCII.GetBytes("picture bytes");
			byte[] md5;
			using (var algorithm = System.Security.Cryptography.MD5.Create())
				md5 = algorithm.ComputeHash(content);

			WithAccessor(accessor =>
			{
				var md5Source = accessor.ExecuteAgainstContext($"prepare", wc => StoreQueries.FindHashSource(wc.DB, "MD5"));
				var folder = accessor.ExecuteAgainstContext($"folder", wc => AddFolder(wc.DB, null, "holiday"));
				// The slot number is taken from the accessor's own counter, so it is free in this
				// collection.
				var slotNumber = accessor.ConnectionData.GetNextFreeSlot(SlotNumberSource.Image);
				var file = new ScanFileStatistics { Name = "beach.jpg", FolderId = folder.FolderId, Size = content.Length, CreatedUtc = DateTime.UtcNow, ModifiedUtc = DateTime.UtcNow };
				var hash = new HashValueStorage(HashGenerators.GetHashGenerator("MD5"));
				// The hash job fills hash from the same bytes, so the stored value has to equal
				// the md5 computed directly above.
				HashTools.ComputeHash(new[] { hash.CreateHashJob() }, new MemoryStream(content), CancellationToken.None);

				// The items as the scan queues them for one folder (FolderStatistics, FileProcessingData).
				var bulk = new DelayedChangeItemsForFolder(folder, new[]
				{
					file.DelayNewFile(),
					file.DelayNewSlot(slotNumber, 0),
					file.DelayFileHashes(new Dictionary<HashSource, HashValueStorage> { { md5Source, hash } }),
					file.DelaySlotData(slotNumber, null, 5, null, null, new Dictionary<Pattern, Tuple<Exception, ScanErrorSource>>()),
					file.DelayScanStatus(DecoderFlags.ProbedImage, null)
				}, true);
				// The whole bulk runs inside one context call, so the file row exists before its
				// hash, slot and scan status items refer to it.
				accessor.ExecuteAgainstContext($"bulk", wc => bulk.Process(wc));

				// Processing gives the ScanFileStatistics object its database id, which the check
				// below looks up again.
				Assert.True(file.FileId > 0);
				accessor.ExecuteAgainstContext($"check", wc =>
				{
					var stored = wc.DB.Files.Single();
					Assert.Equal(file.FileId, stored.FileId);
					Assert.Equal("beach.jpg", stored.Name);
					Assert.Equal(folder.FolderId, stored.FolderId);
					Assert.True(stored.ProbedImage);
					Assert.False(stored.ProbedMovie);
					Assert.Equal(md5, Assert.Single(stored.Hashes).Value);
					var slot = Assert.Single(stored.Images);
					Assert.Equal(slotNumber, slot.SlotNumber);
					// The 5 passed to DelaySlotData ends up as the slot's usage bits.
					Assert.Equal(5, slot.UsageBits);
					// After the bulk the holiday folder's statistics are flagged as outdated.
					Assert.True(wc.DB.Folders.Find(folder.FolderId).StatisticsOutdated);
				});
			});
		}
	}
}
