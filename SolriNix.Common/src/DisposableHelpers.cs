/*
 * Small helpers for disposing: dispose a field and clear it, dispose many objects, and wrap an
 * action into an IDisposable so it runs at the end of a using block.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SolriNix.Common
{
	public static class DisposableHelpers
	{
		/// <summary>
		/// Clears the field first and then disposes the object it held; a null field is left alone.
		/// </summary>
		public static void DisposeAndSetNull<T>(ref T disposable)
			where T : class, IDisposable
		{
			var obj = disposable;
			disposable = null;
			if (obj != null)
			{
				obj.Dispose();
			}
		}

		/// <summary>
		/// As DisposeAndSetNull, for fields whose type need not be disposable: the object is disposed
		/// only if it is, and the field is reset to its default either way.
		/// </summary>
		public static void DisposeIfDisposableAndSetNull<T>(ref T obj)
		{
			var disposable = obj as IDisposable;
			obj = default(T);
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}

		/// <summary>
		/// Disposes every item that is not null, in order.
		/// </summary>
		public static void DisposeAll<T>(this IEnumerable<T> disposables)
			where T : IDisposable
		{
			foreach (var disposable in disposables)
			{
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
		}

		/// <summary>
		/// Calls Dispose also where the class implements it explicitly; null is ignored.
		/// </summary>
		public static void DisposeExplicitly(this IDisposable disposable)
		{
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}

		/// <summary>
		/// Returns an object whose Dispose runs the action: once, unless allowRepeatedRuns is set.
		/// </summary>
		public static IDisposable RunOnDispose(this Action action, bool allowRepeatedRuns = false)
		{
			return new ActionOnDispose(action, allowRepeatedRuns);
		}

		private sealed class ActionOnDispose : IDisposable
		{
			private readonly bool allowRepeatedRuns;
			private Action action;

			public ActionOnDispose(Action action, bool allowRepeatedRuns)
			{
				this.action = action;
				this.allowRepeatedRuns = allowRepeatedRuns;
			}

			public void Dispose()
			{
				var toRun = this.allowRepeatedRuns ? this.action : Interlocked.Exchange(ref this.action, null);
				if (toRun != null)
				{
					toRun();
				}
			}
		}
	}

	public static class Disposable
	{
		/// <summary>
		/// An object whose Dispose does nothing.
		/// </summary>
		public static readonly IDisposable Empty = new EmptyDisposable();

		private sealed class EmptyDisposable : IDisposable
		{
			public void Dispose()
			{
			}
		}
	}

	/// <summary>
	/// A disposable object that tells whether it was disposed and raises Disposed when it is.
	/// </summary>
	public interface IDisposableWithInfo : IDisposable
	{
		bool IsDisposed { get; }

		event EventHandler Disposed;
	}
}
