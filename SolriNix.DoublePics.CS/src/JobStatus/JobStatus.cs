/*
 * Models a job directory as a tree of machines, their jobs and each job's partial records.
 * CreateGroups groups JobPartial records first by source machine, then by job identity and source
 * date, and orders each level newest first. It then counts jobs per state and links each job and
 * partial back to its parent. Counters, parent links and expansion state are not data members, so
 * after a tree is deserialized ConnectParents has to be called on each machine entry to restore
 * them.
 */
using System.Linq;

namespace SolriNix.DoublePics.CS.JobStatus
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://schemas.solrinix.de/doublepics", Name = "JobDir")]
    public class JobDirInfo
    {
        [DataMember]
        public List<JobDirBySourceMachine> Jobs
        {
            get; set;
        }

        /// <summary>
        /// Left out of the XML when null, so a reader then gets a null dictionary rather than an
        /// empty one.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public Dictionary<string, Guid> MailPickup
        {
            get;
            set;
        }
    }

    [DataContract(Namespace = "http://schemas.solrinix.de/doublepics", Name = "ByMachine")]
    public class JobDirBySourceMachine
    {
        public JobDirBySourceMachine()
        {
        }

        /// <summary>
        /// Runs before the object initializer sets Source and IsSelf, so nothing here may depend on
        /// them; jobs are ordered newest first.
        /// </summary>
        private JobDirBySourceMachine(IEnumerable<JobPartial> partials)
        {

            var list = new List<JobInfo>(100);
            list.AddRange(JobInfo.CreateGroups(partials).OrderByDescending(ji => ji.NewestTimestamp));
            Jobs = list.ToArray();
            CalcCounters();
        }

        [DataMember]
        public string Source
        {
            get; private set;
        }

        public bool IsStatus
        {
            // True for a Source such as "Status:[x]"; any other source counts as a normal machine.
            get { return Source.StartsWith("Status:") && Source.EndsWith("]"); }
        }

        [DataMember(EmitDefaultValue = false)]
        public bool IsSelf
        {
            get; private set;
        }

        [DataMember]
        public JobInfo[] Jobs
        {
            get; private set;
        }

        public int DoneCount
        {
            get; private set;
        }

        public int ErrorCount
        {
            get; private set;
        }

        public int InProgressCount
        {
            get; private set;
        }

        public int PendingCount
        {
            get; private set;
        }

        private DateTime? newestTimestamp;

        public DateTime NewestTimestamp
        {
            get
            {
                // Computed once and cached, so jobs added later leave it unchanged. With no jobs,
                // Max over an empty nullable sequence is null, which maps to DateTime.MinValue and
                // is recomputed on the next read.
                return (newestTimestamp ?? (newestTimestamp = Jobs.Select(p => (DateTime?)p.NewestTimestamp).Max())) ?? DateTime.MinValue;
            }
        }

        public bool IsExpanded
        {
            get; set;
        }

        /// <summary>
        /// Wraps a single failure record as this machine's own group, marked as self and expanded,
        /// so an error can be shown in the same tree as real job listings.
        /// </summary>
        public static JobDirBySourceMachine CreateForException(Exception ex, string errorMessage)
        {
            var result = new JobDirBySourceMachine(new[] { JobPartial.CreateForException(ex, errorMessage) })
                       {
                           Source = Environment.MachineName,
                           IsSelf = true,
                           IsExpanded = true
                       };
            result.ConnectParents();
            return result;

        }

        public static JobDirBySourceMachine[] CreateGroups(IEnumerable<JobPartial> partials, string selfMachineName)
        {
            // The self machine sorts first because true orders above false when descending, and
            // the other machines follow by newest job. IsSelf ignores case, so "HOST1" matches
            // "host1".
            var array =
                partials
                    .GroupBy(x => x.Source)
                    .Select(
                            gs => new JobDirBySourceMachine(gs)
                            {
                                Source = gs.Key,
                                IsSelf = String.Equals(gs.Key, selfMachineName, StringComparison.OrdinalIgnoreCase)
                            })
                                .OrderByDescending(jdbsm => jdbsm.IsSelf)
                                .ThenByDescending(jdbsm => jdbsm.NewestTimestamp)
                                .ToArray();

            // Initialize reads IsSelf, which only the object initializer sets, so it runs here
            // after construction.
            foreach (var e in array)
            {
                e.Initialize();
            }

            return array;
        }

        /// <summary>
        /// Public so that a deserialized tree, whose counters are zero and whose parent links are
        /// empty, can be restored.
        /// </summary>
        public void ConnectParents()
        {
            CalcCounters();
            foreach (var j in Jobs)
            {
                j.SetParent(this);
            }
        }

        private void Initialize()
        {
            IsExpanded = IsSelf;
            ConnectParents();
        }

        private void CalcCounters()
        {
            int cntDone = 0, cntError = 0, cntInProgress = 0, cntPending = 0;

            // Each job counts in exactly one bucket, checked in this order: all partials done
            // means done, any error means failed, any locked partial means in progress, and the
            // rest are pending. For example, partials that are done, failed and locked count as
            // one failed job.
            foreach (var j in Jobs)
            {
                if (j.AllDone)
                {
                    cntDone++;
                }
                else if (j.Failed)
                {
                    cntError++;
                }
                else if (j.InProgress)
                {
                    cntInProgress++;
                }
                else
                {
                    cntPending++;
                }
            }

            DoneCount = cntDone;
            ErrorCount = cntError;
            InProgressCount = cntInProgress;
            PendingCount = cntPending;
        }
    }

    [DataContract(Namespace = "http://schemas.solrinix.de/doublepics", Name = "Job")]
    public class JobInfo
    {
        [DataMember]
        public string JobIdent { get; private set; }
        
        [DataMember]
        public DateTimeOffset StartDate { get; private set; }

        [DataMember]
        public JobPartial[] JobPartials { get; private set; }

        public bool InProgress
        {
            get { return JobPartials.Any(p => p.Locked); }
        }

        /// <summary>
        /// True for an empty partial list, but CreateGroups never builds a job without partials.
        /// </summary>
        public bool AllDone
        {
            get { return JobPartials.All(p => p.IsDone); }
        }
        
        public bool Failed
        {
            get { return JobPartials.Any(p => p.IsError); }
        }

        public JobDirBySourceMachine Parent { get; private set; }

        private DateTime? newestTimestamp;

        public DateTime NewestTimestamp
        {
            get
            {
                // Cached the same way as the machine's timestamp: an empty partial list gives
                // DateTime.MinValue.
                return (newestTimestamp ?? (newestTimestamp = JobPartials.Select(p => (DateTime?)p.Timestamp).Max())) ?? DateTime.MinValue;
            }
        }

        internal static IEnumerable<JobInfo> CreateGroups(IEnumerable<JobPartial> partials)
        {
            // Tuple keys compare by value, so partials with the same JobIdent but a different
            // SourceDate become separate jobs. The iterator is lazy and runs only when the caller
            // enumerates it.
            foreach (var gp in
                partials.GroupBy(x => Tuple.Create(x.JobIdent, x.SourceDate)))
            {
                yield return new JobInfo
                                 {
                                     JobIdent = gp.Key.Item1,
                                     StartDate = gp.Key.Item2,
                                     JobPartials = gp.OrderByDescending(p => p.Timestamp).ToArray()
                                 };
            }
        }

        internal void SetParent(JobDirBySourceMachine parent)
        {
            Parent = parent;
            // Completes the back-links from machine to job to partial.
            foreach (var jp in JobPartials)
            {
                jp.SetParent(this);
            }
        }
    }
}
