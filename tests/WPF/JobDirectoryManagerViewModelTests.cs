/*
 * Tests JobDirectoryManagerViewModel against a real temporary job folder. Each test uses a small
 * manager built from an enum of job types and an attributed worker class. The tests list jobs and
 * delete them, read cached file content as XML or as lines, and sum up a folder tree.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SolriNix.Common;
using SolriNix.Common.JobDirectory;
using SolriNix.WPF.Controls;
using Xunit;

namespace SolriNix.Tests.WPF
{
	public class JobDirectoryManagerViewModelTests : IDisposable
	{
		/// <summary>
		/// The member names match the extensions of the job files the first test writes,
		/// job1.Search and job2.Done.
		/// </summary>
		public enum TestJobType
		{
			[JobType("search job", JobTypeKind.Working)]
			Search,
			[JobType("done", JobTypeKind.Done)]
			Done
		}

		/// <summary>
		/// The manager receives this type only for its attribute, which names three files; the
		/// class has no members.
		/// </summary>
		[JobWorkerWithDetailsXmlFile("extracted.flag", "JobDetails.xml", "progress.info")]
		private sealed class TestWorker
		{
		}

		private sealed class TestJobDirectoryManager : JobDirectoryManagerBase
		{
			public TestJobDirectoryManager(string jobDirectory) : base(jobDirectory, typeof(TestJobType), typeof(TestWorker))
			{
			}
		}

		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own folder, removed in
		/// Dispose.
		/// </summary>
		private readonly string jobDirectory = Path.Combine(Path.GetTempPath(), "JobDirVmTests-" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			// The check is needed because a test may end without the folder ever being created.
			if (Directory.Exists(jobDirectory)) Directory.Delete(jobDirectory, true);
		}

		[Fact]
		public void ViewModel_ListsTheFoldersJobs_AndDeletesTheSelectedOnes()
		{
			var manager = new TestJobDirectoryManager(jobDirectory);
			// No folder is created before this write, so the manager's constructor must have
			// created the job folder.
			File.WriteAllText(Path.Combine(jobDirectory, "job1.Search"), "1");
			File.WriteAllText(Path.Combine(jobDirectory, "job2.Done"), "2");
			// notes.txt has no job type extension and must not show up in the job list.
			File.WriteAllText(Path.Combine(jobDirectory, "notes.txt"), "no job");
			Directory.CreateDirectory(Path.Combine(jobDirectory, "job2"));

			using (var viewModel = new JobDirectoryManagerViewModel { DataObj = manager })
			{
				var entries = viewModel.JobList.Cast<IGenericObjectWrapper<JobInfo>>().ToList();
				Assert.Equal(new[] { "job1", "job2" }, entries.Select(e => e.DataObj.ID).OrderBy(id => id));
				// A list that mixes a job entry with a plain string is not a valid deletion list.
				Assert.False(viewModel.IsValidDeletionList(new ArrayList { entries[0], "other" }));

				var doneEntry = entries.Where(e => e.DataObj.ID == "job2").ToList();
				Assert.True(viewModel.IsValidDeletionList(doneEntry));
				// DeleteJobs returns how many jobs it deleted. Deleting job2 removes both its
				// .Done file and its folder, and leaves job1 untouched.
				Assert.Equal(1, viewModel.DeleteJobs(doneEntry));
				Assert.False(File.Exists(Path.Combine(jobDirectory, "job2.Done")));
				Assert.False(Directory.Exists(Path.Combine(jobDirectory, "job2")));
				Assert.True(File.Exists(Path.Combine(jobDirectory, "job1.Search")));
				viewModel.DataObj = null;
			}
		}

		[Fact]
		public void CachedFileContent_IsXmlOrTheFilesLines()
		{
			Directory.CreateDirectory(jobDirectory);
			var xmlFile = new FileInfo(Path.Combine(jobDirectory, "FailInfo.xml"));
			File.WriteAllText(xmlFile.FullName, "<FailInfo currentJobType=\"Search\" />");
			var textFile = new FileInfo(Path.Combine(jobDirectory, "JobDetails.xml"));
			File.WriteAllLines(textFile.FullName, new[] { "not", "xml" });
			var viewModel = new JobDirectoryManagerViewModel();

			var xml = Assert.IsType<XDocument>(viewModel.GetCachedFileContent(xmlFile));
			Assert.Equal("Search", xml.Root.Attribute("currentJobType").Value);
			// A file that is not valid XML comes back as its lines, even with an .xml extension.
			Assert.Equal(new[] { "not", "xml" }, Assert.IsType<StringCollection>(viewModel.GetCachedFileContent(textFile)).Cast<string>());
			// A missing file gives null.
			Assert.Null(viewModel.GetCachedFileContent(new FileInfo(Path.Combine(jobDirectory, "missing.xml"))));
		}

		[Fact]
		public void FolderInfo_CountsTheJobFoldersFilesAndBytes()
		{
			var sub = Directory.CreateDirectory(Path.Combine(jobDirectory, "job1", "sub"));
			File.WriteAllBytes(Path.Combine(sub.FullName, "a.bin"), new byte[10]);
			File.WriteAllBytes(Path.Combine(sub.FullName, "b.bin"), new byte[10]);

			var info = new JobDirectoryManagerViewModel.RecursiveFolderInfo(new DirectoryInfo(Path.Combine(jobDirectory, "job1")));
			info.DoReload();

			// The count of 2 directories includes job1 itself plus sub, and the two files of 10
			// bytes each give 20 bytes.
			Assert.Equal(2u, info.TotalDirectories);
			Assert.Equal(2u, info.TotalFiles);
			Assert.Equal(20ul, info.TotalBytes);
			// IsSumming is already false when DoReload returns, so the totals are complete at that
			// point.
			Assert.False(info.IsSumming);
		}
	}
}
