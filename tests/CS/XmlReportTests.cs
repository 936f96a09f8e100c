/*
 * Writes an XmlReport of hit groups to a temporary XML file and loads it back. Each group is keyed
 * by a scanned slot and lists the repository slots it hit. The test checks the hit count and
 * compare options that were read back, the order of groups and references, and their diffs. It
 * also checks that a repository slot hit by both groups, and the folder shared by all files, are
 * each loaded as one object.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using SolriNix.DoublePics.CorePatterns;
using SolriNix.DoublePics.CS;
using SolriNix.DoublePics.StoreModel;
using Xunit;
using File = SolriNix.DoublePics.StoreModel.File;

namespace SolriNix.Tests.CS
{
	public class XmlReportTests : IDisposable
	{
		/// <summary>
		/// A GUID makes the file name unique, and Dispose deletes the file after the test.
		/// </summary>
		private readonly string path = Path.Combine(Path.GetTempPath(), "XmlReportTests_" + Guid.NewGuid().ToString("N") + ".xml");

		public void Dispose()
		{
			System.IO.File.Delete(path);
		}

		[Fact]
		public void HitGroupReport_IsLoadedBackWithTheSameGroups()
		{
			var folder = new Folder { FolderId = 3, Name = "pictures" };
			// Every slot shares one folder and gets a size of 1000 plus its file id.
			ImageSlot Slot(long fileId, string name, int index) =>
				new ImageSlot { Index = index, Width = 640, Height = 480, File = new File { FileId = fileId, Name = name, Size = 1000 + fileId, ParentFolder = folder } };
			var scanA = Slot(1, "a.jpg", 0);
			var scanB = Slot(2, "b.jpg", 1);
			var repoX = Slot(10, "x.jpg", 0);
			var repoY = Slot(11, "y.jpg", 2);
			// Grouping by the scanned slot gives a.jpg with hits x.jpg (5) and y.jpg (9), and
			// b.jpg with hit x.jpg (7); together these are the three hits passed to the report
			// below.
			var groups = new[] { (scanA, new RepoHitInfo(repoX, 5)), (scanA, new RepoHitInfo(repoY, 9)), (scanB, new RepoHitInfo(repoX, 7)) }
				.GroupBy(h => h.Item1, h => h.Item2);
			var category = new CategoryValue { XmlId = "c1", Category = new Category { Name = "flagged" } };
			// Only x.jpg gets the flagged category, and every other slot gets none.
			var report = new XmlReport(groups, 3, new SquarePatternCompareOptions { TotalTolerance = 1234 },
				slot => slot == repoX ? new[] { category } : new CategoryValue[0]);

			using (var writer = XmlWriter.Create(path))
				report.WriteHitGroupReportXml(writer);
			var loaded = XmlReport.LoadFromFile(path);

			Assert.Equal(3, loaded.RepoHitCount);
			Assert.Equal(1234, loaded.CompareOptions.TotalTolerance);
			Assert.Equal(new[] { "a.jpg", "b.jpg" }, loaded.Hits.Select(h => h.File.Name));
			Assert.Equal(1, loaded.Hits[1].Index);
			Assert.Equal(new[] { 10L, 11L }, loaded.Hits[0].References.Select(r => r.RefSlot.File.FileId));
			Assert.Equal(new[] { 5, 9 }, loaded.Hits[0].References.Select(r => r.TotalDiff));
			Assert.Equal(new[] { 7 }, loaded.Hits[1].References.Select(r => r.TotalDiff));
			// The repository slot both groups hit is one object, with its category; all files share the folder.
			Assert.Same(loaded.Hits[0].References[0].RefSlot, loaded.Hits[1].References[0].RefSlot);
			var loadedCategory = Assert.Single(loaded.Hits[1].References[0].RefSlot.Categories);
			// The loaded category's Id comes from the XmlId and its Name from the category's name.
			Assert.Equal(("c1", "flagged"), (loadedCategory.Id, loadedCategory.Name));
			Assert.Same(loaded.Hits[0].File.Folder, loaded.Hits[1].References[0].RefSlot.File.Folder);
		}
	}
}
