/*
 * Imports hash list files into a new hash set and checks how entries are created, refined and
 * refused. Each file is parsed by ParseFile against the hash set, and each parsed line is applied
 * with CreateOrRefine inside one context call. The first test merges two files into one set; the
 * second feeds one hash with two different sizes.
 */
using System;
using System.IO;
using System.Linq;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.Tests.Patterns;
using Xunit;

namespace SolriNix.Tests.LogicalModel
{
	[Collection(nameof(PatternFactoryCollection))]
	public class HashSetImportTests : CollectionTestBase
	{
		private const string First = "00112233445566778899aabbccddeeff";
		private const string Second = "ffeeddccbbaa99887766554433221100";

		[Fact]
		public void TextFile_CreatesTheHashSetWithItsEntries_AndASecondImportRefinesTheSize()
		{
			CreateCollection();
			var listFile = Path.Combine(Directory, "known.txt");
			// The list begins with a line naming MD5, and its first entry carries a size in
			// hexadecimal (1F4 = 500) while the second has none.
			System.IO.File.WriteAllLines(listFile, new[] { "MD5", First + " 1F4", Second });
			var refineFile = Path.Combine(Directory, "refine.txt");
			// The second file gives Second a size of 0x10 = 16, which ends up on the existing
			// entry instead of a third entry being created.
			System.IO.File.WriteAllLines(refineFile, new[] { Second + " 10" });

			WithAccessor(accessor => accessor.ExecuteAgainstContext($"import", wc =>
			{
				var md5SourceId = wc.DB.GetMd5HashId();
				var hashSet = wc.DB.HashSets.Create();
				hashSet.Name = "known";
				hashSet.CreationUser = accessor.ConnectionData.CurrentUser;
				hashSet.CreationTimeUtc = DateTime.UtcNow;
				foreach (var line in HashSetEntryImportData.ParseFile(hashSet, listFile, "MD5").Concat(HashSetEntryImportData.ParseFile(hashSet, refineFile, "MD5")))
					line.CreateOrRefine(wc.DB, md5SourceId);

				var stored = Assert.Single(wc.DB.HashSets.ToList());
				Assert.Equal("known", stored.Name);
				var entries = wc.DB.HashSetEntries.ToList().ToDictionary(e => Hash.BytesToString(e.Hash.Value), e => e.FileSize);
				Assert.Equal(2, entries.Count);
				Assert.Equal(0x1F4, entries[First]);
				Assert.Equal(0x10, entries[Second]);
				// Every hash row created by the import belongs to the MD5 source.
				Assert.All(wc.DB.Hashes.ToList(), h => Assert.Equal(md5SourceId, h.SourceId));
			}));
		}

		[Fact]
		public void SameHashWithAnotherSize_IsRefused()
		{
			CreateCollection();
			var listFile = Path.Combine(Directory, "known.txt");
			// The same hash appears twice, with sizes 0x1F4 = 500 and 0x1F5 = 501.
			System.IO.File.WriteAllLines(listFile, new[] { First + " 1F4", First + " 1F5" });

			WithAccessor(accessor => accessor.ExecuteAgainstContext($"import", wc =>
			{
				var hashSet = wc.DB.HashSets.Create();
				hashSet.Name = "known";
				hashSet.CreationUser = accessor.ConnectionData.CurrentUser;
				var lines = HashSetEntryImportData.ParseFile(hashSet, listFile, "MD5").ToList();

				lines[0].CreateOrRefine(wc.DB, wc.DB.GetMd5HashId());
				// The first line is applied, and the second, whose size differs from the stored
				// one, throws InvalidDataException.
				Assert.Throws<InvalidDataException>(() => lines[1].CreateOrRefine(wc.DB, wc.DB.GetMd5HashId()));
			}));
		}
	}
}
