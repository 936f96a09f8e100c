/*
 * Lists the jobs of a job directory for the UI and keeps that list in step with the disk. A full
 * read is taken when a manager is attached, and again on directory change events and on every
 * timer tick. Each read is merged into one observable list on the UI thread. The per-job view
 * models share two caches kept here: one for parsed file contents and one for folder sizes.
 * Deletion and cleanup pass straight to the wrapped manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;

using SolriNix.Common;
using SolriNix.Common.JobDirectory;

using JetBrains.Annotations;

using NLog;

namespace SolriNix.WPF.Controls
{
    /// <summary>
    /// Presents the jobs of a job directory and keeps the list up to date.
    /// </summary>
    [Obfuscation]
    internal class JobDirectoryManagerViewModel : GenericObjectWrapper<JobDirectoryManagerBase>
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Settings handed as they are to the manager's Cleanup call in CleanupJobs.
        /// </summary>
        [UsedImplicitly]
        public CleanupSetup CleanupSetup { get; } = new CleanupSetup();

        /// <summary>
        /// Drives the periodic reload; its Dispatcher is also the thread that ApplyJobListChanges
        /// is marshalled to from change events.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();

        /// <summary>
        /// Entries of the observable list, kept for as long as a job exists. A refresh swaps the
        /// wrapped JobInfo in place instead of replacing the entry, and IsValidDeletionList accepts
        /// only these entries.
        /// </summary>
        [Obfuscation]
        private sealed class LightweightJobInfoHolder : GenericObjectWrapper<JobInfo>
        {
            public LightweightJobInfoHolder(JobInfo job) : base(job)
            {
            }
        }

        private ObservableCollection<LightweightJobInfoHolder> jobList;

        public JobDirectoryManagerViewModel() : base(null)
        {
            timer.Interval = TimeSpan.FromSeconds(6.67);
        }

        public IEnumerable<object> JobList => jobList;

        /// <summary>
        /// Factory the view uses to build one JobInfoViewModel per job; every one shares this
        /// instance's caches.
        /// </summary>
        public Func<JobInfo, JobInfoViewModel> JobInfoViewModelCreator => CreateJobInfoViewModel;

        /// <summary>
        /// Keyed by full path, ignoring case; each value pairs the loaded content with the file's
        /// UTC last write time at load.
        /// </summary>
        private readonly Dictionary<string, Tuple<object, DateTime>> fileContentsCache = new Dictionary<string, Tuple<object, DateTime>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, RecursiveFolderInfo> folderContentsCache   = new Dictionary<string, RecursiveFolderInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null for a null or missing file and leaves any cached entry alone. Otherwise the
        /// file is reloaded only when its last write time differs from the cached one. The result
        /// is an XDocument, or a StringCollection of lines when the file is not XML, or the
        /// Exception when it can't be read at all.
        /// </summary>
        internal object    GetCachedFileContent(FileInfo file)
        {
            if (file == null || !file.Exists) {return null;}

            Tuple<object, DateTime> entry;
            fileContentsCache.TryGetValue(file.FullName, out entry);
            if (entry == null || entry.Item2 != file.LastWriteTimeUtc)
            {
                entry = Tuple.Create(TryLoadXml(file.FullName), file.LastWriteTimeUtc);
                fileContentsCache[file.FullName] = entry;
            }

            return entry.Item1;
        }

        /// <summary>
        /// Creates one entry per directory on first use. Every call then starts a background
        /// DoReload, which returns early unless the root's write time has changed.
        /// </summary>
        internal RecursiveFolderInfo GetCachedFolderInfo(DirectoryInfo root)
        {
            if (!folderContentsCache.TryGetValue(root.FullName, out var entry))
            {
                entry = new RecursiveFolderInfo(root);
                folderContentsCache.Add(root.FullName, entry);
            }

            System.Threading.Tasks.Task.Factory.StartNew(entry.DoReload);

            return entry;
        }

        private static object TryLoadXml(string fileName)
        {
            try
            {
                return XDocument.Load(fileName);
            }
            catch (Exception)
            {
                return TryLoadFileText(fileName);
            }
        }

        private static object TryLoadFileText(string fileName)
        {
            try
            {
                var result = new System.Collections.Specialized.StringCollection();
                result.AddRange(File.ReadAllLines(fileName));
                return result;
            }
            catch(Exception ex)
            {
                return ex;
            }
        }

        private JobInfoViewModel CreateJobInfoViewModel(JobInfo source) => new JobInfoViewModel(this, source);

        /// <summary>
        /// Background folder-size counter that raises property changes while it scans.
        /// </summary>
        [Obfuscation]
        internal sealed class RecursiveFolderInfo : PureNotifyPropertyChangedBase
        {
            private readonly DirectoryInfo root;

            private static readonly System.Linq.Expressions.Expression<Func<RecursiveFolderInfo, bool>> IsSummingExpression =
                rfi => rfi.IsSumming;
            private static readonly System.Linq.Expressions.Expression<Func<RecursiveFolderInfo, ulong>> TotalBytesExpression =
                rfi => rfi.TotalBytes;
            private static readonly System.Linq.Expressions.Expression<Func<RecursiveFolderInfo, uint>> TotalFilesExpression =
                rfi => rfi.TotalFiles;
            private static readonly System.Linq.Expressions.Expression<Func<RecursiveFolderInfo, uint>> TotalDirectoriesExpression =
                rfi => rfi.TotalDirectories;

            public RecursiveFolderInfo(DirectoryInfo root)
            {
                this.root = root;
            }

            public bool   IsSumming       { get; private set; }
            public ulong  TotalBytes      { get; private set; }
            public uint   TotalFiles      { get; private set; }
            public uint   TotalDirectories{ get; private set; }

            /// <summary>
            /// Starts at MaxValue so that the first DoReload performs a scan.
            /// </summary>
            private DateTime current = DateTime.MaxValue;

            /// <summary>
            /// Set to 1 while a scan holds the right to run; taken and released atomically.
            /// </summary>
            private int reloadGate;

            /// <summary>
            /// A rescan happens only when the root exists, no scan is running, and the root's own
            /// last write time differs from that of the last completed scan. If the scan throws,
            /// current is not updated, so the next call scans again; the finally block always
            /// clears IsSumming.
            /// </summary>
            internal void DoReload()
            {
                root.Refresh();
                if (!root.Exists || current == root.LastWriteTimeUtc || Interlocked.CompareExchange(ref reloadGate, 1, 0) != 0) return;

                IsSumming = true;
                try
                {
                    this.OnPropertyChanged(IsSummingExpression);
                    // Counters are reset and announced before scanning, so the view shows the
                    // count restart from zero.
                    TotalBytes = 0;
                    TotalDirectories = 0;
                    TotalFiles = 0;

                    NotifyCountersChanged();

                    ScanDirectory(root);

                    current = root.LastWriteTimeUtc;
                }
                finally
                {
                    IsSumming = false;
                    Interlocked.Exchange(ref reloadGate, 0);
                    this.OnPropertyChanged(IsSummingExpression);
                }
            }

            private void NotifyCountersChanged()
            {
                this.OnPropertyChanged(TotalBytesExpression);
                this.OnPropertyChanged(TotalFilesExpression);
                this.OnPropertyChanged(TotalDirectoriesExpression);
            }

            /// <summary>
            /// Depth-first walk that counts the directory itself, so the root counts as one. For
            /// example, a root with one subfolder holding two 10-byte files ends with
            /// TotalDirectories 2, TotalFiles 2 and TotalBytes 20. Counters are announced after
            /// each directory's files.
            /// </summary>
            private void ScanDirectory(DirectoryInfo di)
            {
                TotalDirectories++;
                foreach (var fi in di.EnumerateFiles())
                {
                    TotalFiles++;
                    TotalBytes += (ulong)fi.Length;
                }

                NotifyCountersChanged();
                
                foreach (var subdi in di.EnumerateDirectories())
                {
                    ScanDirectory(subdi);
                }
            }
        }

        internal bool IsValidDeletionList(IList source) => source.Cast<object>().All(o => o is LightweightJobInfoHolder);

        /// <summary>
        /// Returns how many jobs were actually deleted. Jobs whose lock can't be obtained are
        /// skipped and not counted.
        /// </summary>
        internal int  DeleteJobs(IList list)
        {
            var count = 0;
            foreach (var ji in list.Cast<LightweightJobInfoHolder>().UnWrap())
            {
                var locked = DataObj.TryGetLockedJob(ji);
                if (locked != null)
                {
                    DataObj.DeleteJob(ref locked);
                    count++;
                }
            }
            return count;
        }

        internal void CleanupJobs()
        {
            DataObj.Cleanup(CleanupSetup);
        }

        /// <summary>
        /// Subscribes to change events, builds the list from a full read, tells the view that
        /// JobList was replaced, and starts the timer.
        /// </summary>
        protected override void AttachDependencies(JobDirectoryManagerBase newInstance)
        {
            newInstance.AnythingChanged += DataObjOnAnythingChanged;
            jobList = new ObservableCollection<LightweightJobInfoHolder>(newInstance.GetAllExistingJobs().Select(ji => new LightweightJobInfoHolder(ji)));
            this.OnPropertyChanged(view => view.JobList);
            timer.Tick += TimerOnTick;
            timer.Start();
        }

        protected override void DetachDependencies(JobDirectoryManagerBase leavingInstance)
        {
            leavingInstance.AnythingChanged -= DataObjOnAnythingChanged;
            jobList.Clear();
            timer.Stop();
            timer.Tick -= TimerOnTick;
        }

        /// <summary>
        /// Time before which further change events are ignored.
        /// </summary>
        private DateTime refreshBlock;

        /// <summary>
        /// Change events are throttled: after one reload, events in the next 1.5 seconds are only
        /// logged, and later timer ticks pick up what they missed. The read runs on the raising
        /// thread; only the merge is posted to the dispatcher.
        /// </summary>
        private void DataObjOnAnythingChanged(object sender, FileSystemEventArgs e)
        {
            var willBlockRefresh = DateTime.Now < refreshBlock;
            logger.Trace("{0} [blocked: {3}] {1} @{2}", e.ChangeType, e.Name, e.FullPath, willBlockRefresh);
            if (willBlockRefresh) return;

            var jobs = ReloadJobList((JobDirectoryManagerBase)sender);
            refreshBlock = DateTime.Now.AddSeconds(1.5);
            timer.Dispatcher.BeginInvoke(new Action(() => ApplyJobListChanges(jobs)));
        }

        private Dictionary<string, JobInfo> ReloadJobList(JobDirectoryManagerBase dataObj)
        {
            System.Diagnostics.Trace.Assert(dataObj != null);
            logger.Trace("reload @" + Thread.CurrentThread.ManagedThreadId);
            return dataObj.GetAllExistingJobs().ToDictionary(ji => ji.ID, StringComparer.OrdinalIgnoreCase);
        }

        private void TimerOnTick(object sender, EventArgs eventArgs)
        {
            // The read runs on a task; the merge continues on the synchronization context of the
            // tick, which is the dispatcher thread.
            System.Threading.Tasks.Task.Factory.StartNew(obj => ReloadJobList((JobDirectoryManagerBase)obj), DataObj)
                 .ContinueWith(task => ApplyJobListChanges(task.Result), System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Merges a fresh read into the list and consumes the dictionary as it goes. Example: the
        /// list holds A and B and the read returns B and C. B's entry gets the new JobInfo and B
        /// leaves the dictionary, A is removed, and C is inserted through InsertSorted, keyed on
        /// its job file's UTC last write time. Removals are collected first so the index loop isn't
        /// disturbed.
        /// </summary>
        private void ApplyJobListChanges(Dictionary<string, JobInfo> jobs)
        {
            logger.Trace("apply @" + Thread.CurrentThread.ManagedThreadId);
            var retired = new List<LightweightJobInfoHolder>();
            for (var i = 0; i < jobList.Count; i++)
            {
                var item    = jobList[i];
                JobInfo readjob;
                if (jobs.TryGetValue(item.DataObj.ID, out readjob))
                {
                    logger.Trace("refreshed job " + readjob.ID);
                    jobList[i].DataObj = readjob;
                    jobs.Remove(readjob.ID);
                }
                else
                {
                    retired.Add(item);
                }
            }
            foreach (var dueForRetirement in retired)
                jobList.Remove(dueForRetirement);

            foreach (var ji in jobs.Values.Select(ji => new LightweightJobInfoHolder(ji)))
            {
                jobList.InsertSorted(ji, x => x.DataObj.File.LastWriteTimeUtc);
            }
        }
    }
}
