/*
 * One job of a job directory, read from its job file. The file's extension is the job type and
 * its name without extension the job's ID, which stays when the job changes type. Beside the job
 * file live the job's related directory (named after the ID; the job is extracted into it and it
 * holds the extraction marker, details, progress and fail info files) and its lock file. Every
 * value is read from the disk when asked for, so the info follows renames made through the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SolriNix.Common.JobDirectory
{
	public class JobInfo
	{
		internal const string FailInfoFileName = "FailInfo.xml";

		private readonly IReadOnlyDictionary<string, JobTypeAttribute> jobTypes;

		internal JobInfo(FileInfo file, IReadOnlyDictionary<string, JobTypeAttribute> jobTypes, JobWorkerWithDetailsXmlFileAttribute fileNames)
		{
			File = file;
			this.jobTypes = jobTypes;
			FileNames = fileNames;
		}

		protected JobInfo(JobInfo source) : this(source.File, source.jobTypes, source.FileNames)
		{
		}

		internal JobWorkerWithDetailsXmlFileAttribute FileNames { get; }

		public FileInfo File { get; }

		public string ID => Path.GetFileNameWithoutExtension(File.Name);

		public string JobType => File.Extension.TrimStart('.');

		/// <summary>
		/// Null when the job's extension is no type of the directory's job type enum.
		/// </summary>
		public JobTypeAttribute JobTypeInfo => jobTypes.TryGetValue(JobType, out var info) ? info : null;

		public DirectoryInfo RelatedDirectory => new DirectoryInfo(Path.Combine(File.DirectoryName, ID));

		public FileInfo DetailsFile => GetRelatedFile(FileNames.DetailsFile);

		public FileInfo FailInfoFile => GetRelatedFile(FailInfoFileName);

		public FileInfo ProgressFile => GetRelatedFile(FileNames.ProgressFile);

		/// <summary>
		/// The later of the job file's and the related directory's last write.
		/// </summary>
		public DateTime LastFileUpdateUtc
		{
			get
			{
				File.Refresh();
				var directory = RelatedDirectory;
				return directory.Exists && directory.LastWriteTimeUtc > File.LastWriteTimeUtc ? directory.LastWriteTimeUtc : File.LastWriteTimeUtc;
			}
		}

		/// <summary>
		/// Null while the job has no related directory yet, false while it is being extracted, true
		/// once the extraction marker is written.
		/// </summary>
		public bool? ExtractionDone => RelatedDirectory.Exists ? GetRelatedFile(FileNames.ExtractionDoneFile).Exists : (bool?)null;

		internal string LockFileName => Path.Combine(File.DirectoryName, ID + ".lock");

		public LockStatus LockStatusPeek => LockFile.Peek(LockFileName);

		/// <summary>
		/// Null when no progress was written yet.
		/// </summary>
		public JobProgressInfo ReadProgressText()
		{
			var progressFile = ProgressFile;
			return progressFile.Exists ? JobProgressInfo.Read(progressFile) : null;
		}

		internal FileInfo GetRelatedFile(string name) => new FileInfo(Path.Combine(File.DirectoryName, ID, name));
	}
}
