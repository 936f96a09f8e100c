/*
 * Turns the jobs held by a job directory manager into serializable status rows, one JobPartial per
 * job, and also builds standalone rows for status messages and for exceptions. EnumeratePartials
 * walks the manager's jobs lazily and skips incoming and database-update jobs. For each remaining
 * job it reads the progress text and, if the details file exists, the XML details through one
 * shared static serializer. The concrete details type decides how the identifier, source machine,
 * source database reference, text and tooltip are filled in. Lock, extraction and fail-file state
 * are copied straight from the job. SetParent attaches the owning JobInfo after a row is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using SolriNix.Common;
using SolriNix.Common.JobDirectory;
using SolriNix.DoublePics.Core;

namespace SolriNix.DoublePics.CS.JobStatus
{
    [DataContract(Namespace = "http://schemas.solrinix.de/doublepics", Name = "Part")]
    public class JobPartial
    {
        /// <summary>
        /// Prefix of the Source text of status rows; the enumerated rows put a space after it,
        /// CreateFakeStatus does not.
        /// </summary>
        internal const string StatusJobPrefix = "Status:";
        /// <summary>
        /// One instance shared by all enumerations; the types it can read are registered statically
        /// through PreregisterKnownJobDetailsTypes.
        /// </summary>
        static readonly AbstractObjectDataContractSerializer<JobDetailsBase> serializer = new AbstractObjectDataContractSerializer<JobDetailsBase>();
        /// <summary>
        /// Fallback when a job has no progress text, so the reads below never meet null; it is
        /// shared, so it is only read and never changed.
        /// </summary>
        static readonly JobProgressInfo nullProgressInfo = new JobProgressInfo();

        [DataMember]
        public string ID { get; private set; }

        [DataMember]
        public DateTime Timestamp { get; private set; }

        [DataMember]
        public MainJobType JobType { get; private set; }

        [DataMember]
        public string JobDescription { get; private set; }

        [DataMember]
        public JobTypeKind Kind { get; private set; }

        [DataMember(EmitDefaultValue = false)]
        public Guid? SourceDbGuid { get; private set; }
        [DataMember(EmitDefaultValue = false)]
        public string SourceDbRef { get; private set; }

        [DataMember(EmitDefaultValue = false)]
        public bool Locked { get; private set; }

        [DataMember]
        public string LockMessage { get; private set; }

        [DataMember(EmitDefaultValue = false)]
        public bool? ExtractionDone { get; private set; }

        [DataMember(EmitDefaultValue = false)]
        public bool FailInfoFileExists { get; private set; }

        [DataMember(EmitDefaultValue = false)]
        public string ProgressMachine { get; private set; }

        [DataMember(EmitDefaultValue = false)]
        public DateTime? ProgressStart { get; private set; }

        [DataMember(EmitDefaultValue = false)]
        public double? Percent { get; private set; }

        /// <summary>
        /// Not a data member, so it is recomputed from the current time on every read and not
        /// serialized.
        /// </summary>
        public DateTime? ExpectedProgressEnd
        {
            get
            {
                // Returns null without a start or with zero or no percent, which also keeps the
                // division below from dividing by zero.
                if (ProgressStart == null || Percent.GetValueOrDefault() == 0.0) return null;
                double timeWorked = (DateTime.Now - ProgressStart.Value).TotalHours;
                double proportionSoFar = Percent.Value;
                // Linear projection that treats Percent as a fraction of the whole: started 2
                // hours ago at 0.5 gives 4 hours total, so the end is start plus 4 hours.
                double timeTotal = timeWorked / proportionSoFar;
                return ProgressStart.Value.AddHours(timeTotal);
            }
        }

        [DataMember]
        public string Text { get; private set; }

        /// <summary>
        /// Derived from Kind and not serialized, like IsStatus below.
        /// </summary>
        public bool IsDone => Kind == JobTypeKind.Done;

        [DataMember(EmitDefaultValue = false)]
        public bool IsError { get; private set; }
        public bool IsStatus => Kind == JobTypeKind.Status;

        [DataMember(EmitDefaultValue = false)]
        public string ToolTip { get; private set; }

        /// <summary>
        /// Carries no DataMember attribute, so it is lost on serialization; it is set only through
        /// SetParent.
        /// </summary>
        public JobInfo Parent { get; private set; }

        internal string JobIdent { get; private set; }

        internal string Source { get; private set; }
        internal DateTimeOffset SourceDate { get; private set; }

        internal JobDetailsBase Details { get; private set; }


        /// <summary>
        /// Registers the types with the shared serializer's class; do this before EnumeratePartials
        /// reads details files of these types.
        /// </summary>
        public static void PreregisterKnownJobDetailsTypes(params Type[] wellKnownTypes)
        {
            AbstractObjectDataContractSerializer<JobDetailsBase>.RegisterKnowntypes(wellKnownTypes);
        }


        /// <summary>
        /// Uses the translated unpacking notice as the placeholder for jobs whose extraction is
        /// still pending.
        /// </summary>
        public static IEnumerable<JobPartial> EnumeratePartials(JobDirectoryManagerBase manager)
        {
            return EnumeratePartials(manager, Message.msgcUnpackingCompletionNotice.Translate());
        }

        /// <summary>
        /// Lazy iterator: a job's files are read only when its row is enumerated, and
        /// re-enumerating reads them again.
        /// </summary>
        public static IEnumerable<JobPartial> EnumeratePartials(JobDirectoryManagerBase manager, string waitingForUnzipMessage)
        {
            foreach (var job in manager.GetAllExistingJobs())
            {
                MainJobType mainJobType;
                // The parsed type is kept for the row and for the fallback identifier.
                switch (mainJobType = EnumExtensions.Parse<MainJobType>(job.JobType, true))
                {
                    case MainJobType.Incoming:
                    case MainJobType.DbUpdate:
                        continue;
                }

                JobProgressInfo prog = job.ReadProgressText() ?? nullProgressInfo;

                // Takes the later of the progress timestamp and the last file update; the
                // tick-built value has unspecified kind, which ToLocalTime below treats as UTC.
                DateTime lastChangedUtc = new DateTime(Math.Max(prog.TimestampUtc.Ticks, job.LastFileUpdateUtc.Ticks));

                JobDetailsBase details;
                if (job.DetailsFile.Exists)
                {
                    using (FileStream fs = job.DetailsFile.OpenRead())
                    using (XmlReader rd = XmlReader.Create(fs))
                    {
                        details = serializer.Read(rd);
                    }
                }
                else
                {
                    details = null;
                }

                // Missing details, or a name the helper maps to null, show "???".
                string machineName = details?.MachineName.NullIfEmpty(true) ?? "???";

                string jobIdent = null;
                string description = null;

                string text = prog.Text;
                // Without details the job file's creation time is used as the source date.
                DateTimeOffset searchDate = details?.CreationTimestamp ?? job.File.CreationTime;

                Guid? sourceDbGuid = null;
                string sourceDbRef = null;

                SearchJobDetails searchDetails = details as SearchJobDetails;
                SendBackJobDetails sendBackDetails = details as SendBackJobDetails;
                StatusJobDetails statusDetails = details as StatusJobDetails;
                IntegrationJobDetails integrationDetails = details as IntegrationJobDetails;

                if (integrationDetails != null)
                {
                    jobIdent = integrationDetails.JobIdentification;
                    description = integrationDetails.Description;

                    sourceDbGuid = integrationDetails.SourceDbGuid;

                    // Integration references start with "I:"; a missing root folder id becomes
                    // "I:*", id 42 becomes "I:42".
                    sourceDbRef = integrationDetails.RootFolderId == null ? "I:*" : "I:" + integrationDetails.RootFolderId;
                }
                else if (searchDetails != null)
                {
                    jobIdent = searchDetails.JobIdentification;

                    description = searchDetails.SpecialDetails?.ToString()
                                  ?? searchDetails.ResultAttachmentInstruction;

                    if (searchDetails.SpecialDetails is CockpitDetails cockpit)
                    {
                        sourceDbGuid = cockpit.DBGUID;

                        // Cockpit exports are referenced as "E:" plus the export id.
                        sourceDbRef = "E:" + cockpit.ExportId;
                    }
                }
                else if (sendBackDetails != null)
                {
                    // Send-back rows take identifier, machine and date from the search they
                    // answer, not from their own details.
                    jobIdent = sendBackDetails.Search.JobIdentification;
                    machineName = sendBackDetails.Search.MachineName;
                    searchDate = sendBackDetails.Search.CreationTimestamp;
                }
                else if (statusDetails != null)
                {
                    // For example machine SRV1 gives "Status: SRV1 [short date]"; the status
                    // message replaces the progress text.
                    machineName = $"{StatusJobPrefix} {machineName} [{statusDetails.CreationTimestamp:d}]";
                    jobIdent = statusDetails.StatusSubject;
                    text = statusDetails.StatusMessage;
                }
                else
                {
                    // Only an explicit false gives the bracketed waiting message; true or null
                    // give "???: " plus the job type, such as "???: Search".
                    jobIdent = job.ExtractionDone != false ? "???: " + mainJobType : "[" + waitingForUnzipMessage + "]";
                }

                yield return new JobPartial
                {
                    ID = job.ID,
                    JobType = mainJobType,
                    JobDescription = job.JobTypeInfo.Description,
                    Kind = job.JobTypeInfo.Kind,
                    IsError = job.JobTypeInfo.Kind == JobTypeKind.Failed ||
                              statusDetails != null && statusDetails.IsError,
                    SourceDbGuid = sourceDbGuid,
                    SourceDbRef = sourceDbRef,
                    Locked = job.LockStatusPeek.Locked,
                    LockMessage = job.LockStatusPeek.LockMessage.Trim('\r', '\n'),
                    ExtractionDone = job.ExtractionDone,
                    FailInfoFileExists = job.FailInfoFile.Exists,
                    Timestamp = lastChangedUtc.ToLocalTime(),
                    ProgressMachine = prog.MachineName,
                    ProgressStart =
                        prog.ProgressStartUtc == DateTime.MinValue ? (DateTime?) null : prog.ProgressStartUtc.ToLocalTime(),
                    Percent = prog.Percent,
                    Text = text,
                    ToolTip = description.NullIfEmpty(true) ?? details?.SoftwareName ?? "-/-",
                    Details = details,
                    JobIdent = jobIdent,
                    Source = machineName,
                    SourceDate = searchDate
                };
            }
        }

        /// <summary>
        /// Builds a status row without reading any job directory; progress, lock and details fields
        /// stay at their defaults.
        /// </summary>
        public static JobPartial CreateFakeStatus(string id, string jobIdent, string text)
        {
            return new JobPartial
            {
                ID = id,
                JobDescription = id + "-STATUS",
                JobIdent = jobIdent,
                JobType = MainJobType.Status,
                Kind = JobTypeKind.Status,
                Source = StatusJobPrefix + id,
                SourceDate = DateTimeOffset.Now,
                Text = text,
                Timestamp = DateTime.Now
            };
        }

        /// <summary>
        /// Builds a failed row from an exception: its type and source form the ID, its message goes
        /// to Text and its stack trace to LockMessage.
        /// </summary>
        internal static JobPartial CreateForException(Exception ex, string errorMessage)
        {
            return new JobPartial
            {
                ID = ex.GetType().Name + " @ " + ex.Source,
                JobType = MainJobType.Failed,
                JobDescription = errorMessage,
                Kind = JobTypeKind.Failed,
                IsError = true,
                LockMessage = ex.StackTrace,
                Text = ex.Message,
                Timestamp = DateTime.Now,
                JobIdent = "ERROR",
                Source = "Status:ERROR",
                SourceDate = DateTimeOffset.Now,
            };
        }

        /// <summary>
        /// Parent is assigned after construction because the factory methods above have no owning
        /// JobInfo.
        /// </summary>
        internal void SetParent(JobInfo parent)
        {
            Parent = parent;
        }
    }
}
