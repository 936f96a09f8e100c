/*
 * Exercises the user-defined report functions on a search result built in memory, with two hits in
 * two categories. One test renders the report to a PDF with the embedded designs and reads its
 * words back with PdfPig. The other runs the designer and then the preview with
 * InjectFileNameCallback to learn which design path each one uses. It checks that both use the
 * same path and that the preview reads the stored design, and it then restores or deletes that
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolriNix.DoublePics.CS;
using SolriNix.DoublePics.ForensicReports;
using SolriNix.DoublePics.ForensicReports.SearchResult;
using UglyToad.PdfPig;
using Xunit;

namespace SolriNix.Tests.Reports
{
	public class UserDefinedReportsTests
	{
		[Fact]
		public void CreateSearchResultReportPdf_OfTwoHitGroups_HoldsTheGroupsFileNames()
		{
			var root = CreateRootWithTwoGroups();
			var pdf = Path.GetTempFileName();
			string text;
			try
			{
				// The embedded designs are in effect only while this scope is open.
				using (UserDefinedReports.UseEmbeddedResourceDesigns())
				{
					UserDefinedReports.CreateSearchResultReportPdf(pdf, root);
				}

				using (var document = PdfDocument.Open(pdf))
				{
					// Words are joined with spaces within a page and pages with line breaks, so
					// Contains can search the whole document for each name.
					text = string.Join("\n", document.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
				}
			}
			finally
			{
				File.Delete(pdf);
			}

			// The two hits use distinct category ids, so the root counts two categories.
			Assert.Equal(2, root.CategoryCount);
			foreach (var name in new[] { "scan-first.jpg", "ref-first.jpg", "scan-second.jpg", "ref-second.jpg" })
			{
				Assert.Contains(name, text);
			}
		}

		[Fact]
		public void DesignSearchResultReport_StoresTheDesignWherePreviewReportFindsIt()
		{
			string designPath = null;
			byte[] before = null;
			try
			{
				// Load runs before the designer: the path it reads is where the design is kept.
				// The stored design (if any) is kept aside, so the designer starts from the factory.
				using (UserDefinedReports.InjectFileNameCallback((ref string fileName, string storageName) =>
				{
					designPath = fileName;
					before = File.Exists(fileName) ? File.ReadAllBytes(fileName) : null;
					fileName = "*";
				}))
				{
					Assert.True(UserDefinedReports.DesignSearchResultReport());
				}

				// By now the designer has stored its design at the path captured during its load.
				var stored = File.ReadAllBytes(designPath);
				string previewPath = null;
				// This callback only records the path and leaves fileName unchanged, so the
				// preview loads the design just stored.
				using (UserDefinedReports.InjectFileNameCallback((ref string fileName, string storageName) => previewPath = fileName))
				{
					UserDefinedReports.PreviewReport(CreateRootWithTwoGroups());
				}

				Assert.Equal(designPath, previewPath);
				Assert.Equal(stored, File.ReadAllBytes(previewPath));
				Assert.Contains("Name=\"SearchResult\"", System.Text.Encoding.UTF8.GetString(stored));
			}
			finally
			{
				// The designer may overwrite a stored design, so it is written back, or the file
				// is deleted if none existed before.
				if (designPath != null)
				{
					if (before != null)
						File.WriteAllBytes(designPath, before);
					else
						File.Delete(designPath);
				}
			}
		}

		private static ReportRoot CreateRootWithTwoGroups()
		{
			var report = new XmlReport();
			report.Hits.Add(CreateHit("scan-first.jpg", "ref-first.jpg", new XmlCategory("c1", "Category one")));
			report.Hits.Add(CreateHit("scan-second.jpg", "ref-second.jpg", new XmlCategory("c2", "Category two")));

			// Both hits go into one search result root for the database ident "DB" and the case
			// "Case 1".
			return ReportRootBase.CreateSearchResult(report, new DatabaseInfo { Ident = "DB" }, "Case 1");
		}

		private static XmlSuspicious CreateHit(string scanName, string referenceName, XmlCategory category)
		{
			var hit = new XmlSuspicious
			{
				File = new XmlFileInfo { Name = scanName, Folder = new XmlFolderInfo { Path = "/scan" } },
			};
			// Each hit gets one reference with a total difference of 3, whose slot names the
			// reference file and the hit's category.
			hit.References.Add(new XmlReference
			{
				TotalDiff = 3,
				RefSlot = new XmlReferenceSlot
				{
					File = new XmlFileInfo { Name = referenceName, Folder = new XmlFolderInfo { Path = "/repo" } },
					Categories = new List<XmlCategory> { category },
				},
			});

			return hit;
		}
	}
}
