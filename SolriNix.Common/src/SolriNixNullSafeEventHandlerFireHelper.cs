/*
 * Raises events without the null check at every call site: a handler that nobody subscribed is
 * simply skipped. The WPF variant runs each subscriber on the dispatcher thread its target belongs
 * to (or on the given dispatcher). They stand in the root namespace SolriNix, so that code anywhere
 * below it finds them without a using directive, as the callers expect.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Threading;
using SolriNix.Common;

namespace SolriNix
{
	public static class SolriNixNullSafeEventHandlerFireHelper
	{
		public static void Fire(this EventHandler handler, object sender = null)
		{
			if (handler != null)
			{
				handler(sender, EventArgs.Empty);
			}
		}

		public static void Fire<T>(this EventHandler<T> handler, object sender, T args)
			where T : EventArgs
		{
			if (handler != null)
			{
				handler(sender, args);
			}
		}

		public static void Fire<T>(this GenericObjectEventHandler<T> handler, object sender, T data)
		{
			if (handler != null)
			{
				handler(sender, new GenericObjectEventArgs<T>(data));
			}
		}

		public static void FireIfNotNull<T>(this GenericObjectEventHandler<T> handler, object sender, T data)
		{
			Fire(handler, sender, data);
		}

		/// <summary>
		/// Raises the change of the property the lambda names.
		/// </summary>
		public static void Fire<TSender, TProp>(this PropertyChangedEventHandler handler, TSender sender, Expression<Func<TSender, TProp>> property)
		{
			if (handler != null)
			{
				handler(sender, new PropertyChangedEventArgs(PureNotifyPropertyChangedBaseExtensions.GetPropertyName(property)));
			}
		}
	}

	public static class SolriNixNullSafeEventHandlerFireHelperForWpf
	{
		/// <summary>
		/// Each subscriber whose target is bound to another dispatcher thread is invoked there
		/// (synchronously); all others are invoked directly.
		/// </summary>
		public static void FireSynchronized(this EventHandler handler, object sender)
		{
			if (handler == null)
			{
				return;
			}

			foreach (EventHandler single in handler.GetInvocationList())
			{
				var dispatcherObject = single.Target as DispatcherObject;
				if (dispatcherObject != null && !dispatcherObject.CheckAccess())
				{
					dispatcherObject.Dispatcher.Invoke(single, sender, EventArgs.Empty);
				}
				else
				{
					single(sender, EventArgs.Empty);
				}
			}
		}

		public static void FireSynchronized(this EventHandler handler, Dispatcher dispatcher, object sender)
		{
			if (handler == null)
			{
				return;
			}

			if (dispatcher == null || dispatcher.CheckAccess())
			{
				handler(sender, EventArgs.Empty);
			}
			else
			{
				dispatcher.Invoke(handler, sender, EventArgs.Empty);
			}
		}
	}
}
