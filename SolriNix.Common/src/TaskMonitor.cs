/*
 * Makes a running task bindable: the view binds to IsCompleted, Result and Exception, which are
 * announced when the task ends, instead of waiting for the task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolriNix.Common
{
	public sealed class TaskMonitor<T> : PureNotifyPropertyChangedBase
	{
		internal TaskMonitor(Task<T> task)
		{
			this.Task = task;
			if (!task.IsCompleted)
			{
				// Announced on the creator's context (the UI thread) when there is one.
				var scheduler = SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current;
				task.ContinueWith(t => this.AllPropertiesChanged(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, scheduler);
			}
		}

		public Task<T> Task { get; private set; }

		public bool IsCompleted
		{
			get { return this.Task.IsCompleted; }
		}

		/// <summary>
		/// The task's result once it ran to completion, else the default value.
		/// </summary>
		public T Result
		{
			get { return this.Task.Status == TaskStatus.RanToCompletion ? this.Task.Result : default(T); }
		}

		/// <summary>
		/// The failure of a faulted task (the single inner exception where there is only one).
		/// </summary>
		public Exception Exception
		{
			get
			{
				var aggregate = this.Task.Exception;
				return aggregate == null ? null : aggregate.InnerExceptions.Count == 1 ? aggregate.InnerException : aggregate;
			}
		}
	}

	public static class TaskMonitorExtensions
	{
		public static TaskMonitor<T> CreateMonitor<T>(this Task<T> task)
		{
			return new TaskMonitor<T>(task);
		}
	}
}
