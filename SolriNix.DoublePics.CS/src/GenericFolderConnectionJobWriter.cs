/*
 * Writes a job by copying files into a zip archive, or into a plain folder, on the target
 * described by a GenericFolderConnection. The archive is first built under the job name with an
 * Incoming extension. It is renamed to its final name only after every file is copied, so the
 * share never shows a half-written job under the final name. If the target is a disk folder that
 * contains a .manifest file, files are copied unencrypted into a subfolder named after the job
 * instead. Any failure or cancellation deletes what was created and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Zip;
using NLog;
using AlreadyExistsException = Alphaleonis.Win32.Filesystem.AlreadyExistsException;

namespace SolriNix.DoublePics.CS
{
	public sealed class GenericFolderConnectionJobWriter : JobWriter
	{
		private readonly GenericFolderConnection gfc;
		private readonly bool encrypt;

		/// <summary>
		/// Read when the archive is created, so it must be set before CopyFilesToJob.
		/// </summary>
		public CompressionMethod CompressionMethod { get; set; } = CompressionMethod.Deflated64;

		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		public GenericFolderConnectionJobWriter(GenericFolderConnection gfc,
			string simpleJobName, MainJobType targetType, bool encrypt,
			string jobPrefix = null)
			: base(simpleJobName, targetType, jobPrefix)
		{
			this.gfc = gfc;
			this.encrypt = encrypt;
		}

		public override void CopyFilesToJob(ICollection<AbstractFile> files, CancellationToken cancellation,
			Action<string, double> progressHandler = null)
		{
			AbstractFolder server;

			using (gfc.OpenConnection(out server))
			{
				// Manifest mode applies only to disk folders; FTP targets always get a zip
				// archive.
				bool usesManifest = server is DiskFolder && server.GetFile(".manifest").Exists;

				// Both the final and the temporary name must be free, so an existing file is never
				// overwritten. Two writers with the same full job name fail here instead of mixing
				// their output.
				if (server.GetFile(FullJobNameWithExtension).Exists)
				{
					throw new AlreadyExistsException("Final target job file already exists: " +
						FullJobNameWithExtension);
				}
				var target = server.GetFile(FullJobName + "." + MainJobType.Incoming);
				if (target.Exists)
				{
					throw new AlreadyExistsException("Temporary target job file already exists: " +
						target.FullName);
				}

				// The empty temporary file is created before the try block, so the catch can
				// always delete it.
				target.Create();

				AbstractFolder decryptedOutput = null;
				try
				{
					var archive = new ZipArchive(target)
					{
						AllowSpanning = false,
						Comment = FullJobName + " [" + CompressionMethod + "]",
						DefaultCompressionLevel = CompressionLevel.Lowest,
						DefaultCompressionMethod = CompressionMethod,
						DefaultTextEncoding = TextEncoding.Default,
						DefaultUnicodeUsagePolicy = UnicodeUsagePolicy.Never
					};
					// AES-256 with the shared interchange password is set only for archive output;
					// in manifest mode files are written as plain files.
					if (encrypt && !usesManifest) {
						archive.DefaultEncryptionMethod = EncryptionMethod.WinZipAes;
						archive.DefaultEncryptionPassword = ClientServerSettings.Singleton.InterchangeZipPassword;
						archive.DefaultEncryptionStrength = 256;
					}

					if (usesManifest)
					{
						decryptedOutput = server.GetFolder(Path.GetFileNameWithoutExtension(FullJobName));
						if (!decryptedOutput.Exists) decryptedOutput.Create();
					}
					else
					{
						decryptedOutput = archive;
					}

					// Copying files
					long totalSize = files.Sum(file => file.Size), doneSize = 0L;
					// Progress is the share of bytes copied. Example: with files of 30 and 70
					// bytes, the handler gets 0.3 when the first file is reported and 1.0 for the
					// second.
					var events = new FileSystemEvents();
					// Cancellation is checked on every byte progress event, so a large file can be
					// stopped partway through, not only between files.
					events.ByteProgression += (s, a) => cancellation.ThrowIfCancellationRequested();
					events.ItemProgression += (object sender, ItemProgressionEventArgs args) =>
					{
						// Only events with a processed count of zero add to doneSize, so each
						// file's size is counted once per CopyTo call.
						if (args.AllItems.Processed == 0)
						{
							var file = (AbstractFile) args.CurrentItem;
							doneSize += file.Size;
							logger.Trace("ItemProgression-{0}: {1}", args.UserData,
								new { doneSize, files, file.Name});
							progressHandler?.Invoke(file.Name, totalSize == 0 ? 0 : doneSize / ((double) totalSize));
						}
					};

					// When the output supports batch updates, the copies are grouped between
					// BeginUpdate and EndUpdate; otherwise each copy writes directly.
					var batch = decryptedOutput as IBatchUpdateable;
					batch?.BeginUpdate(events, "BeginUpdate");
					try
					{
						foreach (var file in files)
						{
							cancellation.ThrowIfCancellationRequested();
							file.CopyTo(events, "CopyTo", decryptedOutput, false);
						}
					}
					finally
					{
						batch?.EndUpdate(events, "EndUpdate");
						// Runs even on failure, so the handler always receives a final 1.0 for the
						// job.
						progressHandler?.Invoke(FullJobNameWithExtension, 1);
					}

					// Renaming is the last step, so the job appears under its final extension only
					// after a successful copy.
					target.Name = FullJobNameWithExtension;
				}
				catch
				{
					// Removes the temporary file and, in manifest mode, the partly filled job
					// subfolder before rethrowing.
					target.Delete();
					if (usesManifest)
						decryptedOutput?.Delete();
					throw;
				}
			}
		}

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		protected override string BuildFullPath()
		{
			return gfc.ToString();
		}
	}
}
