/*
 * A job directory: a folder in which every job is one file whose extension is its job type. A
 * subclass names the job type enum (whose JobTypeAttribute-marked members are the types) and the
 * worker class (whose JobWorkerWithDetailsXmlFileAttribute names the files kept per job). Files of
 * other extensions (lock files, anything else) are no jobs. Jobs are locked, deleted and cleaned up
 * here; while anyone listens to AnythingChanged, the folder and its subfolders are watched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolriNix.Common.JobDirectory
{
	public abstract class JobDirectoryManagerBase
	{
		private readonly DirectoryInfo directory;
		private readonly Dictionary<string, JobTypeAttribute> jobTypes;
		private readonly JobWorkerWithDetailsXmlFileAttribute fileNames;
		private readonly object watcherLock = new object();
		private FileSystemWatcher watcher;
		private FileSystemEventHandler anythingChanged;

		protected JobDirectoryManagerBase(string jobDirectory, Type jobTypeEnum, Type workerType)
		{
			directory = Directory.CreateDirectory(jobDirectory);
			jobTypes = JobTypeAttribute.ForEnum(jobTypeEnum).ToDictionary(t => t.Key, t => t.Value, StringComparer.OrdinalIgnoreCase);
			fileNames = JobWorkerWithDetailsXmlFileAttribute.Of(workerType);
		}

		/// <summary>
		/// Raised with this manager as sender for every change in the job directory or below.
		/// </summary>
		public event FileSystemEventHandler AnythingChanged
		{
			add
			{
				lock (watcherLock)
				{
					if (watcher == null)
					{
						watcher = new FileSystemWatcher(directory.FullName) { IncludeSubdirectories = true };
						watcher.Changed += OnWatcherEvent;
						watcher.Created += OnWatcherEvent;
						watcher.Deleted += OnWatcherEvent;
						watcher.Renamed += OnWatcherEvent;
						watcher.EnableRaisingEvents = true;
					}
					anythingChanged += value;
				}
			}
			remove
			{
				lock (watcherLock)
				{
					anythingChanged -= value;
					if (anythingChanged == null) DisposableHelpers.DisposeAndSetNull(ref watcher);
				}
			}
		}

		private void OnWatcherEvent(object sender, FileSystemEventArgs e)
		{
			anythingChanged?.Invoke(this, e);
		}

		public IEnumerable<JobInfo> GetAllExistingJobs()
		{
			directory.Refresh();
			return from file in directory.EnumerateFiles()
				   where jobTypes.ContainsKey(file.Extension.TrimStart('.'))
				   select new JobInfo(file, jobTypes, fileNames);
		}

		/// <summary>
		/// Returns null when the job is locked by someone else.
		/// </summary>
		public LockFile TryGetLockedJob(JobInfo job)
		{
			return LockFile.TryAcquire(job);
		}

		/// <summary>
		/// Removes the locked job's related directory and job file, then releases the lock.
		/// </summary>
		public void DeleteJob(ref LockFile locked)
		{
			var job = locked.Job;
			var relatedDirectory = job.RelatedDirectory;
			if (relatedDirectory.Exists) relatedDirectory.Delete(true);
			job.File.Delete();
			DisposableHelpers.DisposeAndSetNull(ref locked);
		}

		/// <summary>
		/// Deletes the done jobs that were last updated longer ago than the setup's minimum age;
		/// locked jobs are left alone.
		/// </summary>
		public void Cleanup(CleanupSetup setup)
		{
			var limitUtc = DateTime.UtcNow - setup.MinimumAge;
			foreach (var job in GetAllExistingJobs().Where(j => j.JobTypeInfo.Kind == JobTypeKind.Done && j.LastFileUpdateUtc < limitUtc).ToList())
			{
				var locked = TryGetLockedJob(job);
				if (locked != null) DeleteJob(ref locked);
			}
		}
	}

	public class CleanupSetup
	{
		public TimeSpan MinimumAge { get; set; } = TimeSpan.FromDays(7);
	}
}
