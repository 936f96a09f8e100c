/*
 * Creates a job on a remote server by uploading its files through the ServerCommunicator in three
 * phases. First an empty stream named "*" must get the answer Accepted. Then every file must get
 * OK, and a final empty upload named "*." plus the target type must get Created. Any other status
 * code throws InvalidOperationException and stops the sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xceed.FileSystem;
using NLog;
using SolriNix.Basal;
using SolriNix.Public.REST;
using SolriNix.Public.DoublePics.REST;
using Net = System.Net;

namespace SolriNix.DoublePics.CS
{
    /// <summary>
    /// Connects to a server via REST to directly create a job there.
    /// </summary>
    public sealed class ServerConnectionJobWriter : JobWriter
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly ServerCommunicator communicator;

        public ServerConnectionJobWriter(ServerCommunicator communicator, string simpleJobName, MainJobType targetType, string jobPrefix = null)
            : base(simpleJobName, targetType, jobPrefix)
        {
            this.communicator = communicator;
        }

        public override void CopyFilesToJob(ICollection<AbstractFile> files, CancellationToken cancellation, Action<string, double> progressHandler = null)
        {
            var emptyStream = new MemoryStream(Array.Empty<byte>(), writable: false);
            {
                var statusCode = communicator.UploadJobFile(this.FullJobName, emptyStream, "*");
                if (statusCode != Net.HttpStatusCode.Accepted) throw new InvalidOperationException($"Expected statuscode 'Accepted' but got '{statusCode}'!");
            }

            // Progress is reported before each file as the share of bytes already sent, then as 1
            // after the last file. For example, files of 100 and 300 bytes report 0, then 0.25,
            // then 1.
            var totalSize = files.Sum(file => file.Size);
            var totalTransferred = 0L;
            foreach (var file in files)
            {
                // Cancellation is checked only between files; cancelling leaves the job without
                // the final upload.
                cancellation.ThrowIfCancellationRequested();
                progressHandler?.Invoke(file.Name, totalSize == 0 ? 0 : (double)totalTransferred / totalSize);
                using (var inStream = file.OpenRead())
                {
                    var statusCode = communicator.UploadJobFile(this.FullJobName, inStream, file.Name);
                    if (statusCode != Net.HttpStatusCode.OK) throw new InvalidOperationException($"Expected statuscode 'OK' but got '{statusCode}'!");
                }
                totalTransferred += file.Size;
            }
            progressHandler?.Invoke(FullJobNameWithExtension, 1);

            //final block: all files are uploaded, so the schedule command can be placed
            {
                var statusCode = communicator.UploadJobFile(this.FullJobName, emptyStream, "*." + TargetType);
                if (statusCode != Net.HttpStatusCode.Created) throw new InvalidOperationException($"Expected statuscode 'Created' but got '{statusCode}'!");
            }

        }

        /// <summary>
        /// The full path is only a label: "REST-" followed by the server's host name, in square
        /// brackets.
        /// </summary>
        protected override string BuildFullPath()
        {
            return $"[REST-{communicator.BaseUri.Host}]";
        }
    }
}
