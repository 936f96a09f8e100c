/*
 * The DbContext relative of SolriNix.EF.Tools.ThreadedContextAccessor<TContext>: one foreground
 * thread runs a dispatcher loop and owns the single context, which the derived class builds from
 * the connection data. Callers hand it work with a status text (or a progress callback), an
 * AsyncMode and a priority: on the accessor thread the work runs inline, from other threads it is
 * queued and either awaited or left running. Blocking callers wait on an event of their own in
 * timed slices, and errors of queued work go to the constructor's exception handler, so no
 * dispatcher wait or unhandled-exception event is needed. Shutdown ends the loop after everything
 * queued above SystemIdle; the thread then saves once more and disposes the context.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.EF.Tools;
using SolriNix.EF.Tools.Properties;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.EF.Tools46
{
	/// <summary>
	/// Provides a thread which has a data-context whose access is serialized just as the GUI-elements.
	/// The context is of given type TContext and is created from the connection data by the derived class.
	/// </summary>
	public abstract class ThreadedContextAccessor<TContext, TConnectionData> : ThreadedContextAccessor
		where TContext : DbContext
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private static readonly TimeSpan lazySaveInterval = TimeSpan.FromSeconds(45);

		private readonly Func<Exception, bool> exceptionHandler;

		private readonly Thread thread;

		[CanBeNull]
		private readonly Thread userInterfaceThread;

		private readonly Stopwatch lazySaveTimer = Stopwatch.StartNew();

		private Dispatcher dispatcher;

		private TContext dataContext;

		private WorkContext currentlyExecuting;

		private int workItemCounter;

		private int highestProcessingStartedWorkItem;

		private int lazySaveCounter;

		private volatile bool blockedByGuiThread;

		/// <summary>
		/// Initializes a TCA-thread; returns once the thread's dispatcher runs.
		/// Every error of queued work invokes 'exceptionHandler'; true means handled.
		/// </summary>
		protected ThreadedContextAccessor(TConnectionData connectionData, string niceName, [NotNull] Func<Exception, bool> exceptionHandler, [CanBeNull] Thread guiThread)
		{
			ConnectionData = connectionData;
			this.exceptionHandler = exceptionHandler;
			userInterfaceThread = guiThread;

			thread = new Thread(TaskMethod)
				{
					IsBackground = false,
					Priority = ThreadPriority.AboveNormal,
					Name = string.Format("TCA<{0}>-{1}", typeof(TContext).Name, niceName)
				};

			var mres = new ManualResetEventSlim(false);
			thread.Start(mres);
			logger.Debug("{0} is using T#{1}", thread.Name, thread.ManagedThreadId);
			mres.Wait();
			mres.Dispose();
		}

		public override event GenericObjectEventHandler<ContextAccessorWorkItem> WorkItemEnqueued;

		public override event GenericObjectEventHandler<ContextAccessorWorkItem> WorkItemDequeued;

		public override event GenericObjectEventHandler<ContextAccessorWorkItem> WorkItemExecuting;

		public override event GenericObjectEventHandler<ContextAccessorWorkItem> WorkItemDone;

		public TConnectionData ConnectionData { get; private set; }

		public bool IsConnected { get; private set; }

		/// <summary>
		/// Deprecated state; as in the older accessor nothing sets it.
		/// </summary>
		public bool IsReadonly { get; private set; }

		/// <summary>
		/// Set once shutdown was requested; work queued above SystemIdle still runs.
		/// </summary>
		public bool IsShuttingDown { get; private set; }

		public override bool IsBlockingGuiThread
		{
			get { return blockedByGuiThread; }
		}

		protected abstract TContext CreateContextFromConnectionData(TConnectionData connectionData, bool isCloning);

		/// <summary>
		/// isShuttingDown is true for the final save after the loop has ended.
		/// </summary>
		protected virtual int DoSaveChanges(TContext context, bool isShuttingDown)
		{
			return context.SaveChanges();
		}

		/// <summary>
		/// Runs on the accessor thread after every work item, with the current context.
		/// </summary>
		protected virtual void OnWorkItemDone(ContextAccessorWorkItem item, TContext context)
		{
			WorkItemDone.Fire(this, item);
		}

		/// <summary>
		/// Queues the creation of the context at Send priority and returns at once. The callback
		/// runs as work item 0 right after; a failed creation shuts the accessor down and goes to
		/// connectExceptionHandler (or, without one, to the constructor's exception handler).
		/// </summary>
		public void Connect([CanBeNull] Action<TContext> connectedCallback = null, [CanBeNull] Action<Exception> connectExceptionHandler = null)
		{
			var sourceThread = Thread.CurrentThread;
			Action action = () =>
				{
					try
					{
						CurrentOrLastExecutedTask = "_connecting_";
						dataContext = CreateNewContext(false);
					}
					catch (Exception e)
					{
						AsyncShutdown();
						if (connectExceptionHandler == null)
							throw;
						connectExceptionHandler(e);
						return;
					}

					IsConnected = true;
					CurrentOrLastExecutedTask = "_CONNECTED_";
					if (connectedCallback != null)
					{
						var item = new ContextAccessorWorkItem(0, null, "CONNECTED-CALLBACK", true, false, false, DispatcherPriority.Send, sourceThread);
						Run(item, null, context => connectedCallback(context.DB));
					}
				};
			Queue(action, DispatcherPriority.Send);
		}

		/// <summary>
		/// Yield given action into TCA-thread; returns its work item (already done unless queued asynchronously).
		/// </summary>
		public ContextAccessorWorkItem ExecuteAgainstContext([NotNull] FormattableString statusText, Action<WorkContext> action, AsyncMode asyncMode = AsyncMode.Blocking, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			return Execute(null, statusText.ToString(), action, asyncMode, priority);
		}

		/// <summary>
		/// Yield given function into TCA-thread and wait for it.
		/// </summary>
		/// <returns>Return value of the given function.</returns>
		public T ExecuteAgainstContext<T>([NotNull] FormattableString statusText, [InstantHandle] Func<WorkContext, T> action, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			ContextAccessorWorkItem workItem;
			return Execute(null, statusText.ToString(), action, priority, out workItem);
		}

		/// <returns>True if the action was executed; false if it has been canceled by user interaction on progress callback.</returns>
		public bool ExecuteAgainstContext([NotNull] IProgressCallback pcb, Action<WorkContext> action, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			if (pcb == null) throw new ArgumentNullException(nameof(pcb));
			return !Execute(pcb, pcb.CurrentProgressText, action, AsyncMode.Blocking, priority).IsCanceled;
		}

		/// <returns>True if the action was executed and result was set; false if it has been canceled by user interaction on progress callback.</returns>
		public bool ExecuteAgainstContext<T>([NotNull] IProgressCallback pcb, out T result, [InstantHandle] Func<WorkContext, T> action, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			if (pcb == null) throw new ArgumentNullException(nameof(pcb));
			ContextAccessorWorkItem workItem;
			result = Execute(pcb, pcb.CurrentProgressText, action, priority, out workItem);
			return !workItem.IsCanceled;
		}

		/// <summary>
		/// Yield given function into TCA-thread without waiting. forceAsync queues it even on the TCA-thread,
		/// where it would otherwise run at once. Errors of the function fault the task; canceling the queued work item cancels it.
		/// </summary>
		public Task<T> ExecuteAgainstContextAsync<T>([NotNull] FormattableString statusText, Func<WorkContext, T> action, bool forceAsync = false, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			ContextAccessorWorkItem workItem;
			return ExecuteAgainstContextAsync(statusText, action, forceAsync, out workItem, priority);
		}

		public Task<T> ExecuteAgainstContextAsync<T>([NotNull] FormattableString statusText, Func<WorkContext, T> action, bool forceAsync, out ContextAccessorWorkItem workItem, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			return ExecuteAsync(statusText.ToString(), action, forceAsync, out workItem, priority);
		}

		/// <summary>
		/// Calls DoSaveChanges in the TCA-thread and waits for it.
		/// </summary>
		public int SaveChanges()
		{
			ContextAccessorWorkItem workItem;
			return Execute(null, "SaveChanges (block)", InternalSaveChangesWithResult, DispatcherPriority.Normal, out workItem);
		}

		/// <summary>
		/// Calls DoSaveChanges in the TCA-thread.
		/// </summary>
		public Task<int> SaveChangesAsync(bool forceAsync, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			ContextAccessorWorkItem workItem;
			return ExecuteAsync("SaveChanges (async)", InternalSaveChangesWithResult, forceAsync, out workItem, priority);
		}

		/// <summary>
		/// Blocks the calling thread until the backend-thread has finished processing work items above the given priority.
		/// </summary>
		public void WaitForIdle(DispatcherPriority specificPriority = DispatcherPriority.SystemIdle)
		{
			Execute(null, "WaitForIdle-" + specificPriority, context => logger.Trace("-- TCA now idle (for specified priority) --"), AsyncMode.Blocking, specificPriority);
		}

		/// <summary>
		/// Shuts this backend-thread down and blocks until it has saved and disposed the context.
		/// Work queued at SystemIdle or lower is not executed. Must not be called on the TCA-thread.
		/// </summary>
		public void Shutdown()
		{
			AsyncShutdown();
			thread.Join();
		}

		private void AsyncShutdown()
		{
			IsShuttingDown = true;
			dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, (Action)dispatcher.InvokeShutdown);
		}

		/// <summary>
		/// Saves when more than 5000 changes were counted or 45 s passed since the last save; TCA-thread only.
		/// </summary>
		private bool SaveChangesLazy(int changedEntities)
		{
			lazySaveCounter += changedEntities;
			var counter = lazySaveCounter;
			var elapsed = lazySaveTimer.Elapsed;
			if (counter > 5000 || elapsed > lazySaveInterval)
			{
				InternalSaveChangesWithResult(currentlyExecuting);
				logger.Debug("save was lazy(+{3}) @ counter: {0} / elapsed: {1}; for: {2}", counter, elapsed, currentlyExecuting.Item, changedEntities);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Replaces the context by a new one and moves the unchanged entities over, except those whose
		/// IDetachable (their own or their Dependency's) has no users any more: they stay behind with the old context.
		/// </summary>
		private void RebuildEntireContext()
		{
			var oldContext = dataContext;
			if (oldContext.ChangeTracker.HasChanges())
				throw new InvalidOperationException("Context has dirty changes!");

			var oldObjectContext = ((IObjectContextAdapter)oldContext).ObjectContext;
			var toBeMoved = new List<object>();
			foreach (var ose in oldObjectContext.ObjectStateManager.GetObjectStateEntries(EntityState.Unchanged))
			{
				if (ose.IsRelationship || ose.Entity == null)
					continue;
				var detachable = ose.Entity as IDetachable ?? (ose.Entity as IImplicitDetachable)?.Dependency;
				if (detachable == null || detachable.DetachPreventingUsageCounter > 0)
					toBeMoved.Add(ose.Entity);
			}

			logger.Info("detaching {0:n0} entities from old context", toBeMoved.Count);
			foreach (var entity in Enumerable.Reverse(toBeMoved))
			{
				oldObjectContext.Detach(entity);
			}

			try
			{
				dataContext = CreateNewContext(true);
				logger.Info("attaching {0:n0} entities to new context", toBeMoved.Count);
				foreach (var entity in toBeMoved)
				{
					dataContext.Set(ObjectContext.GetObjectType(entity.GetType())).Attach(entity);
				}
			}
			finally
			{
				oldObjectContext.SavingChanges -= DataContextOnSavingChanges;
				oldContext.Dispose();
			}
		}

		private int InternalSaveChangesWithResult(WorkContext context)
		{
			return DoSaveChanges(context.DB, IsShuttingDown);
		}

		private TContext CreateNewContext(bool isCloning)
		{
			var context = CreateContextFromConnectionData(ConnectionData, isCloning);
			((IObjectContextAdapter)context).ObjectContext.SavingChanges += DataContextOnSavingChanges;
			return context;
		}

		private void DataContextOnSavingChanges(object sender, EventArgs eventArgs)
		{
			lazySaveCounter = 0;
			lazySaveTimer.Restart();
		}

		private void TaskMethod(object arg)
		{
			var mres = (ManualResetEventSlim)arg;
			dispatcher = Dispatcher.CurrentDispatcher;
			CurrentThreadIsThreadedContextAccessorDispatched = true;
			CurrentOrLastExecutedTask = "_initialized_";
			mres.Set();

			Dispatcher.Run();

			if (dataContext != null)
			{
				try
				{
					DoSaveChanges(dataContext, true);
				}
				catch (Exception e)
				{
					if (!exceptionHandler(e))
						throw;
				}
				finally
				{
					((IObjectContextAdapter)dataContext).ObjectContext.SavingChanges -= DataContextOnSavingChanges;
					dataContext.Dispose();
				}
			}
		}

		/// <summary>
		/// Queues an action whose errors go to the exception handler; an unhandled one ends the TCA-thread.
		/// </summary>
		private void Queue(Action action, DispatcherPriority priority)
		{
			Action guarded = () =>
				{
					try
					{
						action();
					}
					catch (Exception e)
					{
						if (!exceptionHandler(e))
							throw;
					}
				};
			dispatcher.BeginInvoke(priority, guarded);
		}

		private Task<T> ExecuteAsync<T>(string statusText, Func<WorkContext, T> action, bool forceAsync, out ContextAccessorWorkItem workItem, DispatcherPriority priority)
		{
			var source = new TaskCompletionSource<T>();
			ContextAccessorWorkItem item = null;
			EventHandler cancellationHandler = null;
			cancellationHandler = (sender, args) =>
				{
					source.SetCanceled();
					item.Cancelled -= cancellationHandler;
				};
			// Inline on the TCA-thread the action has already run when Execute returns, with item still null.
			workItem = item = Execute(null, statusText,
				context =>
				{
					try
					{
						T result = action(context);
						source.SetResult(result);
						context.Item.Result = result;
					}
					catch (Exception e)
					{
						source.SetException(e);
					}
					finally
					{
						if (item != null)
							item.Cancelled -= cancellationHandler;
					}
				}, forceAsync ? AsyncMode.ForceAsync : AsyncMode.AsyncFromNonDispatcherThread, priority);
			item.Cancelled += cancellationHandler;
			return source.Task;
		}

		private T Execute<T>([CanBeNull] IProgressCallback pcb, string statusText, [InstantHandle] Func<WorkContext, T> action, DispatcherPriority priority, out ContextAccessorWorkItem workItem)
		{
			T result = default(T);
			workItem = Execute(pcb, statusText, context =>
				{
					result = action(context);
					context.Item.Result = result;
				}, AsyncMode.Blocking, priority);
			return result;
		}

		/// <summary>
		/// Runs inline on the TCA-thread, queues and returns (ForceAsync, or AsyncFromNonDispatcherThread from another thread),
		/// or queues and waits; an error of awaited work is rethrown as TargetInvocationException holding it.
		/// </summary>
		private ContextAccessorWorkItem Execute([CanBeNull] IProgressCallback pcb, string statusText, Action<WorkContext> action, AsyncMode asyncMode, DispatcherPriority priority)
		{
			var sourceThread = Thread.CurrentThread;
			var inTcaThread = sourceThread.ManagedThreadId == thread.ManagedThreadId;
			var inGuiThread = userInterfaceThread != null && sourceThread.ManagedThreadId == userInterfaceThread.ManagedThreadId;
			var isForcedAsync = asyncMode == AsyncMode.ForceAsync || (asyncMode == AsyncMode.AsyncFromNonDispatcherThread && !inTcaThread);

			if (blockedByGuiThread && !inTcaThread)
				logger.Error("execute request '{0}' while other request is blocking GUI!", statusText);

			int currentWorkItemNumber;
			int? blockedBy;
			lock (this)
			{
				currentWorkItemNumber = ++workItemCounter;
				if (currentlyExecuting == null)
				{
					var highest = highestProcessingStartedWorkItem + 1;
					blockedBy = highest == currentWorkItemNumber ? (int?)null : highest;
				}
				else
				{
					blockedBy = currentlyExecuting.Item.InstanceNumber;
				}
			}

			var item = new ContextAccessorWorkItem(currentWorkItemNumber, blockedBy, statusText, inTcaThread, inGuiThread, isForcedAsync, priority, sourceThread);
			if (pcb != null && pcb.IsBlockingUserFromDoingOtherStuff)
				item.SuppressLongRunningWarningsSinceUserIsBlockedByProgressDialog = true;
			Action handler = () =>
				{
					try
					{
						Run(item, pcb, action);
					}
					catch (Exception e)
					{
						item.Error = e;
						throw;
					}
				};

			if (isForcedAsync)
			{
				WorkItemEnqueued.Fire(this, item);
				Queue(handler, priority);
			}
			else if (inTcaThread)
			{
				handler();
			}
			else
			{
				WaitForQueued(pcb, statusText, item, handler, inGuiThread, priority);
				if (item.Error != null)
					throw new TargetInvocationException("ExecuteAgainstContext: " + statusText, item.Error);
			}
			return item;
		}

		private void WaitForQueued([CanBeNull] IProgressCallback pcb, string statusText, ContextAccessorWorkItem item, Action handler, bool inGuiThread, DispatcherPriority priority)
		{
			// Not disposed: after a cancellation the queued handler still sets it.
			var done = new ManualResetEventSlim(false);
			Action blockingHandler = () =>
				{
					try
					{
						if (pcb != null) pcb.SetProgressText(statusText);
						handler();
					}
					catch (Exception)
					{
						// kept in item.Error and rethrown on the waiting thread
					}
					finally
					{
						done.Set();
					}
				};
			try
			{
				if (inGuiThread)
					blockedByGuiThread = true;

				WorkItemEnqueued.Fire(this, item);
				if (pcb != null) pcb.SetProgressText(Resources.ContextAccessorWaiting);
				var operation = dispatcher.BeginInvoke(priority, blockingHandler);

				// Waiting in slices logs the wait and lets a cancellation on the progress callback withdraw a still pending item.
				// An operation aborted by the dispatcher's shutdown never runs, so the wait ends then as well.
				int hangedUpCount = 0;
				var timeout = inGuiThread ? .2 : 1.0;
				while (!done.Wait(TimeSpan.FromSeconds(timeout)) && operation.Status != DispatcherOperationStatus.Aborted)
				{
					if (pcb != null && pcb.IsCanceled && item.CancelIfPendingInQueue())
						break;
					var waitText = string.Format("# {0} # [{1}] {2:n1}s for/in db-dispatcher", statusText, item.ThreadImpact, (++hangedUpCount) * timeout);
					WorkContext executing;
					lock (this)
					{
						executing = currentlyExecuting;
					}
					var blocking = item.DelayTillExecuted.HasValue || executing == null ? null : executing.Item;
					if (blocking != null)
					{
						waitText += " blocked by #" + blocking + "#";
						if (pcb != null)
						{
							lock (item.CancellationSyncObj)
							{
								if (!item.DelayTillExecuted.HasValue)
									pcb.SetProgressText(Resources.ContextAccessorWaiting + Environment.NewLine + Resources.ContextAccessorBlocked, blocking.StatusText);
							}
						}
					}
					else if (item.SuppressLongRunningWarningsSinceUserIsBlockedByProgressDialog)
					{
						continue;
					}
					logger.Log(inGuiThread ? LogLevel.Error : LogLevel.Warn, inGuiThread ? waitText + " !!GUI-THREAD!!" : waitText);
				}
			}
			finally
			{
				if (inGuiThread)
					blockedByGuiThread = false;
			}
		}

		/// <summary>
		/// Runs one work item on the TCA-thread, unless it was canceled while pending.
		/// </summary>
		private void Run(ContextAccessorWorkItem item, [CanBeNull] IProgressCallback pcb, Action<WorkContext> action)
		{
			if (item.Priority != null)
				WorkItemDequeued.Fire(this, item);

			lock (item.CancellationSyncObj)
			{
				if (item.IsCanceled || (pcb != null && pcb.IsCanceled))
				{
					item.FireCancellationEvent();
					return;
				}
				item.IsExecuting = true;
				CurrentOrLastExecutedTask = item.StatusText + "°";
			}

			using (var context = new WorkContext(item, this))
			{
				// A nested inline request keeps the outer context and restores it afterwards.
				WorkContext parentContext;
				lock (this)
				{
					parentContext = currentlyExecuting;
					item.ExecutionParent = parentContext == null ? null : parentContext.Item;
					currentlyExecuting = context;
					highestProcessingStartedWorkItem = item.InstanceNumber;
				}
				try
				{
					WorkItemExecuting.Fire(this, item);
					item.ResetStatusUpdateAge();
					action(context);
				}
				finally
				{
					lock (this)
					{
						currentlyExecuting = parentContext;
					}
					lock (item.CancellationSyncObj)
					{
						item.IsExecuting = false;
					}
					CurrentOrLastExecutedTask = item.StatusText;
					OnWorkItemDone(item, dataContext);
					if (item.ExecutionTime.GetValueOrDefault().TotalSeconds > 2)
						logger.Log(item.SuppressLongRunningWarningsSinceUserIsBlockedByProgressDialog ? LogLevel.Debug : LogLevel.Warn, "db-dispatcher has been blocked longer than 2s (" + item.ExecutionTime.Value.TotalSeconds + ") by " + item);
				}
			}
		}

		/// <summary>
		/// Handed to each work item and valid only while it runs.
		/// </summary>
		public sealed class WorkContext : IDisposable
		{
			private readonly ContextAccessorWorkItem item;

			private ThreadedContextAccessor<TContext, TConnectionData> owner;

			internal WorkContext(ContextAccessorWorkItem item, ThreadedContextAccessor<TContext, TConnectionData> owner)
			{
				this.item = item;
				this.owner = owner;
			}

			public ContextAccessorWorkItem Item
			{
				get { return item; }
			}

			public ThreadedContextAccessor<TContext, TConnectionData> Accessor
			{
				get { return owner; }
			}

			/// <summary>
			/// The accessor's current context (after a rebuild the new one); null once the work item is done.
			/// </summary>
			public TContext DB
			{
				get { return owner == null ? null : owner.dataContext; }
			}

			void IDisposable.Dispose()
			{
				owner = null;
			}

			/// <summary>
			/// Counts changed entities and saves when enough have come together or enough time has passed.
			/// </summary>
			/// <returns>Whether it saved.</returns>
			public bool SaveChangesLazy(int changedEntities = 1)
			{
				return owner.SaveChangesLazy(changedEntities);
			}

			/// <summary>
			/// Replaces the context by a new one to get rid of entities nobody uses; the context must have no changes.
			/// </summary>
			public void RebuildEntireContext()
			{
				owner.RebuildEntireContext();
			}
		}
	}
}
