/*
 * Small function helpers. The class shares its name with System.Func<...>, but not its arity, so
 * "Func.PassThrough" finds this class.
 */
using System;
using System.Reflection;

namespace SolriNix.Common
{
	public static class Func
	{
		public static T PassThrough<T>(T value)
		{
			return value;
		}

		public static IDisposable RunOnDispose(Action action, bool allowRepeatedRuns = false)
		{
			return DisposableHelpers.RunOnDispose(action, allowRepeatedRuns);
		}

		/// <summary>
		/// Binds the static method to a delegate of the field's type and stores it there.
		/// </summary>
		public static void CreateDelegate<TDelegate>(MethodInfo method, ref TDelegate target)
			where TDelegate : class
		{
			target = (TDelegate)(object)Delegate.CreateDelegate(typeof(TDelegate), method);
		}
	}

	public static class SynchronizationContextExtensions
	{
		/// <summary>
		/// Queues action(state) on the context, typed.
		/// </summary>
		public static void Post<T>(this System.Threading.SynchronizationContext context, T state, Action<T> action)
		{
			context.Post(s => action((T)s), state);
		}
	}
}
