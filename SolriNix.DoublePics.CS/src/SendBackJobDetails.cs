/*
 * Reports a finished search back to where it came from. The counts, runtime, database info and
 * compare options travel as data members next to the original SearchJobDetails. The result file
 * set is the files named in FilesToZip plus a freshly serialized copy of the search details.
 * CopyResultsTo copies that set into a folder, and CreateResultAttachment packs it into a zip
 * archive and wraps it as a mail attachment. Both routes take the destination from
 * Search.ResultDirectoryName, so Search and FilesToZip must be set before either is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Runtime.Serialization;
using Xceed.FileSystem;
using Xceed.Zip;
using SolriNix.Common;
using SolriNix.Common.JobDirectory;
using SolriNix.DoublePics.CorePatterns;
using static System.IO.Path;
using Constants = SolriNix.DoublePics.Core.Constants;

namespace SolriNix.DoublePics.CS
{
    [DataContract(Namespace = Constants.ConnectNamespaceUri)]
    public class SendBackJobDetails : JobDetailsBase
    {
        public SendBackJobDetails(SearchJobDetails search, TimeSpan elapsed, int scanHitCount, int scanHitFileCount, 
            int repoHitCount, int totalHitCount, int totalFiles, int totalImageFiles, DatabaseInfo databaseInfo, SquarePatternCompareOptions compareOptions)
        {
            Search = search;
            SearchRuntime = elapsed;
            HitCount = scanHitCount;
            HitFileCount = scanHitFileCount;
            RepoHitCount = repoHitCount;
            TotalHitCount = totalHitCount;
            TotalFiles = totalFiles;
            TotalImageFiles = totalImageFiles;
            DatabaseInfo = databaseInfo;
            CompareOptions = compareOptions;
        }

        /// <summary>
        /// The counts are nullable, although this constructor always assigns a value; null can only
        /// arrive through deserialized data that lacks the member.
        /// </summary>
        [DataMember]
        public int? HitCount { get; private set; }

        [DataMember]
        public int? HitFileCount { get; private set; }

        [DataMember]
        public int? RepoHitCount { get; private set; }

        [DataMember]
        public int? TotalHitCount { get; private set; }

        [DataMember]
        public int? TotalFiles { get; private set; }

        [DataMember]
        public int? TotalImageFiles { get; private set; }

        [DataMember]
        public TimeSpan SearchRuntime { get; private set; }

        [DataMember]
        public DatabaseInfo DatabaseInfo { get; private set; }

        [DataMember]
        public SearchJobDetails Search { get; private set; }

        [DataMember]
        public SquarePatternCompareOptions CompareOptions { get; private set; }

        /// <summary>
        /// The names of the result files in the job's extraction directory
        /// that are copied together with the search details file.
        /// </summary>
        [DataMember]
        public string[] FilesToZip { get; set; }

        /// <summary>
        /// Copies the results of a search to the specified folder.
        /// A system file info file is refreshed or added.
        /// </summary>
        public AbstractFolder CopyResultsTo(AbstractFolder targetFolder, JobWorker job)
        {
            if (!targetFolder.Exists)
                targetFolder.Create();
            // A blank name or "." means no result folder: the method returns null after creating
            // targetFolder and copies nothing. A rooted path such as C:\Results is used directly
            // and targetFolder is ignored. A relative name like "out" becomes a subfolder of
            // targetFolder.
            var resultsFolder = string.IsNullOrWhiteSpace(Search.ResultDirectoryName)
                || Search.ResultDirectoryName == "."
                ? null
                : IsPathRooted(Search.ResultDirectoryName) ? (AbstractFolder)new DiskFolder(Search.ResultDirectoryName)
                : targetFolder.CreateFolder(Search.ResultDirectoryName);
            if (resultsFolder == null) return null;
            if (!resultsFolder.Exists)
                resultsFolder.Create();
            foreach (var @file in EnumerateResultFiles(job))
                @file.CopyTo(resultsFolder, true);
            // Invalid file name characters in the job identification are replaced by '_' to name
            // an empty marker file, e.g. "job:7" gives "job_7.info"; an existing file is
            // overwritten.
            var sysInfoFileName = FileSystemTools.ReplaceInvalidFileNameChars(Search.JobIdentification, '_');
            resultsFolder.CreateFile(sysInfoFileName + ".info", true);
            return resultsFolder;
        }

        public System.Net.Mail.Attachment CreateResultAttachment(JobWorker job)
        {
            // Any archive left from an earlier call is deleted, so the new archive starts empty
            // instead of merging old entries.
            var archiveFile = new DiskFile(job.GetExtractionDirFileName("ResultsArchive.zip"));
            if (archiveFile.Exists)
                archiveFile.Delete();

            var archive = new ZipArchive(archiveFile)
            {
                DefaultUnicodeUsagePolicy = UnicodeUsagePolicy.Never,
                DefaultTextEncoding = TextEncoding.OEM,
                AllowSpanning = false
            };
            archive.Comment = "DoublePics-CS result files";
            archive.DefaultCompressionMethod = Xceed.Compression.CompressionMethod.Deflated;
            archive.DefaultCompressionLevel = Xceed.Compression.CompressionLevel.Highest;
            archive.DefaultEncryptionMethod = EncryptionMethod.WinZipAes;

            // Entries are batched between BeginUpdate and EndUpdate. EndUpdate runs in finally, so
            // the batch is closed even when copying a file throws partway.
            archive.BeginUpdate();
            try
            {
                // Unlike CopyResultsTo, a blank, "." or rooted ResultDirectoryName puts the files
                // at the archive root; only a relative name creates a folder inside the archive.
                var resultsFolder = string.IsNullOrWhiteSpace(Search.ResultDirectoryName)
                    || Search.ResultDirectoryName == "."
                    || IsPathRooted(Search.ResultDirectoryName) ? (AbstractFolder)archive
                    : archive.CreateFolder(Search.ResultDirectoryName);
                var exportId = string.Empty;
                // For cockpit jobs every entry name gets the export id as a prefix, e.g. ExportId
                // 17 turns "Hits.xml" into "17_Hits.xml".
                if (Search.SpecialDetails is CockpitDetails cockpitDetails) exportId = cockpitDetails.ExportId + "_";
                foreach (var @file in EnumerateResultFiles(job))
                {
                    var zippedInfoCopy = (ZippedFile)resultsFolder.GetFile(exportId + @file.Name);
                    @file.CopyTo(zippedInfoCopy, true);
                    zippedInfoCopy.Comment = @file.FullName; //stores the original path
                }
            }
            finally
            {
                archive.EndUpdate();
            }

            System.Net.Mail.Attachment result = null;
            try
            {
                // The attachment refers to the archive on disk by its path. The content type name
                // is fixed, and the disposition file name is the archive's own file name.
                result = new Attachment(archiveFile.FullName, new System.Net.Mime.ContentType("application/zip") { Name = "DoublePics results" });
                result.ContentDisposition.FileName = archiveFile.Name;
            }
            catch
            {
                result.DisposeExplicitly();
                throw;
            }
            return result;

        }

        /// <summary>
        /// Each call serializes Search into a new in-memory SearchDetails.xml, so the copy reflects
        /// the current state. The disk files are built lazily from FilesToZip, and a null
        /// FilesToZip throws when Select is called.
        /// </summary>
        private IEnumerable<AbstractFile> EnumerateResultFiles(JobWorker job)
        {
            var detailsMemFile = new MemoryFile { Name = SearchJobDetails.SearchDetailsFileName };
            detailsMemFile.Create(); //before writing!
            using (var detailsMemFileStream = detailsMemFile.OpenWrite(true))
                JobWorkerWithDetailsXmlFile<MainJobType, JobDetailsBase>.WriteDetails(Search, detailsMemFileStream);

            return ((IEnumerable<AbstractFile>)FilesToZip.Select(fileName => new DiskFile(job.GetExtractionDirFileName(fileName)))).ConcatItem(detailsMemFile, true);
        }

    }
}
