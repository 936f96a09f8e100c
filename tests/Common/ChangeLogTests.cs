/*
 * Round-trips a change log through a temporary file: one version with a teaser, a download link
 * and one featured fix detail is written with WriteToFile, read back with LoadFromFile and
 * compared value by value. The temporary file is deleted in finally, so it is removed even when
 * writing or loading throws, and the assertions run only after that.
 */
using System;
using System.IO;
using System.Linq;
using SolriNix.Common.UpdateCheck;
using Xunit;

namespace SolriNix.Tests.Common
{
	public class ChangeLogTests
	{
		[Fact]
		public void WriteToFile_ThenLoadFromFile_GivesTheSameVersionsAndDetails()
		{
			var version = new ChangeLogVersion
			{
				VersionString = "5.0016",
				ReleaseDate = new DateTime(2016, 5, 20),
				DownloadUri = new Uri("http://static.vendor.example/DoublePics/setup.exe"),
			};
			version.Teaser.Add("en", "Faster search");
			var detail = new ChangeLogDetail { Type = ChangeLogPartType.Fix, IsFeatured = true };
			detail.Description.Add("en", "Scanning large folders no longer stalls.");
			version.Details.Add(detail);
			var log = new ChangeLog();
			log.Versions.Add(version);
			var path = Path.GetTempFileName();
			ChangeLog loaded;
			try
			{
				log.WriteToFile(path);
				loaded = ChangeLog.LoadFromFile(path);
			}
			finally
			{
				File.Delete(path);
			}

			// Checked before the values so that a load problem shows up as this failure first.
			Assert.Null(loaded.LoadException);
			var loadedVersion = Assert.Single(loaded.Versions);
			Assert.Equal("5.0016", loadedVersion.VersionString);
			Assert.Equal(new DateTime(2016, 5, 20), loadedVersion.ReleaseDate);
			Assert.Equal(version.DownloadUri, loadedVersion.DownloadUri);
			Assert.Equal("Faster search", loadedVersion.Teaser["en"]);
			var loadedDetail = Assert.Single(loadedVersion.Details);
			Assert.Equal(ChangeLogPartType.Fix, loadedDetail.Type);
			Assert.True(loadedDetail.IsFeatured);
			Assert.Equal("Scanning large folders no longer stalls.", loadedDetail.Description["en"]);
		}
	}
}
