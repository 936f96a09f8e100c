/*
 * Tracks the statistics of one scanned folder: its counters, its lists of problem files, its
 * retrieval errors and the ratios derived from them. Every change method locks pcc, updates a
 * count or list, and records in pcc.Props which properties changed, including any derived ratios.
 * It then calls FinishPccBulkBlock. That call either hands DispatchCachedEvents to a derived
 * type's dispatcher or drops the record when no dispatcher is offered. The dispatcher later raises
 * one change notice per recorded property, at most about three times a second.
 * CreatePureStatisticsClone gives a read-only snapshot of the values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.VirtualFileSystem;

namespace SolriNix.DoublePics.LogicalModel.ScanProcess
{
    public class FolderCounters : PureNotifyPropertyChangedBase, IFolderCounters
    {
        #region last updates related fields

        /// <summary>
        /// Cached property selectors. They are the keys recorded in pcc.Props and are later passed
        /// to OnPropertyChanged when notices are raised.
        /// </summary>
        private static readonly PropCache<FolderCounters, bool>
            HasAnyErrorProp = Prop(() => (Expression<Func<FolderCounters, bool>>)(fc => fc.HasAnyError)),
            HasFilesRetrievalErrorProp = Prop(() => (Expression<Func<FolderCounters, bool>>)(fc => fc.HasFilesRetrievalError)),
            HasSubDirRetrievalErrorProp = Prop(() => (Expression<Func<FolderCounters, bool>>)(fc => fc.HasSubDirRetrievalError));

        private static readonly PropCache<FolderCounters, int>
            TotalFilesProp = Prop(() => (Expression<Func<FolderCounters, int>>)(fc => fc.TotalFiles)),
            SkippedUnchangedProp = Prop(() => (Expression<Func<FolderCounters, int>>)(fc => fc.SkippedUnchanged)),
            UnknownFilesProp = Prop(() => (Expression<Func<FolderCounters, int>>)(fc => fc.UnknownFiles)),
            FailedProbesProp = Prop(() => (Expression<Func<FolderCounters, int>>)(fc => fc.FailedProbes)),
            DataFilesProp = Prop(() => (Expression<Func<FolderCounters, int>>)(fc => fc.DataFiles)),
            QueuedFilesProp = Prop(() => (Expression<Func<FolderCounters, int>>)(fc => fc.QueuedFiles)),
            ProcessedFilesProp = Prop(() => (Expression<Func<FolderCounters, int>>)(fc => fc.ProcessedFiles)),
            ProcessingErrorsProp = Prop(() => (Expression<Func<FolderCounters, int>>)(fc => fc.ProcessingErrors));

        private static readonly PropCache<FolderCounters, double>
            SkippedUnchangedPercentProp = Prop(() => (Expression<Func<FolderCounters, double>>)(fc => fc.SkippedUnchangedPercent)),
            UnknownFilesPercentProp = Prop(() => (Expression<Func<FolderCounters, double>>)(fc => fc.UnknownFilesPercent)),
            FailedProbesPercentProp = Prop(() => (Expression<Func<FolderCounters, double>>)(fc => fc.FailedProbesPercent)),
            DataFilesPercentProp = Prop(() => (Expression<Func<FolderCounters, double>>)(fc => fc.DataFilesPercent)),
            QueuedFilesPercentProp = Prop(() => (Expression<Func<FolderCounters, double>>)(fc => fc.QueuedFilesPercent)),
            ProcessedFilesPercentProp = Prop(() => (Expression<Func<FolderCounters, double>>)(fc => fc.ProcessedFilesPercent)),
            ProcessingErrorsPercentProp = Prop(() => (Expression<Func<FolderCounters, double>>)(fc => fc.ProcessingErrorsPercent));

        /// <summary>
        /// State shared between the counting threads and the dispatcher. It is also the lock
        /// object, and it holds the set of changed properties and the pending flag.
        /// </summary>
        private readonly PropertyChangedCache<FolderCounters> pcc = new PropertyChangedCache<FolderCounters>();
        /// <summary>
        /// Time the last batch of notices was raised. It starts at construction, so the first batch
        /// is also delayed to the interval.
        /// </summary>
        private DateTime lastDispatchTime = DateTime.UtcNow;
        #endregion


        public FolderCounters(int runningNumber, IVfsFolder fullPath)
            : this(runningNumber, fullPath, new List<FileDetail>(), new List<FileDetail>(), new List<FileDetail>())
        {
        }

        /// <summary>
        /// Only the clone passes in read-only wrappers here; the public constructor passes fresh
        /// empty lists.
        /// </summary>
        private FolderCounters(int runningNumber, IVfsFolder fullPath, IList<FileDetail> dataFiles, IList<FileDetail> failedProbes, IList<FileDetail> processingErrors)
        {
            RunningNumber = runningNumber;
            FullPath = fullPath;
            DataFilesList = dataFiles;
            FailedProbesList = failedProbes;
            ProcessingErrorsList = processingErrors;
        }

        /// <summary>
        /// Always false here; derived types can override it.
        /// </summary>
        public virtual bool StillActive { get { return false; } }
        public int RunningNumber { get;  }
        public IVfsFolder FullPath { get; }
        public int TotalFiles { get; private set; }
        public int SkippedUnchanged { get; private set; }
        /// <summary>
        /// Ratios are fractions from 0 to 1, not times 100: 3 skipped of 12 total gives 0.25. A
        /// zero total yields 0 instead of dividing by zero, and the double TotalFilesFloat keeps
        /// the division from truncating to an integer.
        /// </summary>
        public double SkippedUnchangedPercent { get { return TotalFiles == 0 ? 0 : (SkippedUnchanged / TotalFilesFloat); } }
        public int UnknownFiles { get; private set; }
        public double UnknownFilesPercent { get { return TotalFiles == 0 ? 0 : (UnknownFiles / TotalFilesFloat); } }
        public int FailedProbes { get { return FailedProbesList.Count;} }
        public IList<FileDetail> FailedProbesList { get; }
        public double FailedProbesPercent { get { return TotalFiles == 0 ? 0 : (FailedProbes / TotalFilesFloat); } }
        public int DataFiles { get { return DataFilesList.Count; } }
        public IList<FileDetail> DataFilesList { get; }
        public double DataFilesPercent { get { return TotalFiles == 0 ? 0 : (DataFiles / TotalFilesFloat); } }
        public int QueuedFiles { get; private set; }
        public double QueuedFilesPercent { get { return TotalFiles == 0 ? 0 : (QueuedFiles / TotalFilesFloat); } }
        public int ProcessedFiles { get; private set; }
        /// <summary>
        /// Processing ratios use QueuedFiles as their base, not TotalFiles: 5 processed of 20
        /// queued gives 0.25 even if the folder holds 100 files.
        /// </summary>
        public double ProcessedFilesPercent { get { return QueuedFiles == 0 ? 0 : (ProcessedFiles / QueuedFilesFloat); } }
        public int ProcessingErrors { get { return ProcessingErrorsList.Count; } }
        public IList<FileDetail> ProcessingErrorsList { get; }
        public double ProcessingErrorsPercent { get { return QueuedFiles == 0 ? 0 : (ProcessingErrors / QueuedFilesFloat); } }
        public int CancelledProcessing { get { return cancelledProcessing; } }
        public double CancelledProcessingPercent { get { return QueuedFiles == 0 ? 0 : (CancelledProcessing / QueuedFilesFloat); } }

        private int cancelledProcessing = 0;


        public Exception SubDirRetrievalError
        {
            get{ return subDirRetrievalError; }
            set
            {
                // This setter only records the change; the notices go out with the next call that
                // runs FinishPccBulkBlock.
                lock (pcc)
                {
                    subDirRetrievalError = value;
                    pcc.Props.Add(HasSubDirRetrievalErrorProp);
                    pcc.Props.Add(HasAnyErrorProp);
                }
            }
        }

        private Exception subDirRetrievalError = null;
        public bool HasSubDirRetrievalError { get { return SubDirRetrievalError != null; } }

        public Exception FilesRetrievalError
        {
            get { return filesRetrievalError; }
            set
            {
                lock (pcc)
                {
                    filesRetrievalError = value;
                    pcc.Props.Add(HasFilesRetrievalErrorProp);
                    pcc.Props.Add(HasAnyErrorProp);
                    FinishPccBulkBlock();
                }
            }
        }
        private Exception filesRetrievalError = null;

        public bool HasFilesRetrievalError { get { return FilesRetrievalError != null; } }
        /// <summary>
        /// Reads the problem lists directly, so it turns true as soon as the first failed probe or
        /// processing error is added.
        /// </summary>
        public bool HasAnyError { get { return HasFilesRetrievalError || HasSubDirRetrievalError || ProcessingErrors > 0 || FailedProbes > 0; } }

        /// <summary>
        /// Unlike HasAnyError, data files count here, while retrieval errors do not.
        /// </summary>
        public bool HasAnyFileProblem
        {
            get { return DataFilesList.Any() || FailedProbesList.Any() || ProcessingErrorsList.Any(); }
        }



        #region statistics clone
        /// <summary>
        /// The lists are copied under the pcc lock, so the clone's lists do not show files added
        /// to this instance later, and any Add through the clone throws NotSupportedException. The
        /// initializer runs the error setters, which take the clone's own lock and record changes
        /// there.
        /// </summary>
        public FolderCounters CreatePureStatisticsClone()
        {
            lock (pcc)
            return new FolderCounters(RunningNumber, FullPath
                                    , new ReadOnlyCollection<FileDetail>(DataFilesList.ToList())
                                    , new ReadOnlyCollection<FileDetail>(FailedProbesList.ToList())
                                    , new ReadOnlyCollection<FileDetail>(ProcessingErrorsList.ToList()))
            {
                TotalFiles        = TotalFiles,
                QueuedFiles       = QueuedFiles,
                SkippedUnchanged  = SkippedUnchanged,
                UnknownFiles      = UnknownFiles,
                ProcessedFiles    = ProcessedFiles,
                cancelledProcessing = cancelledProcessing,
                SubDirRetrievalError = SubDirRetrievalError,
                FilesRetrievalError = FilesRetrievalError
            };
        }

        /// <summary>
        /// Double views of the counts, so the ratio divisions are done in floating point.
        /// </summary>
        private double TotalFilesFloat { get { return TotalFiles; } }
        private double QueuedFilesFloat { get { return QueuedFiles; } }
        #endregion

        #region add/inc actions
        /// <summary>
        /// Every count change has the same shape: lock pcc, change the value, record each affected
        /// property, then call FinishPccBulkBlock while still holding the lock.
        /// </summary>
        public void IncTotalFiles()
        {
            lock (pcc)
            {
                ++TotalFiles;
                // A new total changes every ratio based on TotalFiles, so all of those ratios are
                // recorded.
                NotifyTotalFilesChanged();
                FinishPccBulkBlock();
            }
        }
        public void IncQueuedFiles()
        {
            lock (pcc)
            {
                ++QueuedFiles;
                pcc.Props.Add(QueuedFilesProp);
                pcc.Props.Add(QueuedFilesPercentProp);
                // These two ratios divide by QueuedFiles, so they change along with it.
                pcc.Props.Add(ProcessedFilesPercentProp);
                pcc.Props.Add(ProcessingErrorsPercentProp);
                FinishPccBulkBlock();
            }
        }
        public void IncSkippedUnchanged()
        {
            lock (pcc)
            {
                ++SkippedUnchanged;
                pcc.Props.Add(SkippedUnchangedProp);
                pcc.Props.Add(SkippedUnchangedPercentProp);
                FinishPccBulkBlock();
            }
        }

        public enum ProbeProblem
        {
            UnknownNotChecked,
            Error,
            IsData,

            // names the callers use
            NoProblem = UnknownNotChecked,
            ProcessingError = Error,
            InvalidImage = IsData
        }

        /// <summary>
        /// UnknownNotChecked only counts the file. Error and IsData keep a FileDetail snapshot, so
        /// their counts are list lengths. An undefined enum value throws
        /// ArgumentOutOfRangeException while still inside the lock, before anything is dispatched.
        /// </summary>
        public void SetProbeProblem(ScanFileStatistics file, ProbeProblem probeProblem)
        {
            lock (pcc)
            {
                switch (probeProblem)
                {
                    case ProbeProblem.UnknownNotChecked:
                        ++UnknownFiles;
                        pcc.Props.Add(UnknownFilesProp);
                        pcc.Props.Add(UnknownFilesPercentProp);
                        break;
                    case ProbeProblem.Error:
                        bool firstFailedProbe;
                        lock (FailedProbesList)
                        {
                            // HasAnyError is recorded only when this list goes from empty to one
                            // entry, the point where the list can first make it true.
                            firstFailedProbe = FailedProbesList.Count == 0;
                            FailedProbesList.Add(new FileDetail(file));
                        }
                        if (firstFailedProbe)
                            pcc.Props.Add(HasAnyErrorProp);
                        pcc.Props.Add(FailedProbesProp);
                        pcc.Props.Add(FailedProbesPercentProp);
                        break;
                    case ProbeProblem.IsData:
                        lock (DataFilesList)
                        {
                            DataFilesList.Add(new FileDetail(file));
                        }
                        pcc.Props.Add(DataFilesProp);
                        pcc.Props.Add(DataFilesPercentProp);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("probeProblem", probeProblem, "Unhandled switch-case");
                }
                FinishPccBulkBlock();
            }
        }
        public void IncProcessingDone()
        {
            lock (pcc)
            {
                ++ProcessedFiles;
                pcc.Props.Add(ProcessedFilesProp);
                pcc.Props.Add(ProcessedFilesPercentProp);
                FinishPccBulkBlock();
            }
        }

        public void IncProcessingErrors(ScanFileStatistics file)
        {
            lock (pcc)
            {
                bool firstProcessingErrors = ProcessingErrorsList.Count == 0;
                ProcessingErrorsList.Add(new FileDetail(file));
                pcc.Props.Add(ProcessingErrorsProp);
                pcc.Props.Add(ProcessingErrorsPercentProp);
                if (firstProcessingErrors)
                    pcc.Props.Add(HasAnyErrorProp);
                FinishPccBulkBlock();
            }
        }

        /// <summary>
        /// Uses Interlocked instead of the pcc lock and records no property, so no notice is raised
        /// for this count.
        /// </summary>
        public void IncProcessingCancelled()
        {
            Interlocked.Increment(ref cancelledProcessing);
        }
        #endregion

        #region pcc recorded changed dispatchting

        /// <summary>
        /// Derived types return true after scheduling the task on their dispatcher. Returning
        /// false, as here, makes FinishPccBulkBlock discard the recorded changes.
        /// </summary>
        protected virtual bool RunOnDispatcherThread(Action task) { return false; }

        /// <summary>
        /// A pending flag plus the set of changed properties. The HashSet keeps each property once,
        /// so many increments between dispatches give a single notice per property.
        /// </summary>
        private class PropertyChangedCache<T>
        {
            public bool SyncMethodPending { get; set; }
            public HashSet<PropCache<T>> Props { get; } = new HashSet<PropCache<T>>();
            public void Reset()
            {
                SyncMethodPending = false;
                Props.Clear();
            }
        }


        private void NotifyTotalFilesChanged()
        {
            pcc.Props.Add(TotalFilesProp);
            pcc.Props.Add(DataFilesPercentProp);
            pcc.Props.Add(FailedProbesPercentProp);
            pcc.Props.Add(QueuedFilesPercentProp);
            pcc.Props.Add(SkippedUnchangedPercentProp);
            pcc.Props.Add(UnknownFilesPercentProp);
        }

        /// <summary>
        /// Runs under the pcc lock. While a dispatch is pending, new changes just join the set and
        /// go out with that dispatch. Otherwise it offers DispatchCachedEvents to
        /// RunOnDispatcherThread. If the offer is accepted, the flag blocks further scheduling
        /// until Reset; if it is refused, the recorded names are dropped.
        /// </summary>
        private void FinishPccBulkBlock()
        {
            if (pcc.SyncMethodPending || (pcc.Props.Count == 0))
                return;
            if (RunOnDispatcherThread(DispatchCachedEvents))
            {
                pcc.SyncMethodPending = true;
            } else
            {
                pcc.Reset();
            }
        }

        /// <summary>
        /// Whole milliseconds since the last dispatch, computed from ticks.
        /// </summary>
        private long CalcTimeDiff() { return (DateTime.UtcNow - lastDispatchTime).Ticks / TimeSpan.TicksPerMillisecond; }

        /// <summary>
        /// Waits until at least dispatcherIntervalMs have passed since the last batch. With 1000 /
        /// 3 = 333 ms and 100 ms elapsed, it sleeps 233 ms, then yields at Background priority so
        /// that higher-priority dispatcher work runs first.
        /// </summary>
        private async void DispatchCachedEvents()
        {
            const int dispatcherFrequencyHz = 3;
            const int dispatcherIntervalMs = 1000 / dispatcherFrequencyHz;

            var timeDiff = CalcTimeDiff();

            if (timeDiff < dispatcherIntervalMs)
            {
                await Task.Delay((int)(dispatcherIntervalMs - timeDiff));
                await Dispatcher.Yield(DispatcherPriority.Background);
            }

            // Changes made during the wait land in the same set and are raised here. The lock
            // blocks counting threads while handlers run. The finally block resets the set and the
            // flag even if a handler throws, so later changes can schedule a new dispatch.
            lock (pcc)
            {
                try
                {
                    timeDiff = CalcTimeDiff();
                    foreach (var pc in pcc.Props)
                    {
                        this.OnPropertyChanged(pc);
                    }
                }
                finally
                {
                    lastDispatchTime = DateTime.UtcNow;
                    pcc.Reset();
                }
            }
        }
        #endregion

        /// <summary>
        /// Snapshot of a file's name and size, taken when the problem is recorded. Extension is
        /// derived on each read; for example, photo.jpg gives .jpg.
        /// </summary>
        public sealed class FileDetail
        {
            public FileDetail(ScanFileStatistics stat) { FileName = stat.Name; Size = stat.Size; }
            public string FileName { get; }
            public long Size { get; }
            public string Extension { get { return Path.GetExtension(FileName); } }
        }
    }
}
