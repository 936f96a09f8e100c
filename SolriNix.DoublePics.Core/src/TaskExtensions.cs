/*
 * Caches computed values in holders that callers reach only through a WeakReference, so the
 * garbage collector may drop them between uses. When no live holder exists, one is created.
 * GetOrCreateData fills it synchronously on the calling thread. The RecreateDataIfNeeded family
 * instead starts a worker whose every change to the holder is queued on the Dispatcher captured
 * when the worker was set up. A holder moves from pending to in progress to done, and may record
 * an error on the way. The WeakReference object itself serves as the lock, and each holder's
 * cancellation token stops its worker once the holder is cancelled or finalized.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using SolriNix.Common;
using JetBrains.Annotations;

namespace SolriNix
{
    /// <summary>
    /// Extension-method forms of the static GarbageCollectableDataHolder methods; each passes its
    /// arguments through unchanged.
    /// </summary>
    public static class TaskExtensions
    {
        [SuppressMessage("ReSharper", "RedundantTypeArgumentsOfMethod")]
        public static TValue GetOrCreateData<THolder, TValue>(
            this WeakReference<THolder> dataHolder,
            SingleValueUpdateRunner<TValue> valueCreator, 
            Action<THolder> newHolderCreated=null)
            where THolder : GarbageCollectableDataHolder<TValue>, new()
        {
            return GarbageCollectableDataHolder.GetOrCreateData<THolder, TValue>(dataHolder, valueCreator, newHolderCreated);
        }

        [NotNull]
        public static THolder RecreateSimpleDataIfNeeded<THolder, TValue>(
            [NotNull] this WeakReference<THolder> dataHolder,
            [NotNull] SingleValueUpdateRunner<TValue> runner,
            [CanBeNull] AsyncTaskStarter taskStarter = null,
            [CanBeNull] Action<THolder> successFinalizer = null,
            DispatcherPriority priority=GarbageCollectableDataHolder.DefaultPriority)
            where THolder : GarbageCollectableDataHolder<TValue>, new()
        {
            return GarbageCollectableDataHolder.RecreateSimpleDataIfNeeded(dataHolder, runner, taskStarter, successFinalizer, priority);
        }

        [NotNull]
        public static T RecreateDataIfNeeded<T>(
            [NotNull] this WeakReference<T> dataHolder, 
            [NotNull] UpdateRunner<T> runner, 
            [CanBeNull] AsyncTaskStarter taskStarter = null)
            where T : GarbageCollectableDataHolder, new()
        {
            return GarbageCollectableDataHolder.RecreateDataIfNeeded(dataHolder, runner, taskStarter);
        }

        [NotNull]
        public static T RecreateDataIfNeeded<T>(
            [NotNull] this WeakReference<T> dataHolder,
            [NotNull] Func<T> instanceCreator,
            [NotNull] UpdateRunner<T> runner,
            [CanBeNull] AsyncTaskStarter taskStarter = null)
            where T : GarbageCollectableDataHolder
        {
            return GarbageCollectableDataHolder.RecreateDataIfNeeded(dataHolder, instanceCreator, runner, taskStarter);
        }
    }

    /// <summary>
    /// The fill methods treat default(T) as "no value yet", so a computed result equal to the
    /// default (0, false, null) is never taken as cached.
    /// </summary>
    public class GarbageCollectableDataHolder<T> : GarbageCollectableDataHolder, IGenericObjectWrapper<T>
    {
        /// <summary>
        /// Passed to ChangeAndNotify so that assigning Value raises its change notice.
        /// </summary>
        private static readonly PropCache<GarbageCollectableDataHolder<T>, T> ValueProp = Prop<GarbageCollectableDataHolder<T>, T>(() => x=>x.Value);

        private T value;

        public T Value
        {
            get
            {
                return value; 
            }
            internal set
            {   
                this.ChangeAndNotify(ref this.value, value, ValueProp);
            }
        }

        /// <summary>
        /// Both wrapper interfaces expose the same field as Value.
        /// </summary>
        object IGenericObjectWrapper.DataObj
        {
            get { return value; }
        }

        T IGenericObjectWrapper<T>.DataObj
        {
            get { return value; }
        }
    }

    [SuppressMessage("ReSharper", "VirtualMemberCallInContructor")]
    public abstract class GarbageCollectableDataHolder : PureNotifyPropertyChangedBase
    {
        /// <summary>
        /// Shared property keys that Run uses to raise change notices for the state flags it sets
        /// directly.
        /// </summary>
        private static readonly PropCache<GarbageCollectableDataHolder> 
            UpdateIsPendingProp = Prop<GarbageCollectableDataHolder, bool>(() => x => x.UpdateIsPending),
            UpdateIsInProgressProp = Prop<GarbageCollectableDataHolder, bool>(() => x => x.UpdateIsInProgress),
            UpdateDoneProp = Prop<GarbageCollectableDataHolder, bool>(() => x => x.UpdateIsDone),
            UpdateFailedProp = Prop<GarbageCollectableDataHolder, bool>(() => x => x.UpdateFailed),
            UpdateErrorProp = Prop<GarbageCollectableDataHolder, Exception>(() => x => x.UpdateError);
        /// <summary>
        /// RecreateSimpleDataIfNeeded delivers its value at this priority unless the caller gives
        /// another.
        /// </summary>
        public const DispatcherPriority DefaultPriority = DispatcherPriority.Background;
        /// <summary>
        /// Its token goes to the worker and to every queued dispatcher operation. Cancel and the
        /// finalizer trigger it, so a collected holder stops its remaining steps.
        /// </summary>
        private readonly CancellationTokenSource cts=new CancellationTokenSource();
        /// <summary>
        /// Started when the holder is constructed; read only by BuildAction.
        /// </summary>
        private readonly Stopwatch sw = Stopwatch.StartNew();

        /// <summary>
        /// Starts true and is cleared only by SetInProgress on the dispatcher thread.
        /// </summary>
        public bool UpdateIsPending { get; private set; } = true;

        [SuppressMessage("ReSharper", "EmptyConstructor")]
        protected GarbageCollectableDataHolder()
        {
        }

        /// <summary>
        /// The worker holds the holder only weakly, so it can be collected mid-run; cancelling here
        /// lets the worker's later checks stop it.
        /// </summary>
        ~GarbageCollectableDataHolder()
        {
            cts.Cancel();
        }

        /// <summary>
        /// Raised by SetDone on the dispatcher thread, after UpdateIsDone is set.
        /// </summary>
        public event EventHandler Completed;

        public bool UpdateIsInProgress { get; private set; }

        public bool UpdateIsDone { get; private set; }

        [CanBeNull] public Exception UpdateError { get; private set; }

        public bool UpdateFailed => UpdateError != null;

        [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
        public int CacheIndexTag { get; set; }

        /// <summary>
        /// Holt den Wert aus dem Cache eines Objekts
        /// <para>Ist bereits ein Wert gesetzt, wird er sofort zurückgegeben</para>
        /// <para>Sonst wird valueCreator direkt aufgerufen; das Ergebnis wird gespeichert, falls der Cache zurzeit keinen Wert hat</para>
        /// <para>Falls es keinen dataHolder gibt (WeakReference), wird ein neuer erstellt und "newHolderCreated" gerufen (falls nicht null)</para>
        /// </summary>
        /// <param name="dataHolder">Wenn nicht gefunden, dann wird ein neuer Cache erstellt</param>
        [SuppressMessage("ReSharper", "RedundantTypeArgumentsOfMethod")]
        public static TValue GetOrCreateData<THolder, TValue>(
            WeakReference<THolder> dataHolder,
            SingleValueUpdateRunner<TValue> valueCreator,
            Action<THolder> newHolderCreated=null) 
            where THolder : GarbageCollectableDataHolder<TValue>, new()
        {
            var defaultValue = default(TValue);
            var comparer = EqualityComparer<TValue>.Default;

            // The first lock only reads: a live holder with a non-default Value is returned
            // without calling valueCreator.
            lock (dataHolder)
            {
                THolder holder;
                if (dataHolder.TryGetTarget(out holder))
                {
                    if (!comparer.Equals(holder.Value, defaultValue))
                    {
                        return holder.Value;
                    }
                }
            }

            // Runs outside the lock with no cancellation, so concurrent callers can each compute a
            // value.
            var result = valueCreator(CancellationToken.None);

            lock (dataHolder)
            {
                THolder holder;
                // The holder was never set or has been collected; a new one is created and
                // newHolderCreated is called while the lock is still held.
                if (!dataHolder.TryGetTarget(out holder))
                {
                    dataHolder.SetTarget(holder = new THolder());
                    newHolderCreated?.Invoke(holder);
                }

                // The first stored value wins. If thread A stores 5 while thread B computes 7, B
                // sees 5, leaves it in place and still returns 7. Value and UpdateIsDone are set
                // on the calling thread, not through the dispatcher.
                if (comparer.Equals(holder.Value, defaultValue))
                {
                    // Wert nur setzen, wenn er zurzeit nicht gesetzt ist
                    holder.Value = result;
                    holder.UpdateIsDone = true;
                }
            }

            return result;
        }

        [NotNull]
        public static THolder RecreateSimpleDataIfNeeded<THolder, TValue>(
            [NotNull] WeakReference<THolder> dataHolder,
            [NotNull] SingleValueUpdateRunner<TValue> runner,
            [CanBeNull]AsyncTaskStarter taskStarter = null,
            [CanBeNull] Action<THolder> successFinalizer = null,
            DispatcherPriority priority = DefaultPriority)
            where THolder : GarbageCollectableDataHolder<TValue>, new()
        {
            // This runner executes on the worker; it reaches the holder only through invoker,
            // which queues work on the dispatcher.
            var combinedRunner = new UpdateRunner<THolder>((invoker, cancellation) =>
            {
                // The default value marks a value that is still pending
                TValue valueStillPending = default(TValue), valueBeingPresented = valueStillPending;
                
                var comparer = EqualityComparer<TValue>.Default;

                // invoker returns false when the token is cancelled or the holder has been
                // collected.
                bool success = invoker(@"RecreateSimpleDataIfNeeded.check",
                    holder => { valueBeingPresented = holder.Value; },
                    DispatcherPriority.Background);

                if (!success)
                {
                    // Data Holder might be gone, so dismiss everything
                    return;
                }
                else
                {
                    var stillPending = comparer.Equals(valueBeingPresented, valueStillPending);
                    if (!stillPending)
                    {
                        // Nothing to do
                        return;
                    }
                }

                // Runs on the worker thread with the holder's token.
                var valueToSend=runner(cancellation);

                // A default result leaves Value untouched, so later fill calls still see it as
                // unset; Execute still marks the update done.
                if (comparer.Equals(valueToSend, valueStillPending))
                {
                    // End if 'valueCreator' did not yet provide any data
                    // (because the GarbageCollectableDataHolder must not have any new data at all)
                    return;
                }

                                    

                // ReSharper disable once ImplicitlyCapturedClosure
                invoker(@"RecreateSimpleDataIfNeeded.yes", holder =>
                {
                    // Runs on the dispatcher thread at the requested priority; successFinalizer
                    // sees the new Value in the same dispatcher operation.
                    holder.Value = valueToSend;
                    successFinalizer?.Invoke(holder);
                }, priority);
            });

            return RecreateDataIfNeeded(dataHolder, () => new THolder(), combinedRunner, taskStarter);
        }

        [NotNull]
        public static T RecreateDataIfNeeded<T>(
            [NotNull] WeakReference<T> dataHolder, 
            [NotNull] UpdateRunner<T> runner, 
            [CanBeNull]AsyncTaskStarter taskStarter = null) 
            where T : GarbageCollectableDataHolder, new()
        {
            return RecreateDataIfNeeded(dataHolder, ()=>new T(), runner, taskStarter);
        }

        /// <summary>
        /// Run captures Dispatcher.CurrentDispatcher of the thread calling this method, so every
        /// holder update is posted to that thread and only runs if it processes its dispatcher
        /// queue.
        /// </summary>
        [NotNull]
        public static T RecreateDataIfNeeded<T>([NotNull] WeakReference<T> dataHolder, [NotNull] Func<T> instanceCreator, [NotNull] UpdateRunner<T> runner, [CanBeNull]AsyncTaskStarter taskStarter = null) 
            where T : GarbageCollectableDataHolder
        {
            T dataHolderHardRef;

            lock (dataHolder)
            {
                // A live holder is returned as is and no new worker starts, even if its earlier
                // update failed or was cancelled.
                if (dataHolder.TryGetTarget(out dataHolderHardRef))
                {
                    return dataHolderHardRef;
                }

                dataHolderHardRef = instanceCreator();

                dataHolder.SetTarget(dataHolderHardRef);
            }

            // Start worker task
            // ReSharper disable once PossibleNullReferenceException
            var token = dataHolderHardRef.cts.Token;
            // Run gets a fresh weak reference, so the worker never keeps the holder alive; only
            // the returned reference does.
            Action topLevelAction = new Run<T>(new WeakReference<T>(dataHolderHardRef), runner, token).Execute;
            if (taskStarter!=null)
            {
                // Lets the caller decide how and where the top-level action starts; it receives
                // the holder's token.
                taskStarter(topLevelAction, token);
            }
            else
            {
                Task.Run(topLevelAction, token);
            }

            return dataHolderHardRef;
        }

        public void Cancel()
        {
            cts.Cancel();
        }

        /// <summary>
        /// An override can replace the error or return null to suppress it. Then UpdateError stays
        /// null, and the update still ends as done.
        /// </summary>
        [ContractAnnotation("error:null=>null; error:notnull=>notnull")]
        [CanBeNull]
        protected virtual Exception FilterException([NotNull] Exception error)
        {
            // By default no filtering

            return error;
        }

        /// <summary>
        /// Calls are dropped from builds without the DEBUG symbol.
        /// </summary>
        [Conditional("DEBUG")]
        protected void AddToDebugLines([NotNull] string line)
        {
        }

        // The lambda must not be nested in a static class, see http://stackoverflow.com/questions/29637358/working-with-structs-in-tasks-running-on-the-threadpool
        private struct Run<T>
            where T : GarbageCollectableDataHolder
        {
            private readonly WeakReference<T> accessor;
            private readonly UpdateRunner<T> runner;
            private readonly CancellationToken token;
            private readonly Dispatcher dispatcher;

            public Run(WeakReference<T> accessor, UpdateRunner<T> runner, CancellationToken token)
            {
                this.accessor = accessor;
                this.runner = runner;
                this.token = token;

                // ReSharper disable once ConvertToAutoProperty
                dispatcher = Dispatcher.CurrentDispatcher;
            }

            public void Execute()
            {
                // Cancelled before starting: nothing is queued, so the holder stays pending.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                T updateHolder;
                if (!accessor.TryGetTarget(out updateHolder))
                {
                    return;
                }

                // Queued at Background priority, the same as SetFailed and SetDone. The dispatcher
                // runs equal-priority operations in queue order, so in-progress, failure and done
                // arrive in sequence.
                dispatcher.InvokeAsync(BuildAction(SetInProgress, updateHolder, "SetInProgress", DispatcherPriority.Background), DispatcherPriority.Background, token);

                // Drops the strong local before the possibly long runner, so the holder stays
                // collectable while it works.
                updateHolder = null;
                try
                {
                    runner.Invoke(UpdateInvoker, token);
                }
                catch (Exception ex)
                {
                    // The failure is posted through UpdateInvoker, so it is dropped if the holder
                    // is already cancelled or collected.
                    UpdateInvoker("catch Exception", t => SetFailed(t, ex), DispatcherPriority.Background);
                }
                finally
                {
                    // Always attempted, after any failure notice, so a failed run still ends as
                    // done.
                    UpdateInvoker("SetDone", SetDone, DispatcherPriority.Background);
                }
            }

            /// <summary>
            /// True means only that the update was queued. The closure holds the holder strongly
            /// until it runs, and the token skips it if cancellation comes first.
            /// </summary>
            private bool UpdateInvoker(string debugInfo, Action<T> updateProc, DispatcherPriority priority)
            {
                if (token.IsCancellationRequested)
                {
                    return false;
                }

                T updateHolder;
                if (!accessor.TryGetTarget(out updateHolder))
                {
                    return false;
                }

                dispatcher.InvokeAsync(BuildAction(updateProc, updateHolder, debugInfo, priority), priority, token);
                return true;
            }

            /// <summary>
            /// Wraps the per-holder update in a parameterless closure that captures the holder.
            /// </summary>
            private static Action BuildAction([NotNull, InstantHandle] Action<T> action, [NotNull] T data, string debugInfo, DispatcherPriority priority)
            {
                string traceLine = $"T#{Environment.CurrentManagedThreadId}@{data.sw.Elapsed.TotalMilliseconds:n2}ms: {debugInfo} -> {priority}";

                return () =>
                {
                    action(data);
                };
            }


            /// <summary>
            /// The flags have private setters, so the notices are raised explicitly after both are
            /// changed.
            /// </summary>
            private static void SetInProgress(T obj)
            {
                obj.UpdateIsPending = false;
                obj.UpdateIsInProgress = true;
                obj.OnPropertyChanged(UpdateIsPendingProp);
                obj.OnPropertyChanged(UpdateIsInProgressProp);
            }

            /// <summary>
            /// Completed is raised last, when the done flag and its notice are already in place.
            /// </summary>
            private static void SetDone(T obj)
            {
                obj.UpdateIsInProgress = false;
                obj.UpdateIsDone = true;
                obj.OnPropertyChanged(UpdateIsInProgressProp);
                obj.OnPropertyChanged(UpdateDoneProp);
                SolriNixNullSafeEventHandlerFireHelper.Fire(obj.Completed, obj);
            }

            /// <summary>
            /// Sets the error and raises notices for both UpdateError and the derived UpdateFailed.
            /// </summary>
            private static void SetFailed(T obj, Exception error)
            {
                var filteredError = obj.FilterException(error);
                if (filteredError == null)
                {
                    return;
                }

                obj.UpdateError = filteredError;
                obj.OnPropertyChanged(UpdateErrorProp);
                obj.OnPropertyChanged(UpdateFailedProp);
            }
        }
    }
}
