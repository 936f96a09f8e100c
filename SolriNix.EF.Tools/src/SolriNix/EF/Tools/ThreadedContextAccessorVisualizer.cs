/*
 * Mirrors a ThreadedContextAccessor's work items into three observable lists that change only on
 * one Dispatcher's thread, while worker threads raise the accessor's events. Each handler updates
 * counters at once on the calling thread, then posts the list change to the dispatcher at idle
 * priority. Executing and done changes also make the worker wait for the dispatcher, unless it is
 * the calling thread or seems blocked. A DispatcherTimer on that thread drops done items thirty
 * seconds after their last status update, always aiming at the oldest one. The timer object is
 * also the lock for the highest number and the blocked flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using SolriNix.Common;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.EF.Tools
{
	/// <summary>
	/// I mirror the work items of a <see cref="ThreadedContextAccessor"/> into observable collections
	/// (waiting, executing, done) which are only modified in the thread of the given <see cref="Dispatcher"/>,
	/// so GUI elements can observe them while worker threads enqueue and execute work items.
	/// </summary>
	public sealed class ThreadedContextAccessorVisualizer : PureNotifyPropertyChangedBase, IDisposable
	{
		/// <summary>
		/// SystemIdle means list updates run only after all other pending dispatcher work, so a
		/// busy GUI delays them.
		/// </summary>
		private const DispatcherPriority DefaultDispatcherPriority = DispatcherPriority.SystemIdle;
		private static readonly TimeSpan DoneVisibleLifetime = TimeSpan.FromSeconds(30);
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private static readonly PropCache<ThreadedContextAccessorVisualizer, int> QueueLengthProp
			= Prop<ThreadedContextAccessorVisualizer, int>(() => tcav => tcav.QueueLength);

		private static readonly PropCache<ThreadedContextAccessorVisualizer, int> HighestWorkItemNumberProp
			= Prop<ThreadedContextAccessorVisualizer, int>(() => tcav => tcav.HighestWorkItemNumber);

		private static readonly PropCache<ThreadedContextAccessorVisualizer, bool> RemoveDoneItemsDelayedProp
			= Prop<ThreadedContextAccessorVisualizer, bool>(() => tcav => tcav.RemoveDoneItemsDelayed);

		private readonly ThreadedContextAccessor accessor;
		private readonly Dispatcher dispatcher;
		private readonly DispatcherTimer timer;
		private int queueLength;
		private int highestWorkItemNumber;
		private bool removeDoneItemsDelayed = true;
		/// <summary>
		/// Read by worker threads without the lock; set when Dispatch gives up waiting and cleared
		/// once OnDeblockHandler runs, so callers in between stop waiting.
		/// </summary>
		private volatile bool dispatcherBlockedElsewhere;

		private readonly ObservableCollection<ContextAccessorWorkItem> waiting
			= new ObservableCollection<ContextAccessorWorkItem>();

		private readonly ObservableCollection<ContextAccessorWorkItem> executing
			= new ObservableCollection<ContextAccessorWorkItem>();

		private readonly ObservableCollection<ContextAccessorWorkItem> done
			= new ObservableCollection<ContextAccessorWorkItem>();

		public ThreadedContextAccessorVisualizer(
			[NotNull] ThreadedContextAccessor accessor,
			[NotNull] Dispatcher dispatcher
			)
		{
			if (accessor == null)
				throw new ArgumentNullException("accessor");
			if (dispatcher == null)
				throw new ArgumentNullException("dispatcher");

			this.accessor = accessor;
			this.dispatcher = dispatcher;
			// Starts disabled; CalculateNextTimerTick enables it only while a done item is waiting
			// to expire.
			timer =
				new DispatcherTimer(DispatcherPriority.SystemIdle, dispatcher)
				{
					IsEnabled = false
				};
			timer.Tick += TimerOnTick;
			accessor.WorkItemEnqueued += AccessorOnWorkItemEnqueued;
			accessor.WorkItemDequeued += AccessorOnWorkItemDequeued;
			accessor.WorkItemExecuting += AccessorOnWorkItemExecuting;
			accessor.WorkItemDone += AccessorOnWorkItemDone;
		}


		public bool RemoveDoneItemsDelayed
		{
			get
			{
				return removeDoneItemsDelayed;
			}
			set
			{
				// Only a real change reschedules: switching off disables the timer, switching on
				// aims it at the oldest done item.
				if (this.ChangeAndNotify(ref removeDoneItemsDelayed, value, RemoveDoneItemsDelayedProp))
					CalculateNextTimerTick();
			}
		}

		public int QueueLength
		{
			get
			{
				// Changed with Interlocked on worker threads, so it can run ahead of the Waiting
				// list, which updates later on the dispatcher.
				return queueLength;
			}
		}

		public int HighestWorkItemNumber
		{
			get
			{
				// Same lock as NotifyHighestWorkItemNumber, so a reader never sees a half-finished
				// compare and update.
				lock (timer)
					return highestWorkItemNumber;
			}
		}

		/// <summary>
		/// The lists are handed out as is; change them only on the dispatcher thread, like the
		/// handlers do.
		/// </summary>
		public ICollection<ContextAccessorWorkItem> Waiting
		{
			get
			{
				return waiting;
			}
		}

		public ICollection<ContextAccessorWorkItem> Executing
		{
			get
			{
				return executing;
			}
		}

		public ICollection<ContextAccessorWorkItem> Done
		{
			get
			{
				return done;
			}
		}

		public void Dispose()
		{
			accessor.WorkItemEnqueued -= AccessorOnWorkItemEnqueued;
			accessor.WorkItemDequeued -= AccessorOnWorkItemDequeued;
			accessor.WorkItemExecuting -= AccessorOnWorkItemExecuting;
			accessor.WorkItemDone -= AccessorOnWorkItemDone;
		}

		/// <summary>
		/// Called in the worker thread that enqueues the work item.
		/// </summary>
		private void AccessorOnWorkItemEnqueued(object sender, GenericObjectEventArgs<ContextAccessorWorkItem> e)
		{
			var item = e.Data;
			// Insertion compares Priority.Value of every waiting item, so an item without a
			// priority cannot be placed.
			Trace.Assert(item.Priority != null, "items being added to the waiting queue MUST have a priority!");
			var priority = item.Priority.Value;
			Interlocked.Increment(ref queueLength);
			NotifyQueueLengthChanged();
			NotifyHighestWorkItemNumber(item);
			Action handler = () =>
			{
				// NOTE: this is an inserting based priority queue.
				//       IT ASSUMES the waiting list ordered descending by priority!
				var index = waiting.Count - 1;
				if (index > -1 && waiting[index].Priority.Value < priority)
				{
					while (index > 0 && waiting[index - 1].Priority.Value < priority)
						index--;
					waiting.Insert(index, item);
				}
				else
					waiting.Add(item);
			};
			// The enqueuing thread never waits for the GUI.
			Dispatch(handler, dontBlock: true);
		}

		private void AccessorOnWorkItemDequeued(object sender, GenericObjectEventArgs<ContextAccessorWorkItem> e)
		{
			Interlocked.Decrement(ref queueLength);
			NotifyQueueLengthChanged();
			Action handler = () =>
			{
				// Posted at the same priority as the insert, so the dispatcher handles the earlier
				// insert first.
				waiting.Remove(e.Data);
			};
			Dispatch(handler, dontBlock: true);
		}

		private void AccessorOnWorkItemExecuting(object sender, GenericObjectEventArgs<ContextAccessorWorkItem> e)
		{
			NotifyHighestWorkItemNumber(e.Data);
			Action handler = () =>
			{
				executing.Add(e.Data);
			};
			// Waits so the display shows the item as executing before the worker goes on.
			Dispatch(handler);
		}

		private void AccessorOnWorkItemDone(object sender, GenericObjectEventArgs<ContextAccessorWorkItem> e)
		{
			Action handler = () =>
			{
				executing.Remove(e.Data);
				// Items that finished earlier under this parent are moved into its Children and
				// their parent link cleared, so they are not matched again.
				var children =
					done
						.Where(item => item.ExecutionParent == e.Data)
						.ToArray()
					;
				if (children.Length > 0)
				{
					e.Data.Children = children;
					foreach (var child in children)
					{
						done.Remove(child);
						child.ExecutionParent = null;
					}
				}
				// Newest goes first, so the last item is the oldest and expires first.
				done.Insert(0, e.Data);
				e.Data.ResetStatusUpdateAge();
				// A running timer already aims at an older item that expires sooner, so it needs
				// no change.
				if (!timer.IsEnabled)
					// the timer is disabled only if we don't have anything pending
					CalculateNextTimerTick();
			};
			Dispatch(handler);
		}

		private void TimerOnTick(object sender, EventArgs eventArgs)
		{
			if (removeDoneItemsDelayed)
			{
				// A snapshot is needed because removing from the collection while enumerating it
				// would throw.
				foreach
				(
					var item
					in
					done
						.Where(item => item.StatusUpdateAge >= DoneVisibleLifetime)
						.ToArray()
				)
					done.Remove(item);
			}
			CalculateNextTimerTick();
		}

		private void CalculateNextTimerTick()
		{
			// With delayed removal off, lastDone is null, the timer stops and done items stay.
			var lastDone =
				removeDoneItemsDelayed
					? done.LastOrDefault()
					: null;

			if (lastDone != null)
			{
				// Example: age 12s gives an 18s interval; age 31s gives minus 1s, raised to 10ms
				// because DispatcherTimer rejects a negative interval.
				var timeToRemove = DoneVisibleLifetime - lastDone.StatusUpdateAge;
				if (timeToRemove < TimeSpan.Zero)
					timeToRemove = TimeSpan.FromMilliseconds(10);
				timer.Interval = timeToRemove;
			}
			timer.IsEnabled = lastDone != null;
		}

		private void NotifyHighestWorkItemNumber(ContextAccessorWorkItem item)
		{
			bool isHighest;
			lock (timer)
			{
				// Compare and store under the lock, so a lower number from another thread cannot
				// overwrite a higher one.
				isHighest = item.InstanceNumber > highestWorkItemNumber;
				if (isHighest)
					highestWorkItemNumber = item.InstanceNumber;
			}
			if (isHighest)
			{
				Action handler = () => OnPropertyChanged(HighestWorkItemNumberProp);
				// Send is the highest priority, so property notices run before the idle list
				// updates.
				dispatcher.BeginInvoke(handler, DispatcherPriority.Send);
			}
		}

		private void NotifyQueueLengthChanged()
		{
			Action handler = () =>
			{
				OnPropertyChanged(QueueLengthProp);
			};
			dispatcher.BeginInvoke(handler, DispatcherPriority.Send);
		}

		private void Dispatch(Action handler, bool dontBlock = false)
		{
			var handle =
				dispatcher
					.BeginInvoke(handler, DefaultDispatcherPriority)
				;
			// On the dispatcher's own thread the posted handler can't run until this returns, so
			// waiting would hang.
			if (dontBlock || Thread.CurrentThread == dispatcher.Thread)
				return;

			const int maxTries = 3;
			int tries = 0;
			// Each try waits up to one second; since tries is checked last, four timed-out waits
			// pass before tries reaches 3 and the loop ends.
			while (!dispatcherBlockedElsewhere
				&& !accessor.IsBlockingGuiThread
				&& handle.Wait(TimeSpan.FromSeconds(1)) != DispatcherOperationStatus.Completed
				&& tries < maxTries)
				logger.Warn("waiting for display to get in sync... {0}", ++tries);

			if (tries >= maxTries)
			{
				lock (timer)
				{
					// Checked again under the lock, so only one thread posts OnDeblockHandler.
					if (!dispatcherBlockedElsewhere)
					{
						logger.Error("Max retries reached -- assuming dispatcherBlockedElsewhere");
						dispatcherBlockedElsewhere = true;
						// This idle-priority message runs only once the dispatcher works through
						// its queue again, which then clears the flag.
						dispatcher.BeginInvoke(new Action(OnDeblockHandler), DefaultDispatcherPriority);
					}
				}
			}
		}

		private void OnDeblockHandler()
		{
			logger.Warn("reset dispatcherBlockedElsewhere via processed dispatcher message");
			lock (timer)
				dispatcherBlockedElsewhere = false;
		}
	}
}
