/*
 * Exercises the job directory. A manager over a temporary folder lists the files whose extension
 * names a TestJobType member. A worker holding the job's lock extracts the job file, flags the
 * extraction as done and writes progress text, and all of it can still be read after the lock is
 * released. Each test instance gets its own folder, which Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using NLog;
using SolriNix.Common;
using SolriNix.Common.JobDirectory;
using Xunit;

namespace SolriNix.Tests.Common
{
	public class JobDirectoryTests : IDisposable
	{
		/// <summary>
		/// Each member carries a description and a kind through JobType; Search also names a
		/// successor suffix, which these tests do not use.
		/// </summary>
		public enum TestJobType
		{
			[JobType("still arriving", JobTypeKind.Incoming)]
			Incoming,
			[JobType("search job", JobTypeKind.Working, SuccessorJobSuffix = "Result")]
			Search,
			[JobType("failed", JobTypeKind.Failed)]
			Failed
		}

		[JobWorkerWithDetailsXmlFile("unzip-complete.doublepics-jobstatus", "JobDetails.xml", "__progress__.__info__")]
		private sealed class CopyingWorker : JobWorkerWithDetailsXmlFile<TestJobType, object>
		{
			public CopyingWorker(LockFile lockFile, TypedJobInfo<TestJobType> jobInfo) : base(lockFile, jobInfo)
			{
			}

			protected override Logger ClassLogger => LogManager.GetCurrentClassLogger();

			public void FlagExtractionDone() => DoFlagExtractionDone();

			/// <summary>
			/// Copies the job file unchanged into the target folder so the test can compare the
			/// bytes with those it wrote.
			/// </summary>
			protected override void DoExtract(string targetPath, FileStream sourceFile, IJobCommunicator jobCommunicator)
			{
				using (var target = File.Create(Path.Combine(targetPath, "payload.bin")))
					sourceFile.CopyTo(target);
			}
		}

		private sealed class TestJobDirectoryManager : JobDirectoryManagerBase
		{
			public TestJobDirectoryManager(string jobDirectory) : base(jobDirectory, typeof(TestJobType), typeof(CopyingWorker))
			{
			}
		}

		private readonly string jobDirectory = Path.Combine(Path.GetTempPath(), "JobDirectoryTests-" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			if (Directory.Exists(jobDirectory)) Directory.Delete(jobDirectory, true);
		}

		[Fact]
		public void JobFile_IsListedExtractedFlaggedAndReportsProgress()
		{
			var manager = new TestJobDirectoryManager(jobDirectory);
			// The part before the extension becomes the job ID and the extension becomes the job
			// type. readme.txt has no job-type extension, so it is not listed, and Single checks
			// this.
			File.WriteAllBytes(Path.Combine(jobDirectory, "CoPiSearch_case7_20240102T030405Z_PC1.Search"), new byte[] { 1, 2, 3 });
			File.WriteAllText(Path.Combine(jobDirectory, "readme.txt"), "no job");

			var job = manager.GetAllExistingJobs().Single();
			Assert.Equal("CoPiSearch_case7_20240102T030405Z_PC1", job.ID);
			Assert.Equal("Search", job.JobType);
			Assert.Equal(JobTypeKind.Working, job.JobTypeInfo.Kind);
			Assert.Equal("search job", job.JobTypeInfo.Description);
			// Before any worker has run, the extraction state and the progress are null rather
			// than false or empty.
			Assert.Null(job.ExtractionDone);
			Assert.Null(job.ReadProgressText());

			// While the disposable lock from TryGetLockedJob is held, LockStatusPeek reports it,
			// with a message that names this machine.
			using (var locked = manager.TryGetLockedJob(job))
			{
				Assert.True(job.LockStatusPeek.Locked);
				Assert.Contains(Environment.MachineName, job.LockStatusPeek.LockMessage);

				var worker = new CopyingWorker(locked, new TypedJobInfo<TestJobType>(job));
				// After Extract, ExtractionDone reads false until FlagExtractionDone sets it.
				worker.Extract(null);
				Assert.False(job.ExtractionDone);
				worker.FlagExtractionDone();
				worker.WriteProgressText("searching" + Environment.NewLine + "slot 4", 0.25);
			}

			// Disposing the lock releases it, and the flag, the extracted payload and the progress
			// text are all still readable afterwards. The progress timestamp must lie between the
			// progress start and now.
			Assert.False(job.LockStatusPeek.Locked);
			Assert.True(job.ExtractionDone);
			Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(job.RelatedDirectory.FullName, "payload.bin")));
			var progress = job.ReadProgressText();
			Assert.Equal("searching" + Environment.NewLine + "slot 4", progress.Text);
			Assert.Equal(0.25, progress.Percent);
			Assert.Equal(Environment.MachineName, progress.MachineName);
			Assert.InRange(progress.TimestampUtc, progress.ProgressStartUtc, DateTime.UtcNow);
		}

		[Fact]
		public void TryGetLockedJob_WhileLocked_GivesNullUntilReleased()
		{
			var manager = new TestJobDirectoryManager(jobDirectory);
			File.WriteAllBytes(Path.Combine(jobDirectory, "job.Search"), new byte[0]);
			var job = manager.GetAllExistingJobs().Single();

			// While the first lock is held, a second TryGetLockedJob returns null instead of
			// waiting; once that lock is disposed, the job can be locked again.
			using (manager.TryGetLockedJob(job))
				Assert.Null(manager.TryGetLockedJob(job));

			using (var again = manager.TryGetLockedJob(job))
				Assert.NotNull(again);
		}
	}
}
