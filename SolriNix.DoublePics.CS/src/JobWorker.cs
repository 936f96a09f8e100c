/*
 * Handles one incoming job. It unzips the encrypted job archive into the extraction directory and
 * reports progress and cancellation through an IJobCommunicator. It also exposes the base class's
 * completion and failure flags publicly. The attribute passes file names to the base class, one of
 * them JobDetails.xml.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Mail;
using System.Net.Mime;
using System.Reflection;
using System.Threading;
using SolriNix.Common;
using SolriNix.Common.JobDirectory;
using NLog;
using Xceed.FileSystem;
using Xceed.Zip;
using FileSystemEventArgs = Xceed.FileSystem.FileSystemEventArgs;

namespace SolriNix.DoublePics.CS
{
	[JobWorkerWithDetailsXmlFile("unzip-complete.doublepics-jobstatus", JobDetailsFileName, "__progress__.__info__")]
	public sealed class JobWorker : JobWorkerWithDetailsXmlFile<MainJobType, JobDetailsBase>
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		public JobWorker(LockFile lockFile, TypedJobInfo<MainJobType> jobInfo) : base(lockFile, jobInfo)
		{
		}

		protected override Logger ClassLogger => logger;

		public const string JobDetailsFileName = "JobDetails.xml";

		/// <summary>
		/// Public wrappers, so callers can mark extraction done or failed through the protected
		/// base operations.
		/// </summary>
		public void FlagExtractionDone()
		{
			DoFlagExtractionDone();
		}

		public void SetFailed(Exception ex)
		{
			DoSetFailed(ex);
		}

		/// <summary>
		/// The Conditional attribute removes calls from non-DEBUG builds. In debug builds, the
		/// job's details XML from the extraction directory is attached to the mail and dated with
		/// the job's creation time.
		/// </summary>
		[Conditional("DEBUG")]
		public void AddDebugAttachment(MailMessage message, SearchJobDetails details)
		{
			var detailAttachment = new Attachment(GetExtractionDirFileName(JobDetailsFileName),
				new ContentType("text/xml") {Name = "Debug-Details"});
			detailAttachment.ContentDisposition.CreationDate = details.CreationTimestamp.UtcDateTime;
			detailAttachment.ContentDisposition.FileName = JobDetailsFileName;
			message.Attachments.Add(detailAttachment);
		}

		/// <summary>
		/// Opens the received stream as a zip and decrypts it with the shared interchange password.
		/// All entries, including subfolders, are copied into targetPath and replace existing
		/// files. A missing source only logs an error and returns without extracting.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		protected override void DoExtract(string targetPath, FileStream sourceFile, IJobCommunicator jobCommunicator)
		{
			logger.Info("Extracting to {0}", targetPath);

			var zipFile = new StreamFile(sourceFile);
			if (!zipFile.Exists)
			{
				logger.Error("The specified zip file does not exist.");
				return;
			}

			var archive = new ZipArchive(zipFile) {
				DefaultDecryptionPassword = ClientServerSettings.Singleton.InterchangeZipPassword
			};

			var dir = new DiskFolder(targetPath);
			var evs = new FileSystemEvents();
			var sw = Stopwatch.StartNew();
			// Runs on every item and byte event. A pause or cancel request throws
			// OperationCanceledException to stop the copy, and item events update the substatus at
			// most every 3 seconds.
			Action<object, FileSystemEventArgs> linkJobCommunicator = (sender, args) =>
			{
				if (jobCommunicator.WaitIfPausedReturnCancellationRequested(false))
				{
					logger.Warn("aborting unzip progress");
					throw new OperationCanceledException(jobCommunicator.CancellationToken);
				}
				var pa = args as ItemProgressionEventArgs;
				if (pa != null)
				{
					logger.Trace("extracting: {0}", pa.TargetItem.FullName);
					if (sw.ElapsedMilliseconds > 3000) // 3s
					{
						// Example: 250 of 1,000 items processed gives fraction 0.25 and the text
						// UnZip: 250 / 1,000, with digit grouping set by the culture.
						double total = pa.AllItems.Total;
						jobCommunicator.SetSubstatus(pa.AllItems.Processed / total,
							"UnZip: {0:n0} / {1:n0}", pa.AllItems.Processed, pa.AllItems.Total);
						sw.Restart();
					}
				}
			};
			evs.ItemProgression += linkJobCommunicator.Invoke;
			evs.ByteProgression += linkJobCommunicator.Invoke;

			jobCommunicator.SetSubstatus("unzipping...", null);
			try
			{
				// The worker itself is passed as user data for the events.
				archive.CopyFilesTo(evs, this, dir, true, true);
			}
			catch (TargetInvocationException ex)
			{
				// The handler's cancellation exception arrives wrapped in
				// TargetInvocationException. It is swallowed so a cancelled unzip returns
				// normally, while other errors are rethrown.
				if (ex.InnerException is OperationCanceledException) return;
				throw;
			}
			finally
			{
				// Runs on success, cancellation and failure alike.
				jobCommunicator.SetSubstatus("unzipped", null);
			}
		}
	}
}
