/*
 * Packs a search's database files and job-settings files into a job through a JobWriter, and
 * builds the in-memory JobDetails.xml that describes the job. CreateSearchJobDetailsFile fills in
 * the search settings, supplying default compare options when none are given, and hands the
 * details to CreateJobDetailsFile. The file it returns can be passed as one of the jobDetailsFiles
 * to CreateJobZipFromDatabase, which copies them together with the database files and then deletes
 * the database files.
 */
using System.Diagnostics;

namespace SolriNix.DoublePics.CS
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Mail;
    using System.Threading;

    using SolriNix.Common.JobDirectory;
    using SolriNix.DoublePics.CorePatterns;
    using SolriNix.Public.DoublePics.REST.Types;

    using NLog;

    using Xceed.FileSystem;

    using Path = Alphaleonis.Win32.Filesystem.Path;

    public static class ZipTools
    {
        #region Public Methods

        public static void CreateJobZipFromDatabase(JobWriter jobWriter, string baseFilename, CancellationToken cancellation, bool forceDeletion = false, Action<string, double> progressHandler = null, params AbstractFile[] jobDetailsFiles)
        {
            // A cancelled token returns before anything is copied or deleted.
            if (cancellation.IsCancellationRequested)
            {
                return;
            }

            if (jobDetailsFiles == null)
            {
                jobDetailsFiles = Array.Empty<AbstractFile>();
            }

            var justFilename = Path.GetFileNameWithoutExtension(baseFilename);
            var tmpFolder = new DiskFolder(Path.GetDirectoryName(baseFilename));
            int retryCount = 1;
            // Files named after the base name with a .sqlite- suffix are the database's side
            // files; the loop forces finalizers to run so open handles get released, then checks
            // again. retryCount starts at 1, so after the message for retry 10 it becomes 11 and a
            // TimeoutException is thrown without a further check.
            while (tmpFolder.GetFiles(false, justFilename + "*.sqlite-*").Any())
            {
                logger.Info("wait for -shm/-wal ({0} of 10 retries)", retryCount++);
                GC.Collect();
                GC.WaitForPendingFinalizers();

                if (retryCount > 10)
                {
                    throw new TimeoutException("Lock problem on -shm or -wal file!");
                }
            }

            // Takes every file in the folder whose name starts with the base name, so the database
            // and anything sharing its prefix go into the job.
            var dbFiles = tmpFolder.GetFiles(false, justFilename + "*.*");

            var dbAndFolder = new List<AbstractFile>(dbFiles.Length + jobDetailsFiles.Length);
            // Job detail files come first in the copy list, ahead of the database files.
            dbAndFolder.AddRange(jobDetailsFiles);
            dbAndFolder.AddRange(dbFiles);
        
            // Create job from DB and Folder
            jobWriter.CopyFilesToJob(dbAndFolder, cancellation, progressHandler);

            foreach (var dbFile in dbFiles)
            {
                // Only database files are deleted, and only after the copy; with a debugger
                // attached they are kept unless forceDeletion is set.
                if (!Debugger.IsAttached || forceDeletion)
                {
                    logger.Debug("deleting: {0}", dbFile);
                    dbFile.Delete();
                }
            }
        }

        public static AbstractFile CreateSearchJobDetailsFile(
            string jobIdentification, string originalSourceDirectory, string returnEmail, string resultDirectoryName, SpecialResultTransform specialResultTransform, SquarePatternCompareOptions compareOptions = null, Action<SearchJobDetails> configurator = null)
        {
            // new MailAddress throws FormatException for a malformed returnEmail, before any file
            // is created.
            var details = new SearchJobDetails(originalSourceDirectory, new MailAddress(returnEmail), jobIdentification, resultDirectoryName, specialResultTransform);

            if (compareOptions == null)
            {
                compareOptions = new SquarePatternCompareOptions
                {
                    TotalTolerance = 55080,
                    ColorTolerance = 4 * 4,
                    ErrorTolerance = 5,
                    Orientations = ImageOrientation.All,
                };
            }

            details.AddSearchOptions(compareOptions, true);

            // The configurator runs last, after the search options are added, so it can adjust the
            // finished details.
            configurator?.Invoke(details);

            return CreateJobDetailsFile(details);
        }

        public static AbstractFile CreateJobDetailsFile(JobDetailsBase details)
        {
            // The file exists only in memory under the fixed name JobDetails.xml. Create must come
            // before OpenWrite, and the stream is closed before the file is returned so the
            // written details are complete.
            var file = new MemoryFile { Name = "JobDetails.xml" };
            file.Create();
            using (var stream = file.OpenWrite(false))
            {
                JobWorkerWithDetailsXmlFile<MainJobType, JobDetailsBase>.WriteDetails(details, stream);
            }

            return file;
        }

        #endregion

        #region Other Methods and Functions

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #endregion
    }
}
