/*
 * Base for writers that package files into a job. It derives unique job names from the given name,
 * the UTC creation time and the machine name. Create picks the server-based writer when a server
 * communicator is given, and otherwise an encrypting folder-connection writer. Subclasses supply
 * the copy and the target path.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using SolriNix.Common;
using SolriNix.Public.DoublePics.REST;
using Xceed.FileSystem;

namespace SolriNix.DoublePics.CS
{
	public abstract class JobWriter
	{
		protected JobWriter(string simpleJobName, MainJobType targetType, string jobPrefix = null)
		{
			SimpleJobName = simpleJobName;
			// Invalid file name characters become underscores and the timestamp string follows,
			// e.g. a/b becomes a_b_ plus the timestamp.
			JobIdent = FileSystemTools.ReplaceInvalidFileNameChars(simpleJobName, '_')
				+ "_"
				+ UtcTimeStamp.ToFilesystemSafeString(0);
			// A null prefix adds nothing, which gives TargetType_JobIdent_Machine; the machine
			// name is cleaned the same way.
			FullJobName = jobPrefix + targetType + "_" + JobIdent + "_" +
				FileSystemTools.ReplaceInvalidFileNameChars(Environment.MachineName, '_');
			TargetType = targetType;
		}

		/// <summary>
		/// Captured once when the writer is built, before the constructor body uses it, so all
		/// names share one timestamp.
		/// </summary>
		public DateTime UtcTimeStamp { get; } = DateTime.UtcNow;

		public string SimpleJobName { get; }

		public string JobIdent { get; }

		public MainJobType TargetType { get; }

		public string FullJobName { get; }

		public string FullJobNameWithExtension => FullJobName + "." + TargetType;

		/// <summary>
		/// A server communicator takes precedence over gfc. gfc may be null only when server is
		/// set, and folder jobs are always encrypted.
		/// </summary>
		public static JobWriter Create(GenericFolderConnection gfc, ServerCommunicator server,
			string simpleJobName, MainJobType targetType, string jobPrefix = null)
		{
			if (server != null)
				return new ServerConnectionJobWriter(server, simpleJobName, targetType, jobPrefix);
			if (gfc == null) throw new ArgumentNullException(nameof(gfc), "Cannot be null when server connection also is null!");
			return new GenericFolderConnectionJobWriter(gfc, simpleJobName, targetType, true, jobPrefix);
		}

		public abstract void CopyFilesToJob(ICollection<AbstractFile> files,
			CancellationToken cancellation, Action<string, double> progressHandler = null);

		/// <summary>
		/// Joins the subclass path with the final job file name, using the AlphaFS Path.
		/// </summary>
		public string BuildFullPathFileName()
		{
			return Path.Combine(BuildFullPath(), FullJobNameWithExtension);
		}

		protected abstract string BuildFullPath();
	}
}
