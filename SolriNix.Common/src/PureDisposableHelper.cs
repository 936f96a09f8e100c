/*
 * A disposable that runs an action once when it is disposed and then reports itself disposed.
 * With isRethrowErrorsActive an error of the action reaches the caller of Dispose; otherwise it is
 * logged and dropped. Create sets a property to a value at once and to another value on dispose.
 */
using System;
using System.Threading;
using SolriNix.Public.Basics;
using NLog;

namespace SolriNix.Common
{
	public sealed class PureDisposableHelper : IDisposableWithInfo
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private readonly bool isRethrowErrorsActive;
		private Action onDispose;

		public PureDisposableHelper(Action onDispose, bool isRethrowErrorsActive)
		{
			this.onDispose = onDispose;
			this.isRethrowErrorsActive = isRethrowErrorsActive;
		}

		public bool IsDisposed { get; private set; }

		public event EventHandler Disposed;

		/// <summary>
		/// Example: Create(false, topmost, true) sets topmost to false now and back to true on dispose.
		/// </summary>
		public static PureDisposableHelper Create<T>(T value, IGenericValueProperty<T> property, T valueOnDispose)
		{
			property.Value = value;
			return new PureDisposableHelper(() => property.Value = valueOnDispose, true);
		}

		public void Dispose()
		{
			var action = Interlocked.Exchange(ref this.onDispose, null);
			if (action == null)
			{
				return;
			}
			try
			{
				action();
			}
			catch (Exception e)
			{
				if (this.isRethrowErrorsActive)
				{
					throw;
				}
				logger.Error(e, "error while disposing");
			}
			finally
			{
				this.IsDisposed = true;
				this.Disposed.Fire(this);
			}
		}
	}
}
