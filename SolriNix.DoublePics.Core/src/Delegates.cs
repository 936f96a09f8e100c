/*
 * The callbacks of GarbageCollectableDataHolder: a runner computes the data on a worker, an
 * invoker hands a change of the holder to its dispatcher, and a task starter decides where the
 * worker runs.
 */
using System;
using System.Threading;
using System.Windows.Threading;

namespace SolriNix
{
    /// <summary>
    /// Computes one value; default(T) means "no value".
    /// </summary>
    public delegate T SingleValueUpdateRunner<T>(CancellationToken cancellation);

    /// <summary>
    /// Fills a holder by calling the invoker for every change; runs on the worker.
    /// </summary>
    public delegate void UpdateRunner<T>(UpdateInvoker<T> invoker, CancellationToken cancellation);

    /// <summary>
    /// Queues updateProc for the holder on its dispatcher; false when the holder is cancelled or
    /// already collected, so the runner should stop.
    /// </summary>
    public delegate bool UpdateInvoker<T>(string debugInfo, Action<T> updateProc, DispatcherPriority priority = DispatcherPriority.Background);

    /// <summary>
    /// Starts the worker action run, for example in a loader queue.
    /// </summary>
    public delegate void AsyncTaskStarter(Action run, CancellationToken cancellation);
}
