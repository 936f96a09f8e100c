/*
 * Tests writing jobs into a folder through JobWriter and reading them back, and also some
 * SearchJobDetails and communicator behaviour. The main test writes a search job's details file
 * into an encrypted zip under its final name. It opens the zip with the wrong password and with
 * the interchange password, then extracts the job through a job directory manager and JobWorker
 * and compares the recovered details. Further tests cover search options added twice under one ID,
 * a communicator built from a cancelled callback, and the progress reported for an empty file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using Ionic.Zip;
using SolriNix.Common;
using SolriNix.Common.JobDirectory;
using SolriNix.DoublePics.CorePatterns;
using SolriNix.DoublePics.CS;
using SolriNix.DoublePics.CS.JobStatus;
using Xceed.FileSystem;
using Xunit;

namespace SolriNix.Tests.CS
{
	public class JobWriterTests : IDisposable
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own temporary folder.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "JobWriterTests_" + Guid.NewGuid().ToString("N"));

		/// <summary>
		/// Passes the folder together with the job type and worker types to the base manager, so
		/// that it can find and extract the jobs written here.
		/// </summary>
		private sealed class JobFolder : JobDirectoryManagerBase
		{
			public JobFolder(string jobDirectory) : base(jobDirectory, typeof(MainJobType), typeof(JobWorker))
			{
			}
		}

		public JobWriterTests()
		{
			// Under Mono the details serializer cannot search all loaded types (some need WPF), so the
			// details type is registered as a host program does.
			JobPartial.PreregisterKnownJobDetailsTypes(typeof(SearchJobDetails));
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		[Fact]
		public void SearchJob_AppearsEncryptedUnderItsFinalName_AndExtractsToTheSameDetails()
		{
			// The job goes to a folder connection in Unc mode, with a null communicator.
			var writer = JobWriter.Create(new GenericFolderConnection { Mode = FolderMode.Unc, Folder = folder }, null, "case 1", MainJobType.Search, "CoPi");
			var detailsFile = ZipTools.CreateSearchJobDetailsFile(writer.JobIdent, "/data/suspect", "examiner@example.com", ".", SpecialResultTransform.NoTransform);

			writer.CopyFilesToJob(new[] { detailsFile }, CancellationToken.None);

			var jobFile = writer.BuildFullPathFileName();
			// The folder holds only the finished job file, under its final name.
			Assert.Equal(new[] { jobFile }, Directory.GetFiles(folder));
			// The file name ends with the job ident, the machine name with invalid characters
			// replaced by '_', and the .Search extension.
			Assert.EndsWith("_" + writer.JobIdent + "_" + FileSystemTools.ReplaceInvalidFileNameChars(Environment.MachineName, '_') + ".Search", jobFile);
			using (var zip = ZipFile.Read(jobFile))
			{
				var entry = Assert.Single(zip.Entries);
				Assert.Equal(EncryptionAlgorithm.WinZipAes256, entry.Encryption);
				// The wrong password throws BadPasswordException and the interchange password
				// extracts the entry, so the entry is encrypted with that password.
				Assert.Throws<BadPasswordException>(() => entry.ExtractWithPassword(Stream.Null, "wrong"));
				entry.ExtractWithPassword(Stream.Null, ClientServerSettings.Singleton.InterchangeZipPassword);
			}

			var jobs = new JobFolder(folder);
			var job = jobs.GetAllExistingJobs().Single();
			// The job stays locked only while it is extracted, because the lock is disposed
			// afterwards.
			using (var locked = jobs.TryGetLockedJob(job))
				new JobWorker(locked, new TypedJobInfo<MainJobType>(job)).Extract(new JobCommunicatorFromProgressCallback(new DummyProgressCallback(false)));

			SearchJobDetails details;
			using (var xml = File.OpenRead(Path.Combine(job.RelatedDirectory.FullName, JobWorker.JobDetailsFileName)))
				details = (SearchJobDetails)JobWorker.GetDetails(xml);
			Assert.Equal(writer.JobIdent, details.JobIdentification);
			Assert.Equal("/data/suspect", details.OriginalSourceDirectory);
			Assert.Equal("examiner@example.com", details.ReturnAddress.Address);
			// TryGet finds the compare options stored under the ID SQ24 in the written details.
			Assert.Equal(55080, ((ISearchOptionsRepository)details).TryGet(new SquarePatternCompareOptions { CompareRelevantCreatorOptionsID = "SQ24" }).TotalTolerance);
		}

		[Fact]
		public void SearchOptionsAddedTwiceUnderTheSameId_TheLastOneIsFound()
		{
			var details = new SearchJobDetails("/data/suspect", new MailAddress("examiner@example.com"), "J1", ".", SpecialResultTransform.NoTransform);
			details.AddSearchOptions(new SquarePatternCompareOptions { TotalTolerance = 100 }, true);
			// The second AddSearchOptions call with the same options type is made with the same
			// true flag, and TryGet then returns it (tolerance 200) instead of the first one
			// (100).
			details.AddSearchOptions(new SquarePatternCompareOptions { TotalTolerance = 200 }, true);

			Assert.Equal(200, ((ISearchOptionsRepository)details).TryGet(new SquarePatternCompareOptions { CompareRelevantCreatorOptionsID = "SQ24" }).TotalTolerance);
		}

		[Fact]
		public void CommunicatorOfAnAlreadyCanceledCallback_HandsOutACanceledToken()
		{
			var pcb = new DummyProgressCallback(false);
			// The callback is cancelled before the communicator is built from it.
			pcb.DoCancel();

			using (var communicator = new JobCommunicatorFromProgressCallback(pcb))
				Assert.True(((IJobCommunicator)communicator).CancellationToken.IsCancellationRequested);
		}

		[Fact]
		public void JobOfEmptyFiles_ReportsProgressBetweenZeroAndOne()
		{
			var writer = JobWriter.Create(new GenericFolderConnection { Mode = FolderMode.Unc, Folder = folder }, null, "case 1", MainJobType.Search, "CoPi");
			// Create makes an empty in-memory file with no content.
			var empty = new MemoryFile { Name = "empty.txt" };
			empty.Create();
			var progress = new List<double>();

			writer.CopyFilesToJob(new[] { empty }, CancellationToken.None, (name, share) => progress.Add(share));

			Assert.NotEmpty(progress);
			// Even with no bytes to copy, every share that is reported lies between 0 and 1.
			Assert.All(progress, p => Assert.InRange(p, 0, 1));
		}
	}
}
