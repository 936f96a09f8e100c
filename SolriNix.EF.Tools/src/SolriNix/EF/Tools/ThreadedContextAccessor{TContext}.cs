/*
 * Runs database work on one foreground thread that owns a WPF dispatcher loop and a single Entity
 * Framework context. All ExecuteAgainstContext overloads lead into one internal method. It numbers
 * each request and then runs it inline, queues it and returns, or queues it and waits. A wrapper
 * keeps the current work context, events and timing around every call. The constructor waits until
 * the thread has published its dispatcher, and Connect queues creation of the context. After
 * Shutdown ends the loop, the thread saves once more and disposes the context.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Data.Entity.Infrastructure;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.EF.Tools.Properties;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.EF.Tools
{
	/// <summary>
	/// Provides a thread which has a data-context whose access is serialized just as the GUI-elements.
	/// If an promise is rejected because a connection can not be established (exception or timeout) the promise is rejected.
	/// The context is of given type TContext and is created just like described by it's interface IClonableContext&lt;TContext&gt;.
	/// </summary>
	public abstract class ThreadedContextAccessor<TContext> : ThreadedContextAccessor
		where TContext : class, IObjectContextAdapter, IDisposable, IClonableContext<TContext>, new()
	{
		private readonly Func<Exception, bool> exceptionHandler;

		private readonly Thread thread;

		[CanBeNull]
		private readonly Thread userInterfaceThread;

		private WorkContext currentlyExecuting;

		private int workItemCounter;

		private int highestProcessingStartedWorkItem;

		private volatile bool blockedByGuiThread;

		private string contextConnectionString;

		private TContext dataContext;

		private Dispatcher dispatcher;

		private int lazySaveCounter;

		private readonly Stopwatch lazySaveTimer = Stopwatch.StartNew();

		private static readonly PropCache<ThreadedContextAccessor<TContext>> CurrentlyExecutingProp = PureNotifyPropertyChangedBase.Prop<ThreadedContextAccessor<TContext>, ContextAccessorWorkItem>(
			() => tca => tca.CurrentlyExecuting
			);

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private static readonly TimeSpan lazySaveInterval = TimeSpan.FromSeconds(45);

		protected abstract TContext CreateContextFromConnectionString(string connectionString, bool isCloning);

		/// <summary>
		/// Initializes a TCA-thread.
		/// Every work item exception will invoke the delegate 'exceptionHandler'. 
		/// </summary>
		public ThreadedContextAccessor(string niceName, [NotNull] Func<Exception, bool> exceptionHandler)
			: this(niceName, exceptionHandler, Thread.CurrentThread)
		{}

		/// <summary>
		/// Initializes a TCA-thread.
		/// Every work item exception will invoke the delegate 'exceptionHandler'. 
		/// </summary>
		public ThreadedContextAccessor(string niceName, [NotNull] Func<Exception, bool> exceptionHandler, [CanBeNull] Thread guiThread)
		{
			this.exceptionHandler = exceptionHandler;
			userInterfaceThread = guiThread;

			// IsBackground is false, so the process keeps running until Shutdown ends the
			// dispatcher loop and TaskMethod returns.
			thread = new Thread(TaskMethod)
				{
					IsBackground = false,
					Priority = ThreadPriority.AboveNormal,
					Name = string.Format("TCA<{0}>-{1}", typeof(TContext).Name, niceName)
				};

			// TaskMethod sets this event only after it has stored the new thread's dispatcher.
			// Waiting here ensures the dispatcher field is non-null before the constructor
			// returns. TaskMethod no longer touches the event after setting it, so disposing it
			// right away does not affect the thread.
			using (var mres = new ManualResetEventSlim(false))
			{
				thread.Start(mres);
				logger.Debug("{0} is using T#{1}", thread.Name, thread.ManagedThreadId);
				mres.Wait();
			}
		}

		public override event GenericObjectEventHandler<ContextAccessorWorkItem> WorkItemEnqueued;

		public override event GenericObjectEventHandler<ContextAccessorWorkItem> WorkItemDequeued;

		public override event GenericObjectEventHandler<ContextAccessorWorkItem> WorkItemExecuting;

		public override event GenericObjectEventHandler<ContextAccessorWorkItem> WorkItemDone;

		/// <summary>
		/// Gets the disptacher of this backend-thread. You may send background jobs directly to this thread if you need.
		/// </summary>
		public Dispatcher Dispatcher
		{
			get
			{
				return dispatcher;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the backend-thread has a connection.
		/// </summary>
		public bool IsConnected { get; private set; }

		/// <summary>
		/// Gets a value indicating whether the backend-thread is readonly (which is an deprecated state).
		/// </summary>
		public bool IsReadonly { get; private set; }

		/// <summary>
		/// A background thread lives as long as any other thread is alive. Thread.IsBackground has a bug which occurs when any exception is being thrown.
		/// As such, all fatal work methods should wait for this property to be set false before throwing any application & framework exceptions which should close the application.
		/// </summary>
		public bool IsShuttingDown { get; private set; }

		/// <summary>
		/// Gets the work item of the operation currently being executed on the client thread.
		/// </summary>
		public ContextAccessorWorkItem CurrentlyExecuting
		{
			get
			{
				// Uses the same monitor as the execution path when it swaps currentlyExecuting, so
				// readers on other threads never see a half-updated value.
				lock (this)
				{
					return currentlyExecuting == null ? null : currentlyExecuting.Item;
				}
			}
		}

		public override bool IsBlockingGuiThread
		{
			get
			{
				// True only while a GUI-thread caller is inside the blocking wait of
				// ExecuteAgainstContextInternal. The flag is volatile because the GUI thread
				// writes it and other threads read it.
				return blockedByGuiThread;
			}
		}

		/// <summary>
		/// Connects to the given connection.
		/// An existing connection is being closed.
		/// This method will return immediately.
		/// </summary>
		/// <param name="connectionString">
		/// The connection string of the context which shall be created within the TCA-thread. 
		/// If null the context will be created without any connection string; which generally means that potentially
		/// user-interface will open to ask the user for a connection-string afterwards in case the context is empty after this method has been called. 
		/// </param>
		/// <param name="connectedCallback">Callback which the TCA-thread should invoke after it has connected the database-context and immediately before setting the promise to done. Contains a reference to the context.</param>
		/// <param name="connectExceptionHandler">Callback which is invoked in case the TCA-thread failed to connect the database-context.</param>
		public void Connect([CanBeNull]string connectionString = null, [CanBeNull]Action<TContext> connectedCallback = null, Action<Exception> connectExceptionHandler = null)
		{
			// The current thread of the caller is bound to, highly unlikely different for each 'Connect' invocation,
			// but we want to link that thread as the source-thread of the spawned work item anyway.
			var sourceThread = Thread.CurrentThread;

			// Stored before queuing because CreateNewContext runs later on the accessor thread and
			// reads this field. RebuildEntireContext also reuses it when it creates the clone.
			contextConnectionString = connectionString;

			try
			{
				// Queued at Send priority, which is higher than the Normal default used by other
				// requests. Among pending items it is therefore taken first.
				Action action = () =>
					{
						try
						{
							CurrentOrLastExecutedTask = "_connecting_";
							dataContext = CreateNewContext(false);
						}
						catch (Exception e)
						{
							// A failed connect requests shutdown of the accessor thread. With a
							// handler, the exception is consumed there. Without one, it is
							// rethrown into the dispatcher and reaches ExceptionHandler.
							AsyncShutdown();
							if (connectExceptionHandler != null)
							{
								connectExceptionHandler(e);
								// Returning skips the lazy-loading setup and leaves IsConnected
								// false.
								return; // !!!
							}
							else
							{
								throw;
							}
						}

						// Lazy loading is switched off here for the first context. A context built
						// by RebuildEntireContext instead receives settings through
						// ApplySettingsFrom.
						dataContext.ObjectContext.ContextOptions.LazyLoadingEnabled = false;
						IsConnected = true;
						CurrentOrLastExecutedTask = "_CONNECTED_";
						if (connectedCallback != null)
						{
							// The callback gets a synthetic work item: number zero, no
							// predecessor, started on the accessor thread, not from the GUI thread
							// and not forced async. Listeners and CurrentlyExecuting therefore
							// show it like a regular request.
							var item = new ContextAccessorWorkItem(0, null, "CONNECTED-CALLBACK", true, false, false, DispatcherPriority.Send, sourceThread);
							WorkItemExecuting.Fire(this, item);
							try
							{
								// A trailing degree sign marks a task as running. The finally
								// block writes the plain status text once the callback returns.
								CurrentOrLastExecutedTask = item.StatusText + "°";
								lock (this)
								{
									currentlyExecuting = new WorkContext(item, this);
								}
								this.OnPropertyChanged(CurrentlyExecutingProp);
								item.IsExecuting = true;
								connectedCallback(dataContext);
								item.IsExecuting = false;
							}
							finally
							{
								CurrentOrLastExecutedTask = item.StatusText;
								lock (this)
								{
									currentlyExecuting = null;
								}
								WorkItemDone.Fire(this, item);
								this.OnPropertyChanged(CurrentlyExecutingProp);
							}
						}
					};
				// Returns immediately. Connection errors never surface from this method; they go
				// to connectExceptionHandler or the dispatcher's unhandled-exception path.
				dispatcher.BeginInvoke(action, DispatcherPriority.Send);
			}
			catch
			{
				// Only exceptions from queuing the action itself land here. The accessor thread is
				// stopped and joined before the exception is rethrown.
				Shutdown();
				throw;
			}
		}

		/// <summary>
		/// Yield given action into TCA-thread.
		/// </summary>
		public ContextAccessorWorkItem ExecuteAgainstContext([NotNull] string statusText, Action<WorkContext> action, AsyncMode asyncMode = AsyncMode.Blocking, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			return ExecuteAgainstContextInternal(null, statusText, action, asyncMode, priority);
		}

		/// <summary>
		/// Yield given action into TCA-thread.
		/// </summary>
		/// <returns>True if the action was executed; false if it has been canceled by user interaction on progress callback.</returns>
		public bool ExecuteAgainstContext([NotNull] IProgressCallback pcb, Action<WorkContext> action, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			if (pcb == null) throw new ArgumentNullException("pcb");
			// Always runs as a blocking request. IsCanceled reports a request that was dropped
			// before its action started, for example because pcb.IsCanceled was already set when
			// the handler dequeued it.
			return !ExecuteAgainstContextInternal(pcb, pcb.CurrentProgressText, action, AsyncMode.Blocking, priority).IsCanceled;
		}

		/// <summary>
		/// Yield given action into TCA-thread.
		/// </summary>
		/// <returns>Return value of the given function.</returns>
		public T ExecuteAgainstContext<T>([NotNull] string statusText, [InstantHandle] Func<WorkContext, T> action, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			ContextAccessorWorkItem workItem;
			// The work item is discarded. When called from another thread, an exception thrown by
			// action still reaches the caller wrapped in a TargetInvocationException.
			return ExecuteAgainstContextInternal(null, statusText, action, priority, out workItem);
		}

		/// <summary>
		/// Yield given action into TCA-thread.
		/// </summary>
		/// <returns>True if the action was executed and given result object was set; false if the given action has been canceled by user interaction on progress callback.</returns>
		public bool ExecuteAgainstContext<T>([NotNull] IProgressCallback pcb, out T result, [InstantHandle] Func<WorkContext, T> action, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			if (pcb == null) throw new ArgumentNullException("pcb");
			ContextAccessorWorkItem workItem;
			result = ExecuteAgainstContextInternal(pcb, pcb.CurrentProgressText, action, priority, out workItem);
			// On cancellation the wrapped function never ran, so result keeps default(T).
			return !workItem.IsCanceled;
		}

		/// <summary>
		/// Yield given action into TCA-thread. Awaiting the method does not begin executing the given action immediately in another thread,
		/// rather, the task is being executed asynchronously on the TCA-thread itself, just as a lambda to Task.Run().
		/// Awaiting an exception-thrown once means that the code behind the await is getting asynchrounous scheduled (default), and exceptions are being delivered normally such as the async-method itself throws.
		/// </summary>
		public Task<T> ExecuteAgainstContextAsync<T>([NotNull] string statusText, Func<WorkContext, T> action, bool forceAsync, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			ContextAccessorWorkItem workItem;
			return ExecuteAgainstContextAsync(statusText, action, forceAsync, out workItem, priority);
		}

		public Task<T> ExecuteAgainstContextAsync<T>([NotNull] string statusText, Func<WorkContext, T> action, bool forceAsync, out ContextAccessorWorkItem workItem, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			TaskCompletionSource<T> source = new TaskCompletionSource<T>();
			ContextAccessorWorkItem item = null;
			EventHandler cancellationHandler = null;
			// The handler unsubscribes itself after firing, so one subscription cancels the task
			// at most once.
			cancellationHandler = (sender, args) =>
				{
					source.SetCanceled();
					item.Cancelled -= cancellationHandler;
				};
			// ForceAsync always queues the request. AsyncFromNonDispatcherThread queues only from
			// other threads and runs inline on the accessor thread. In the inline case the task is
			// already complete on return and item is still null inside the action, which the null
			// check in finally covers.
			workItem = item = ExecuteAgainstContextInternal(null, statusText, 
				context =>
				{
					try
					{
						// The task receives its result before Item.Result is filled, so
						// continuations can start before the item shows the result.
						T result = action(context);
						source.SetResult(result);
						context.Item.Result = result;
					}
					catch (Exception e)
					{
						// Exceptions go into the task instead of propagating. The dispatcher
						// therefore never sees them, and exceptionHandler is not invoked for these
						// requests.
						source.SetException(e);
					}
					finally
					{
						if (item != null)
						{
							item.Cancelled -= cancellationHandler;
						}
					}
				}, forceAsync ? AsyncMode.ForceAsync : AsyncMode.AsyncFromNonDispatcherThread, priority);
			// Subscribed after queuing. Cancelling a still-queued request afterwards completes the
			// returned task as canceled.
			item.Cancelled += cancellationHandler;
			return source.Task;
		}

		/// <summary>
		/// Calls the EF SaveChanges method in the TCA-thread.
		/// </summary>
		/// <returns>the return value of the save method</returns>
		public int SaveChanges()
		{
			return SaveChanges(DispatcherPriority.Normal);
		}

		/// <summary>
		/// Calls the EF SaveChanges method in the TCA-thread.
		/// </summary>
		/// <returns>the return value of the save method</returns>
		public int SaveChanges(DispatcherPriority priority)
		{
			// A blocking request: on the accessor thread it saves inline, and from any other
			// thread the caller waits until the queue reaches it.
			return ExecuteAgainstContext("SaveChanges (block)", InternalSaveChangesWithResult, priority);
		}

		/// <summary>
		/// Calls the EF SaveChanges method in the TCA-thread.
		/// </summary>
		/// <returns>the SaveChanges return value promise</returns>
		public Task<int> SaveChangesAsync(bool forceAsync, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			return ExecuteAgainstContextAsync("SaveChanges (async)", InternalSaveChangesWithResult, forceAsync, priority);
		}

		/// <summary>
		/// Invokes SaveChanges if the time elapsed since last save or the number of objects which changed (async and sync variant sums) exceeds a constant value.
		/// </summary>
		/// <returns>Whether the entity-framework is used for saving.</returns>
		public bool SaveChangesLazy(int changedEntities)
		{
			// Must run inside an action on the accessor thread, because InternalSaveChanges uses
			// currentlyExecuting as its work context. Example: three calls with 2000 changes each
			// give totals of 2000, 4000 and 6000. The third exceeds 5000 and saves, and the save's
			// SavingChanges event resets the counter and stopwatch. With no changes at all, a call
			// still saves once more than 45 seconds have passed since the last save.
			lazySaveCounter += changedEntities;
			var counter = lazySaveCounter;
			var elapsed = lazySaveTimer.Elapsed;
			if (counter > 5000 || elapsed > lazySaveInterval)
			{
				InternalSaveChanges();
				logger.Debug("save was lazy(+{3}) @ counter: {0} / elapsed: {1}; for: {2}", counter, elapsed, CurrentlyExecuting, changedEntities);
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Thread check hook; calls to this method are only compiled in DEBUG-builds.
		/// </summary>
		[Conditional("DEBUG")]
		public void CheckCorrectThread()
		{
		}

		/// <summary>
		/// Shutdowns this backend-thread and block this thread until shutdown completed.
		/// Any pending work items are not executed, and awaiting promises are not fulfilled.
		/// </summary>
		public void Shutdown()
		{
			// Join waits for TaskMethod to finish, including the final save and disposal of the
			// context. Called on the accessor thread itself, it would wait forever.
			AsyncShutdown();
			thread.Join();
		}

		/// <summary>
		/// Blocks the calling thread until the backend-thread has finished processing work items with a certain priority.
		/// </summary>
		public void WaitForIdle(DispatcherPriority specificPriority = DispatcherPriority.SystemIdle)
		{
			// The empty action is queued at the given priority, so it runs only after all pending
			// items of higher priority. Returning therefore means the queue has drained down to
			// that level. On the accessor thread it runs inline and returns at once.
			ExecuteAgainstContext("WaitForIdle-" + specificPriority, WaitForIdle, priority: specificPriority);
		}

		/// <summary>
		/// Rebuilds the given (sub-) context. Can be used to detached incorrectly attached objects.
		/// </summary>
		public void RebuildEntireContext(ref TContext context)
		{
			// Only the live context may be rebuilt, and only without pending changes. Only
			// Unchanged entities are moved to the new context.
			if (!ReferenceEquals(context, dataContext))
				throw new ArgumentException("Given context is not the current context!", "context");

			if (ContextTools.GetAllChanges(context.ObjectContext).Any())
				throw new ArgumentException("Context has dirty changes!", "context");

			// Entities are left on the old context, and disposed with it, when their IDetachable
			// reports a zero usage counter. That IDetachable is either the entity itself or the
			// Dependency of an IImplicitDetachable. Entities without such a link, or still in use,
			// are moved.
			var leaveBehindDetachableObjects = new HashSet<object>();
			Func<ObjectStateEntry, bool> filter = ose =>
				{
					var entity = ose.Entity;
					// since you have to delete relationship states alone in the contained handler of FK constraints,
					// we ignore them;
					// any entry which does not bundle an entity needs not to be detached
					if (ose.IsRelationship || entity == null)
						return false;

					// objects which implement IDetachable or IImplicitDetachable,
					// are 'under control' of interested entities which can specify customized behavior in case
					// an detachable object can not be detached
					// this is achieved by incrementing and decrementing the 'DetachPreventingUsageCounter'
					var detachable = entity as IDetachable;
					if (detachable == null)
					{
						var implicitDetachable = entity as IImplicitDetachable;
						if (implicitDetachable != null)
							detachable = implicitDetachable.Dependency;
					}

					if (detachable == null || detachable.DetachPreventingUsageCounter > 0)
						return true;

					leaveBehindDetachableObjects.Add(entity);
					return false;
				};

			// !!we must cache the state entries first! otherwise the enumeration fails since the detach calls below alter the enumerated collection itself
			ICollection<IEntityWithKey> toBeDetached = context.ObjectContext.ObjectStateManager.GetObjectStateEntries(EntityState.Unchanged).Where(filter).Select(ose => ose.Entity).Cast<IEntityWithKey>().ToList();

			logger.Info("detaching {0:n0} entities from old context", toBeDetached.Count);
			// Detaching runs in reverse order of the cached entries, grouped by entity set so the
			// log shows one count per set. Attaching later uses the original order.
			foreach (var byEntity in toBeDetached.Reverse().GroupBy(ewk => ewk.EntityKey.EntitySetName))
			{
				var entities = (ICollection<IEntityWithKey>)byEntity;
				logger.Debug("  {0:n0} x {1}", entities.Count, byEntity.Key);

				foreach (var entity in entities)
				{
					context.ObjectContext.Detach(entity);
				}
			}

			var oldContext = context;
			try
			{
				// The clone comes from the overridable factory with isCloning true and is already
				// subscribed to SavingChanges by CreateNewContext.
				context = CreateNewContext(true);
				context.ApplySettingsFrom(oldContext);

				// Assigned before attaching, so WorkContext.DB already returns the new context. If
				// attaching throws, this field keeps the new context while the finally block
				// disposes the old one.
				dataContext = context;

				logger.Info("attaching {0:n0} entities to new context", toBeDetached.Count);
				foreach (var entity in toBeDetached)
				{
					context.ObjectContext.Attach(entity);
				}

				{ // test whether any object survived the detach process
					// Counts entity entries still tracked by the old context, excluding those
					// deliberately left behind. Any count above zero means those entities were not
					// moved and go away with the old context.
					var alreadyAttachedCount = oldContext.ObjectContext.ObjectStateManager.GetObjectStateEntries(EntityState.Added | EntityState.Deleted | EntityState.Unchanged | EntityState.Modified)
						.Count(ose => !ose.IsRelationship && ose.Entity != null && !leaveBehindDetachableObjects.Contains(ose.Entity));
					if (alreadyAttachedCount > 0)
						logger.Fatal("lost {0:n0} entities which still are attached to old context!", alreadyAttachedCount);
				}
			}
			finally
			{
				// Unsubscribing first means the disposed old context can no longer reset the lazy
				// save counter and timer.
				oldContext.ObjectContext.SavingChanges -= DataContextOnSavingChanges;
				oldContext.Dispose();
			}
		}

		protected virtual int DoSaveChanges(TContext context, bool isShuttingDown)
		{
			// isShuttingDown is true for the final save in TaskMethod; otherwise it carries the
			// current IsShuttingDown value, so overrides can tell the two apart.
			return context.ObjectContext.SaveChanges();
		}

		private static void WaitForIdle(WorkContext context)
		{
			// Used as the queued action of the public WaitForIdle. The log line marks when the
			// queue reached the requested priority.
			logger.Trace("-- TCA now idle (for specified priority) --");
		}

		private T ExecuteAgainstContextInternal<T>([CanBeNull] IProgressCallback pcb, string statusText, [InstantHandle] Func<WorkContext, T> action, DispatcherPriority priority, out ContextAccessorWorkItem workItem)
		{
			// The wrapper copies the result into a captured local that is read after the blocking
			// call returns. It stays default(T) when the item was canceled before running.
			T result = default(T);
			Action<WorkContext> actionInternal = context =>
				{
					result = action(context);
					context.Item.Result = result;
				};
			workItem = ExecuteAgainstContextInternal(pcb, statusText, actionInternal, AsyncMode.Blocking, priority);
			return result;
		}

		private ContextAccessorWorkItem ExecuteAgainstContextInternal(IProgressCallback pcb, [NotNull] string statusText, Action<WorkContext> action, AsyncMode asyncMode = AsyncMode.Blocking, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			if (string.IsNullOrWhiteSpace(statusText))
				Debugger.Break();

			var sourceThread = Thread.CurrentThread;
			var inTcaThread = sourceThread.ManagedThreadId == thread.ManagedThreadId;
			var inGuiThread = userInterfaceThread != null && sourceThread.ManagedThreadId == userInterfaceThread.ManagedThreadId;
			// Example: AsyncFromNonDispatcherThread from the GUI thread makes isForcedAsync true
			// and queues the item; the same call on the accessor thread runs inline.
			var isForcedAsync = asyncMode == AsyncMode.ForceAsync || (asyncMode == AsyncMode.AsyncFromNonDispatcherThread && !inTcaThread);
			
			if (blockedByGuiThread && !inTcaThread)
				logger.Error("execute request '{0}' while other request is blocking GUI!", statusText);

			int currentWorkItemNumber;
			int? currentlyExecutingWorkItemNumber;
			// Example: with nothing executing, a counter at 7 and the highest started item at 6,
			// the new item gets 8 and records 7 as still ahead of it. Had item 7 already started,
			// highest+1 would equal 8 and null would be stored.
			lock (this)
			{
				currentWorkItemNumber = ++workItemCounter;

				if (CurrentlyExecuting == null)
				{
					var highest = highestProcessingStartedWorkItem + 1;
					currentlyExecutingWorkItemNumber = highest == currentWorkItemNumber ? (int?)null : highest;
				}
				else
				{
					currentlyExecutingWorkItemNumber = CurrentlyExecuting.InstanceNumber;
				}
			}

			var item = new ContextAccessorWorkItem(currentWorkItemNumber, currentlyExecutingWorkItemNumber, statusText, inTcaThread, inGuiThread, isForcedAsync, priority, sourceThread);
			if (pcb != null && pcb.IsBlockingUserFromDoingOtherStuff)
				item.SuppressLongRunningWarningsSinceUserIsBlockedByProgressDialog = true;
			// Always runs on the accessor thread, either from the dispatcher queue or inline.
			Action handlerBase = () =>
				{
					// Inline items carry no priority and were never enqueued, so only queued items
					// raise the dequeued event.
					if (item.Priority != null)
						WorkItemDequeued.Fire(this, item);

					// The cancel check and setting IsExecuting share the item's lock. A cancel
					// attempt from a waiting thread therefore either wins before execution starts
					// or finds the item executing.
					lock (item.CancellationSyncObj)
					{
						if (item.IsCanceled || (pcb != null && pcb.IsCanceled))
						{
							item.FireCancellationEvent();
							return;
						}
						else
						{
							item.IsExecuting = true;
							CurrentOrLastExecutedTask = item.StatusText + "°";
						}
					}

					// Disposing the WorkContext clears its owner. A context kept by the action
					// afterwards returns null from DB.
					using (var context = new WorkContext(item, this))
					{
						// the mechanism of executing against context does not support nested invocation via async call, which is why we preserve the current one (nesting such requests in lock calls blocks the remote thread, see reference to the locking object which is held)
						WorkContext parentContext;

						// A nested inline request saves the outer context here and restores it in
						// finally, so CurrentlyExecuting always names the innermost running item.
						lock (this)
						{
							parentContext = currentlyExecuting;
							item.ExecutionParent = CurrentlyExecuting;
							currentlyExecuting = context;
							highestProcessingStartedWorkItem = item.InstanceNumber;
						}
						try
						{
							WorkItemExecuting.Fire(this, item);
							this.OnPropertyChanged(CurrentlyExecutingProp);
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
							WorkItemDone.Fire(this, item);
							this.OnPropertyChanged(CurrentlyExecutingProp);
							// Runs longer than two seconds are logged as a warning, or at debug
							// level when the user is already blocked by a progress dialog.
							if (item.ExecutionTime.GetValueOrDefault().TotalSeconds > 2)
								logger.Log(item.SuppressLongRunningWarningsSinceUserIsBlockedByProgressDialog ? LogLevel.Debug : LogLevel.Warn, "db-dispatcher has been blocked longer than 2s (" + item.ExecutionTime.Value.TotalSeconds + ") by " + item);
						}
					}
				};
			// The error is stored on the item before rethrowing, so a waiting caller can see it. A
			// queued forced-async item that throws lets the exception reach the dispatcher's
			// unhandled-exception event.
			Action handler = () =>
				{
					try
					{
						handlerBase();
					}
					catch (Exception e)
					{
						item.Error = e;
						throw;
					}
				};
			// Three paths: queue and return, run inline on the accessor thread, or queue and wait
			// on the calling thread.
			if (isForcedAsync)
			{
				Trace.Assert(item.Priority.HasValue);
				WorkItemEnqueued.Fire(this, item);
				dispatcher.BeginInvoke(handler, priority);
			}
			else if (inTcaThread)
			{
				Trace.Assert(!item.Priority.HasValue);
				// when we are already in TCA-thread, we must not invoke dispatcher.Invoke since this would try to process messages of visual tree in this message-loop; which locks-up the TCA-thread
				// this might also be the case if the item-invocation is being triggered by non-DB procedures which have 'RecursionInhibitorLock'
				handler();
			}
			else
			{
				// Catching here keeps the exception inside the dispatcher call, so the wait loop
				// below ends normally. The waiting caller then rethrows it from item.Error.
				Action blockingHandler = () =>
					{
						try
						{
							if (pcb != null) pcb.SetProgressText(statusText);
							handler();
						}
						catch (Exception)
						{
							// exception handling is delegated to the TCA-Taskmethod, which will fire this exception to the constructor-given delegate
							// ReSharper disable once UnusedVariable // for debugging only
							var e = item.Error;
							Trace.Assert(item.Error != null);
						}
					};

				try
				{
					if (inGuiThread)
					{
						// Set before queuing, so requests arriving from other threads during this
						// wait are logged as errors.
						blockedByGuiThread = true;
					}

					Trace.Assert(item.Priority.HasValue);
					WorkItemEnqueued.Fire(this, item);
					if (pcb != null) pcb.SetProgressText(Resources.ContextAccessorWaiting);
					// Waiting in timed slices instead of one open-ended Wait lets the loop log
					// progress and react to cancellation.
					var invokeOp = dispatcher.BeginInvoke(blockingHandler, priority);

					// method will wait forever if something fails to be executed which is never set; hence we will log the current status as frequent as possible
					DispatcherOperationStatus invokeStatus;
					int hangedUpCount = 0;
					// more optimal timeout when blocking GUI-thread
					var timeout = inGuiThread ? .2 : 1.0;
					// Example: the GUI thread waits in 0.2-second slices, so the fifth unfinished
					// slice reports 1.0s; other threads use one-second slices. The loop ends on
					// completion, on abort or once the handler has stored an error.
					while ((invokeStatus = invokeOp.Wait(TimeSpan.FromSeconds(timeout))) != DispatcherOperationStatus.Completed && invokeStatus != DispatcherOperationStatus.Aborted && item.Error == null)
					{
						// Cancellation through the progress callback leaves the loop only when
						// CancelIfPendingInQueue returns true. Otherwise the caller keeps waiting.
						if (pcb != null && pcb.IsCanceled && item.CancelIfPendingInQueue())
							break;
						var invokeStatusText = string.Format("# {0} # [{2}-{3}] {1:n1}s for/in db-dispatcher", statusText, (++hangedUpCount) * timeout, invokeStatus, item.ThreadImpact);
						// Only a pending operation can be held up by another item. The executing
						// item is reported as the blocker unless it is this item itself.
						var blocking = invokeStatus == DispatcherOperationStatus.Pending ? CurrentlyExecuting : null;
						if (blocking == item)
							blocking = null;
						if (blocking != null)
						{
							// StackFrame(2) names the method two frames above this one on the
							// waiting thread.
							invokeStatusText += " blocked by #" + blocking + "# @ " + new StackFrame(2).GetMethod().Name;

							if (pcb != null)
							{
								lock (item.CancellationSyncObj)
								{
									// The blocker text is shown only while the item's
									// DelayTillExecuted has no value. The check runs under the
									// item's lock, which the handler also takes when the item
									// starts.
									if (!item.DelayTillExecuted.HasValue)
										pcb.SetProgressText(Resources.ContextAccessorWaiting + Environment.NewLine + Resources.ContextAccessorBlocked, blocking.StatusText);
								}
							}
						}
						else if (item.SuppressLongRunningWarningsSinceUserIsBlockedByProgressDialog)
						{
							// The log line is skipped only when no other item is blocking this
							// one.
							continue; // no warnings since this wait is 'invisible' to the user
						}
						var level = LogLevel.Warn;
						if (inGuiThread)
						{
							level = LogLevel.Error;
							invokeStatusText += " !!GUI-THREAD!!";
						}
						logger.Log(level, invokeStatusText);
					}
				}
				finally
				{
					// Cleared in finally, so the flag cannot stay set when waiting throws.
					if (inGuiThread)
					{
						blockedByGuiThread = false;
					}
				}

				if (item.Error != null)
				{
					// The original exception becomes the inner exception, and the status text is
					// added to the message.
					throw new TargetInvocationException("ExecuteAgainstContext: " + statusText, item.Error);
				}
			}

			return item;
		}

		private void AsyncShutdown()
		{
			// we cannot use Dispatcher.InvokeShutdown here since other threads must be able to acquire the shutdown state using 'IsShuttingDown'
			IsShuttingDown = true;
			// The shutdown is itself queued at SystemIdle priority, so queued items of higher
			// priority are dispatched first. Those items already see IsShuttingDown as true.
			dispatcher.BeginInvokeShutdown(DispatcherPriority.SystemIdle);
		}

		private void InternalSaveChanges()
		{
			// Uses the work context of the running item, so this works only from inside an action
			// on the accessor thread.
			InternalSaveChangesWithResult(currentlyExecuting);
		}

		private int InternalSaveChangesWithResult(WorkContext context)
		{
			return DoSaveChanges(context.DB, IsShuttingDown);
		}

		private TContext CreateNewContext(bool isCloning)
		{
			// A null, empty or blank connection string falls back to the parameterless constructor
			// of TContext.
			var context = string.IsNullOrWhiteSpace(contextConnectionString) ? new TContext() : CreateContextFromConnectionString(contextConnectionString, isCloning);
			// Every context created here is subscribed, so any save through it resets the lazy
			// save counter and timer.
			context.ObjectContext.SavingChanges += DataContextOnSavingChanges;
			return context;
		}

		private void TaskMethod(object arg)
		{
			// The lifetime of the accessor thread: publish the dispatcher, signal the constructor,
			// pump the queue, then make a last save and dispose the context.
			var mres = (ManualResetEventSlim)arg;
			dispatcher = Dispatcher.CurrentDispatcher;
			// Exceptions escaping queued handlers arrive here. What exceptionHandler returns
			// decides whether the loop keeps running.
			dispatcher.UnhandledException += ExceptionHandler;
			CurrentThreadIsThreadedContextAccessorDispatched = true;
			CurrentOrLastExecutedTask = "_initialized_";
			mres.Set();

			// Blocks until the shutdown request queued by AsyncShutdown is processed.
			Dispatcher.Run();

			if (dataContext != null)
			{
				try
				{
					DoSaveChanges(dataContext, true);
				}
				catch (Exception e)
				{
					// If the handler returns false, the exception ends the thread, after the
					// finally block has disposed the context.
					if (!exceptionHandler(e))
						throw;
				}
				finally
				{
					dataContext.ObjectContext.SavingChanges -= DataContextOnSavingChanges;
					dataContext.Dispose();
				}
			}
		}

		private void DataContextOnSavingChanges(object sender, EventArgs eventArgs)
		{
			// Raised by the context before it saves, so saves from any path reset the lazy save
			// state, including the final one in TaskMethod.
			lazySaveCounter = 0;
			lazySaveTimer.Restart();
		}

		private void ExceptionHandler(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			// Handled true keeps the loop alive. False lets the exception escape Dispatcher.Run,
			// so TaskMethod skips its final save and disposal.
			e.Handled = exceptionHandler(e.Exception);
		}

		public sealed class WorkContext : IDisposable
		{
			/// <summary>
			/// Handed to each action and valid only while that action runs.
			/// </summary>
			private readonly ContextAccessorWorkItem item;

			/// <summary>
			/// Cleared on dispose. DB then returns null, and SaveChangesLazy and
			/// RebuildEntireContext throw a null reference exception.
			/// </summary>
			private ThreadedContextAccessor<TContext> owner;

			internal WorkContext(ContextAccessorWorkItem item, ThreadedContextAccessor<TContext> owner)
			{
				this.item = item;
				this.owner = owner;
			}

			public ContextAccessorWorkItem Item
			{
				get
				{
					return item;
				}
			}

			public ThreadedContextAccessor<TContext> Accessor
			{
				get
				{
					return owner;
				}
			}

			public TContext DB
			{
				get
				{
					// Reads the accessor's field on every access, so after a rebuild it already
					// returns the new context.
					return owner == null ? null : owner.dataContext;
				}
			}

			void IDisposable.Dispose()
			{
				owner = null;
			}

			/// <summary>
			/// Increments the count of any delayed object (please go to the comments of 'SaveChangesLazy') and calls save if counter of objects  has reached an x-amount or a timeout occured
			/// </summary>
			public bool SaveChangesLazy(int changedEntities)
			{
				return owner.SaveChangesLazy(changedEntities);
			}

			public void RebuildEntireContext()
			{
				// The local copy is replaced by ref. The accessor's own field, which DB reads, is
				// updated inside the rebuild.
				var rctx = DB;
				owner.RebuildEntireContext(ref rctx);
			}

			[Obsolete("Use ExecuteAgainstContext with IProgressCallback overload instead (and an IProgressCallback instance which has IsBlockingUserFromDoingOtherStuff set to true)")]
			public void SuppressLongRunningWarningsSinceUserIsBlockedByProgressDialog()
			{
				// Sets the same flag a blocking progress callback sets before queuing. It affects
				// the two-second log level and any later warnings in the wait loop.
				Item.SuppressLongRunningWarningsSinceUserIsBlockedByProgressDialog = true;
			}
		}
	}
}
