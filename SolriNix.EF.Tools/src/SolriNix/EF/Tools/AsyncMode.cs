/*
 * How a request to a threaded context accessor waits: Blocking runs it inline on the accessor
 * thread or queues it and waits; AsyncFromNonDispatcherThread runs it inline on the accessor thread
 * and queues it without waiting from any other thread; ForceAsync always queues it and returns.
 * The other names are the callers' names for the same three modes.
 */
namespace SolriNix.EF.Tools
{
	public enum AsyncMode
	{
		Blocking = 0,
		AsyncFromNonDispatcherThread = 1,
		ForceAsync = 2,

		SYNCHRONOUS = Blocking,
		Synchronous = Blocking,
		AlwaysSync = Blocking,
		Foreground = Blocking,
		CompleteLocally = Blocking,

		DualSync = AsyncFromNonDispatcherThread,
		ContinueCurrentTask = AsyncFromNonDispatcherThread,

		Async = ForceAsync,
		Asynchronous = ForceAsync,
		FireAndForget = ForceAsync,
		QueueExecution = ForceAsync,
		Lazy = ForceAsync,
	}
}
