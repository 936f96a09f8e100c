/*
 * Exclusive access to one job across processes. The lock is a file named after the job's ID in the
 * job directory, held open for writing while others may only read it; it holds a message saying
 * who locked the job and when. Closing the lock deletes the file. A lock file that exists but is
 * not held open (left behind by a crashed process) does not lock the job.
 */
using System;
using System.IO;
using System.Text;

namespace SolriNix.Common.JobDirectory
{
	public sealed class LockFile : IDisposable
	{
		private FileStream stream;

		private LockFile(JobInfo job, FileStream stream)
		{
			Job = job;
			this.stream = stream;
		}

		internal JobInfo Job { get; }

		/// <summary>
		/// Returns null when another holder has the job locked.
		/// </summary>
		internal static LockFile TryAcquire(JobInfo job)
		{
			FileStream stream;
			try
			{
				stream = new FileStream(job.LockFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.DeleteOnClose);
			}
			catch (IOException)
			{
				return null;
			}
			catch (UnauthorizedAccessException)
			{
				return null;
			}

			var message = Encoding.UTF8.GetBytes($"Locked by {Environment.UserName} on {Environment.MachineName} (process {System.Diagnostics.Process.GetCurrentProcess().Id}) at {DateTime.UtcNow:u}");
			stream.SetLength(0);
			stream.Write(message, 0, message.Length);
			stream.Flush(true);
			return new LockFile(job, stream);
		}

		internal static LockStatus Peek(string lockFileName)
		{
			if (!File.Exists(lockFileName)) return LockStatus.NotLocked;
			try
			{
				// The holder lets others only read, so opening for writing works only when nobody holds it.
				using (new FileStream(lockFileName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
					return LockStatus.NotLocked;
			}
			catch (FileNotFoundException)
			{
				return LockStatus.NotLocked;
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}

			try
			{
				using (var reader = new StreamReader(new FileStream(lockFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
					return new LockStatus(true, reader.ReadToEnd());
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				return new LockStatus(true, ex.Message);
			}
		}

		/// <summary>
		/// Renames the locked job's file to the given type extension; the job keeps its ID.
		/// </summary>
		public void ChangeJobType(string newJobType)
		{
			Job.File.MoveTo(Path.Combine(Job.File.DirectoryName, Job.ID + "." + newJobType));
		}

		public void Dispose()
		{
			DisposableHelpers.DisposeAndSetNull(ref stream);
		}
	}

	public sealed class LockStatus
	{
		internal static readonly LockStatus NotLocked = new LockStatus(false, string.Empty);

		internal LockStatus(bool locked, string lockMessage)
		{
			Locked = locked;
			LockMessage = lockMessage;
		}

		public bool Locked { get; }

		public string LockMessage { get; }
	}
}
