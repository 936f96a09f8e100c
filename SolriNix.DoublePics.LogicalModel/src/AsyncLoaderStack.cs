/*
 * Runs queued actions on three fixed pools of background threads: one thread per logical processor
 * for CPU work, four for local disk and ten for network storage. Callers add a target and an
 * action to the matching blocking collection, and that pool's threads take the items and call the
 * action on the target. The target is held either strongly or weakly. The threads start on first
 * use of the class and run until ShutdownLoaderThread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Threading;
using NLog;

namespace SolriNix.DoublePics.LogicalModel
{
	/// <summary>
	/// This class holds an action-driven ThreadStack
	/// </summary>
	public static class AsyncLoaderStack
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// QueueItems that have to deal with allocations of many cores of a computer
		/// </summary>
		private static readonly BlockingCollection<ILoaderQueueItem> cpuLoaderQueue =
			new BlockingCollection<ILoaderQueueItem>(new ConcurrentStack<ILoaderQueueItem>());

		/// <summary>
		/// QueueItems that have to deal with allocations of a local HDD or SSD
		/// </summary>
		private static readonly BlockingCollection<ILoaderQueueItem> diskLoaderQueue =
			new BlockingCollection<ILoaderQueueItem>(new ConcurrentStack<ILoaderQueueItem>());

		/// <summary>
		/// QueueItems that have to deal with allocations of a network storage
		/// </summary>
		private static readonly BlockingCollection<ILoaderQueueItem> netLoaderQueue =
			new BlockingCollection<ILoaderQueueItem>(new ConcurrentStack<ILoaderQueueItem>());

		/// <summary>
		/// Static field initializers run in textual order, so the three queues already exist when
		/// this runs. ToArray drains the lazy iterators, which is what actually starts the threads.
		/// With 8 logical processors this gives 8 + 4 + 10 = 22 threads.
		/// </summary>
		private static readonly Thread[] loaderThreads =
			BuildThreads(Environment.ProcessorCount, "CPU", cpuLoaderQueue)
				.Concat(BuildThreads(4,                  "IO",  diskLoaderQueue))
				.Concat(BuildThreads(10,                 "NET", netLoaderQueue))
				.ToArray();

		/// <summary>
		/// Checked before every item, so items still queued at shutdown are dropped rather than
		/// run.
		/// </summary>
		private static bool shutdown;

		/// <summary>
		/// A ConcurrentStack backs each queue, so items are taken last-in first-out: the newest
		/// request runs before older ones still waiting.
		/// </summary>
		public static void AddToCpuLoaderQueue<T>(T target, Action<T> executor)
		{
			cpuLoaderQueue.Add(LoaderQueueItem<T>.Create(target, executor));
		}

		/// <summary>
		/// If the target has been collected by the time a thread reaches this item, the action is
		/// skipped and nothing is reported.
		/// </summary>
		public static void AddWeakReferencedToCpuLoaderQueue<T>(T target, Action<T> executor)
			where T : class
		{
			cpuLoaderQueue.Add(WeakReferencedLoaderQueueItem<T>.Create(target, executor));
		}

		public static void AddToDiskLoaderQueue<T>(T target, Action<T> executor)
		{
			diskLoaderQueue.Add(LoaderQueueItem<T>.Create(target, executor));
		}

		public static void AddWeakReferencedToDiskLoaderQueue<T>(T target, Action<T> executor)
			where T : class
		{
			diskLoaderQueue.Add(WeakReferencedLoaderQueueItem<T>.Create(target, executor));
		}

		public static void AddToNetworkLoaderQueue<T>(T target, Action<T> executor)
		{
			netLoaderQueue.Add(LoaderQueueItem<T>.Create(target, executor));
		}

		public static void AddWeakReferencedToNetworkLoaderQueue<T>(T target, Action<T> executor)
			where T : class
		{
			netLoaderQueue.Add(WeakReferencedLoaderQueueItem<T>.Create(target, executor));
		}

		/// <summary>
		/// The flag stops threads before their next item, CompleteAdding releases threads waiting
		/// on an empty queue, and Join waits for items still executing. Any later Add call throws
		/// InvalidOperationException.
		/// </summary>
		public static void ShutdownLoaderThread()
		{
			shutdown = true;

			cpuLoaderQueue.CompleteAdding();
			diskLoaderQueue.CompleteAdding();
			netLoaderQueue.CompleteAdding();

			foreach (var thread in loaderThreads)
			{
				thread.Join();
			}
		}

		private static IEnumerable<Thread> BuildThreads(int count, string prefix, BlockingCollection<ILoaderQueueItem> queue)
		{
			Contract.Requires(count > 0);

			for (var i = 0; i < count; ++i)
			{
				var threadName = $"{prefix}-LT-{i + 1}/{count}";

				var thread = new Thread(LoaderThreadProc) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = threadName };
				thread.Start(queue);

				yield return thread;
			}
		}

		/// <summary>
		/// GetConsumingEnumerable blocks while the queue is empty and ends once adding is complete
		/// and the queue is drained. An exception from an item is logged and the loop continues, so
		/// one failing item does not end the thread.
		/// </summary>
		private static void LoaderThreadProc(object threadstartData)
		{
			var queue = (BlockingCollection<ILoaderQueueItem>) threadstartData;
			foreach (var item in queue.GetConsumingEnumerable())
			{
				try
				{
					if (shutdown) return;
					item.Execute();
				}
				catch (Exception ex)
				{
					logger.Fatal(ex, "ex in load-Thread: {0}", ex.Message);
				}
			}
		}

		private sealed class WeakReferencedLoaderQueueItem<T> : ILoaderQueueItem
			where T : class
		{
			private readonly WeakReference<T> weakRef;
			private readonly Action<T> executor;

			internal WeakReferencedLoaderQueueItem(T target, Action<T> executor)
			{
				Contract.Requires(target != null);
				Contract.Requires(executor != null);

				weakRef = new WeakReference<T>(target);
				this.executor = executor;
			}

			public static ILoaderQueueItem Create(T target, Action<T> executor)
			{
				return new WeakReferencedLoaderQueueItem<T>(target, executor);
			}

			public void Execute()
			{
				T localtarget;
				if (!weakRef.TryGetTarget(out localtarget)) return; // target was already collected
				executor(localtarget);
			}
		}

		private sealed class LoaderQueueItem<T> : ILoaderQueueItem
		{
			private readonly T target;
			private readonly Action<T> executor;

			private LoaderQueueItem(T target, Action<T> executor)
			{
				Contract.Requires(target != null);
				Contract.Requires(executor != null);

				this.target = target;
				this.executor = executor;
			}

			public static ILoaderQueueItem Create(T target, Action<T> executor)
			{
				return new LoaderQueueItem<T>(target, executor);
			}

			public void Execute()
			{
				executor(target);
			}
		}

		private interface ILoaderQueueItem
		{
			void Execute();
		}
	}
}
