/*
 * Base of a worker for one locked job. The subclass's JobWorkerWithDetailsXmlFileAttribute names
 * the files kept in the job's extraction directory (the related directory): the extraction marker,
 * the details XML and the progress text. Extract opens the job file and lets the subclass unpack
 * it; the subclass flags the extraction done or the job failed. A failed job records its type and
 * the exception in FailInfo.xml and is renamed to the first failed type of the job type enum.
 * Details are DataContract XML wrapped in an AbstractObjectDataContractSerializer holder.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NLog;

namespace SolriNix.Common.JobDirectory
{
	public abstract class JobWorkerWithDetailsXmlFile<TJobType, TDetails>
		where TJobType : struct, Enum
		where TDetails : class
	{
		private static readonly AbstractObjectDataContractSerializer<TDetails> serializer = new AbstractObjectDataContractSerializer<TDetails>();

		private static readonly string failedJobType = JobTypeAttribute.ForEnum(typeof(TJobType))
			.FirstOrDefault(t => t.Value.Kind == JobTypeKind.Failed || t.Value.Kind == JobTypeKind.FinalOutcomeFailure).Key;

		private readonly LockFile lockFile;
		private readonly TypedJobInfo<TJobType> jobInfo;
		private readonly JobWorkerWithDetailsXmlFileAttribute fileNames;
		private DateTime progressStartUtc;

		protected JobWorkerWithDetailsXmlFile(LockFile lockFile, TypedJobInfo<TJobType> jobInfo)
		{
			this.lockFile = lockFile;
			this.jobInfo = jobInfo;
			fileNames = JobWorkerWithDetailsXmlFileAttribute.Of(GetType());
		}

		protected abstract Logger ClassLogger { get; }

		public static void WriteDetails(TDetails details, Stream stream)
		{
			serializer.Write(stream, details);
		}

		public static TDetails GetDetails(Stream xml)
		{
			return serializer.Read(xml);
		}

		public string GetExtractionDirFileName(string fileName)
		{
			return Path.Combine(jobInfo.RelatedDirectory.FullName, fileName);
		}

		/// <summary>
		/// Creates the extraction directory and hands the opened job file to DoExtract.
		/// </summary>
		public void Extract(IJobCommunicator jobCommunicator)
		{
			var target = jobInfo.RelatedDirectory;
			target.Create();
			ClassLogger.Debug("Extracting job {0} ({1})", jobInfo.ID, jobInfo.Type);
			using (var source = jobInfo.File.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
				DoExtract(target.FullName, source, jobCommunicator);
		}

		protected abstract void DoExtract(string targetPath, FileStream sourceFile, IJobCommunicator jobCommunicator);

		/// <summary>
		/// Writes the job's progress file; the first call of this worker marks the progress start.
		/// </summary>
		public void WriteProgressText(string text, double? percent)
		{
			if (progressStartUtc == default(DateTime)) progressStartUtc = DateTime.UtcNow;
			jobInfo.RelatedDirectory.Create();
			JobProgressInfo.Write(new FileInfo(GetExtractionDirFileName(fileNames.ProgressFile)), progressStartUtc, text, percent);
		}

		protected void DoFlagExtractionDone()
		{
			File.WriteAllText(GetExtractionDirFileName(fileNames.ExtractionDoneFile), DateTime.UtcNow.ToString("o"));
		}

		protected void DoSetFailed(Exception ex)
		{
			ClassLogger.Error(ex, "Job {0} failed", jobInfo.ID);
			jobInfo.RelatedDirectory.Create();
			new XDocument(new XElement("FailInfo",
				new XAttribute("currentJobType", jobInfo.Type),
				new XAttribute("machineName", Environment.MachineName),
				new XAttribute("timestampUtc", DateTime.UtcNow),
				ex.ToString())).Save(GetExtractionDirFileName(JobInfo.FailInfoFileName));
			if (failedJobType != null) lockFile.ChangeJobType(failedJobType);
		}
	}
}
