/*
 * Records one queued unit of work on a shared context accessor: who queued it and from where, how
 * it relates to threads, and how it fares over time. A single stopwatch, started at construction,
 * measures first the wait until execution begins and then the run time, because the IsExecuting
 * setter restarts it on each transition. Cancellation takes effect only while the item is still
 * waiting and is checked under CancellationSyncObj; once execution starts, the cancel flag is
 * cleared. Every change is raised as a property-changed notification, so views can bind to the
 * items directly.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;
using SolriNix.Common;

namespace SolriNix.EF.Tools
{
    /// <summary>
    /// Represents an invocation of an <see cref="Action{T}"/> or a <see cref="Func{T,TResult}"/> on a <see cref="ContextAccessor{T}"/>.instance. Used internally and in tests.
    /// </summary>
    public class ContextAccessorWorkItem : PureNotifyPropertyChangedBase
    {
        private readonly int instanceNumber;
        private readonly int? blockedBy;

        private bool isExecuting;
        private bool isCanceled;

        private TimeSpan? delayTillExecuted;
        private TimeSpan? executionTime;
        private Exception error;
        private object result;
        private ContextAccessorWorkItem executionParent;
        private bool suppressLongRunningWarningsSinceUserIsBlockedByProgressDialog;

        /// <summary>
        /// Skips the two innermost frames and includes file and line data where symbols exist;
        /// Callstack renders this trace as text.
        /// </summary>
        private readonly StackTrace enqueueSource = new StackTrace(2, true);
        private readonly Stopwatch sw = Stopwatch.StartNew();
        internal readonly object CancellationSyncObj = new object();

        #region *** normal Properties

        internal ContextAccessorWorkItem(int instanceNumber, int? blockedBy, string statusText, bool threadIsAlreadyRight, bool isUserInterfaceThread,
                                       bool willBeAsync, DispatcherPriority priority, Thread sourceThread)
        {
            this.instanceNumber = instanceNumber;
            StatusText = statusText;
            SourceThread = sourceThread;

            // Example: willBeAsync false, threadIsAlreadyRight false and isUserInterfaceThread
            // true give AsyncUpdate; willBeAsync true wins over every other flag and gives
            // DependentAsync.
            ThreadImpact = willBeAsync ? ContextAccessorThreadImpact.DependentAsync : threadIsAlreadyRight ? ContextAccessorThreadImpact.NestedProcessing
                                               : isUserInterfaceThread ? ContextAccessorThreadImpact.AsyncUpdate : ContextAccessorThreadImpact.OnOtherThread;

            // A NestedProcessing item never records what it is blocked by, so its BlockedBy stays
            // null.
            if (ThreadImpact != ContextAccessorThreadImpact.NestedProcessing)
            {
                this.blockedBy = blockedBy;
            }

            // This condition is exactly "not NestedProcessing", so Priority stays null only for
            // nested items and is set for all others.
            if (willBeAsync || !threadIsAlreadyRight)
            {
                Priority = priority;
            }
        }
        public int InstanceNumber { get { return instanceNumber; } }

        public int? BlockedBy { get { return blockedBy; } }

        public Thread SourceThread { get; private set; }

        public ContextAccessorThreadImpact ThreadImpact { get; private set; }

        public string StatusText { get; private set; }

        public DispatcherPriority? Priority { get; private set; }

        public string Callstack
        {
            get { return enqueueSource.ToString(); }
        }

        public TimeSpan? DelayTillExecuted { get { return delayTillExecuted; } }

        public TimeSpan? ExecutionTime { get { return executionTime; } }

        public TimeSpan StatusUpdateAge { get { return sw.Elapsed; } }

        public bool IsExecuting
        {
            get { return isExecuting; }
            internal set
            {
                // Starting or finishing execution withdraws an earlier cancellation, so IsCanceled
                // is true only while the item has not run since it was canceled.
                if (isCanceled)
                {
                    this.ChangeAndNotify(ref isCanceled, false, IsCanceledProp);
                }
                var oldValue = isExecuting;
                this.ChangeAndNotify(ref isExecuting, value, IsExecutingProp);
                // Example: created at 0 ms and started at 30 ms gives DelayTillExecuted 30 ms; the
                // restart below then makes a finish at 130 ms give ExecutionTime 100 ms.
                if (value)
                {
                    delayTillExecuted = sw.Elapsed;
                    this.OnPropertyChanged(DelayTillExecutedProp);
                }
                else
                {
                    // Setting false requires a preceding true; otherwise the assertion fails, and
                    // ExecutionTime would be measured from the last restart instead of from the
                    // start.
                    Trace.Assert(oldValue);
                    executionTime = sw.Elapsed;
                    this.OnPropertyChanged(ExecutionTimeProp);
                }
                sw.Restart();
            }
        }

        public Exception Error { get { return error; } internal set { this.ChangeAndNotify(ref error, value, ErrorProp); } }

        public object Result
        {
            get { return result; }
            set
            {
                var collection = value as ICollection;
                if (collection != null)
                {
                    // A collection is replaced by a summary, so the item holds no reference to the
                    // loaded data; a List<int> of three items is stored as Count 3, Type "List`1".
                    value = new {Count = collection.Count, Type = collection.GetType().Name};
                }
                this.ChangeAndNotify(ref result, value, ResultProp);
            }
        }

        public ContextAccessorWorkItem ExecutionParent { get { return executionParent; } internal set { this.ChangeAndNotify(ref executionParent, value, ExecutionParentProp); } }

        public ContextAccessorWorkItem[] Children { get; internal set; }

        public bool IsCanceled { get { return isCanceled; } }

        public bool SuppressLongRunningWarningsSinceUserIsBlockedByProgressDialog
        {
            get { return suppressLongRunningWarningsSinceUserIsBlockedByProgressDialog; }
            internal set
            {
                // Uses an inline property expression rather than a cached descriptor, and that
                // expression is evaluated on each change.
                this.ChangeAndNotify(ref suppressLongRunningWarningsSinceUserIsBlockedByProgressDialog, value, o => o.SuppressLongRunningWarningsSinceUserIsBlockedByProgressDialog);
            }
        }

        #endregion

        /// <summary>
        /// Removes this item from its pending queue if this item has not been started yet.
        /// </summary>
        /// <returns>true, if this item has actually been removed from the pending queue. false, if this item is executing
        /// or has been executed already. Consequently, a return value of false means that the action may still see the cancellation
        /// desire.</returns>
        public bool CancelIfPendingInQueue()
        {
            lock (CancellationSyncObj)
            {
                // A recorded DelayTillExecuted means execution has begun, so it is too late to
                // cancel.
                if (delayTillExecuted != null)
                {
                    return false;
                }
                this.ChangeAndNotify(ref isCanceled, true, IsCanceledProp);
                // This is always true here, because the flag was just set under the lock.
                return isCanceled;
            }
        }

        /// <summary>
        /// Returns &quot;<see cref="StatusText"/> (<see cref="SourceThread"/>)&quot;
        /// </summary>
        /// <returns>
        /// Returns &quot;<see cref="StatusText"/> (<see cref="SourceThread"/>)&quot;
        /// </returns>
        /// <filterpriority>2</filterpriority>
        public override string ToString()
        {
            var parentStr = ExecutionParent != null ? " < " + ExecutionParent : string.Empty;
            // Example: "Save [AsyncUpdate by T#1:Main] < Load [...]"; each parent is appended
            // through its own ToString, so the chain repeats up to the root.
            return string.Format("{0} [{4} by T#{1}:{2}]{3}", StatusText, SourceThread.ManagedThreadId, SourceThread.Name, parentStr, ThreadImpact);
        }

        /// <summary>
        /// Restarts the worker item&apos;s stopwatch.
        /// </summary>
        public void ResetStatusUpdateAge()
        {
            // The same stopwatch times DelayTillExecuted and ExecutionTime, so restarting it here
            // also moves the point from which those will be measured.
            sw.Restart();
        }


        #region *** internal members

        internal event EventHandler Cancelled;

        internal void FireCancellationEvent()
        {
            SolriNixNullSafeEventHandlerFireHelper.Fire(Cancelled, this);
        }
        /// <summary>
        /// These descriptors are built once per type and passed to the notification calls, so each
        /// change names the matching property.
        /// </summary>
        private static readonly PropCache<ContextAccessorWorkItem, bool> IsExecutingProp = Prop<ContextAccessorWorkItem, bool>(() => cawi => cawi.IsExecuting);
        private static readonly PropCache<ContextAccessorWorkItem, bool> IsCanceledProp = Prop<ContextAccessorWorkItem, bool>(() => cawi => cawi.IsCanceled);
        private static readonly PropCache<ContextAccessorWorkItem, TimeSpan?> DelayTillExecutedProp = Prop<ContextAccessorWorkItem, TimeSpan?>(() => cawi => cawi.DelayTillExecuted);
        private static readonly PropCache<ContextAccessorWorkItem, TimeSpan?> ExecutionTimeProp = Prop<ContextAccessorWorkItem, TimeSpan?>(() => cawi => cawi.ExecutionTime);
        private static readonly PropCache<ContextAccessorWorkItem, Exception> ErrorProp = Prop<ContextAccessorWorkItem, Exception>(() => cawi => cawi.Error);
        private static readonly PropCache<ContextAccessorWorkItem, object> ResultProp = Prop<ContextAccessorWorkItem, object>(() => cawi => cawi.Result);
        private static readonly PropCache<ContextAccessorWorkItem, ContextAccessorWorkItem> ExecutionParentProp = Prop<ContextAccessorWorkItem, ContextAccessorWorkItem>(() => cawi => cawi.ExecutionParent);
        #endregion
    }
}
