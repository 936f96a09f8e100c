/*
 * Exports one folder of a freshly created collection into a separate reference database and checks
 * what the export carries over. Inside a single context call the test builds a folder tree with an
 * unrelated sibling file. It gives the exported file an MD5 hash and a stored Pixel-Hash pattern
 * in its slot, saves, and then calls CreateReferenceDb on that same context. Afterwards it opens
 * the export as a DoublePicsDb of its own and compares its folder, file, hash, slot use, pattern
 * data and settings with values captured during the context call.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.CorePatterns;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.Tests.Patterns;
using Xunit;

namespace SolriNix.Tests.LogicalModel
{
	[Collection(nameof(PatternFactoryCollection))]
	public class DatabaseExportTests : CollectionTestBase
	{
		[Fact]
		public void ReferenceDbOfAFolder_HoldsItsFilesSlotsHashesAndPatternData_AndOpens()
		{
			CreateCollection();
			var exportBaseName = Path.Combine(Directory, "export", "reference");
			// Four opaque pixels for a 2×2 picture; i * 0x102030 makes each one differ, e.g. i = 1
			// gives 0xFF102030.
			var pixels = Enumerable.Range(0, 4).Select(i => new Pixel { Value = 0xFF000000u | (uint)(i * 0x102030) }).ToArray();
			var md5 = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };
			// These are filled inside the context call and read by the assertions that run after
			// the accessor has shut down.
			long fileId = 0;
			Guid sourceDbGuid = Guid.Empty, pixelMd5 = Guid.Empty;
			int fileCount = 0, imageCount = 0;
			var forensicData = new MemoryStream();

			WithAccessor(accessor => accessor.ExecuteAgainstContext($"export", wc =>
			{
				var root = AddFolder(wc.DB, null, "root");
				var exported = AddFolder(wc.DB, root, "exported");
				// The sibling folder's file, with slot 2, lies outside the exported folder, so the
				// counts of one file and one image show that it was left out.
				AddFile(wc.DB, AddFolder(wc.DB, root, "other"), "other.jpg", 2);
				var file = AddFile(wc.DB, exported, "beach.jpg", 1);
				file.Hashes.Add(Hash.FindOrCreate(wc.DB, wc.DB.GetMd5HashId(), md5));
				var pattern = accessor.ConnectionData.PatternColl.Patterns.Single(p => p.Description == "Pixel-Hash");
				var handler = (Md5Pattern)pattern.Handler;
				handler.StorePattern(1, pixels, 2, 2);
				wc.DB.Patterns.Single(p => p.UniqueId == pattern.UniqueId).SetSlotUsed(file.Images.Single());
				wc.DB.SaveChanges();
				fileId = file.FileId;
				sourceDbGuid = wc.DB.DBGUID;
				pixelMd5 = handler.GetAsGuid(1);

				accessor.ConnectionData.CreateReferenceDb(wc.DB, exportBaseName, "job [2024-01-01T00:00:00Z]", exported, new DummyProgressCallback(false),
					forensicData, out fileCount, out imageCount, out _, out _);
			}));

			Assert.Equal(1, fileCount);
			Assert.Equal(1, imageCount);
			Assert.NotEqual(0, forensicData.Length);
			using (var export = new DoublePicsDb(exportBaseName))
			using (var context = export.CreateContext())
			{
				export.InitializeContextAndBuildDictionaries(context, null);
				Assert.Equal("exported", context.Folders.Single().Name);
				var file = context.Files.Single();
				// In the export the file is named by its source id in hexadecimal, e.g. id 26
				// becomes "1A", instead of beach.jpg.
				Assert.Equal(fileId.ToString("X"), file.Name);
				Assert.Equal(md5, file.Hashes.Single().Value);
				var slot = file.Images.Single();
				var pattern = export.PatternColl.Patterns.Single(p => p.Description == "Pixel-Hash");
				Assert.True(context.Patterns.Single(p => p.UniqueId == pattern.UniqueId).IsSlotUsed(slot));
				Assert.Equal(pixelMd5, ((Md5Pattern)pattern.Handler).GetAsGuid(slot.SlotNumber));
				// The export records the source database's GUID and keeps the job text passed to
				// CreateReferenceDb under the LocalSchemaChecksum setting.
				Assert.Equal(sourceDbGuid, context[DbSetting.SourceDbId].AsGuid);
				Assert.Equal("job [2024-01-01T00:00:00Z]", context[DbSetting.LocalSchemaChecksum].AsString);
			}
		}
	}
}
