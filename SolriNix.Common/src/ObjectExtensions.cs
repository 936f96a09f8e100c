/*
 * Fluent helpers on any object: Tee runs an action on the object and hands the object on, Let
 * turns the object into something else inside an expression.
 */
using System;

namespace SolriNix.Common
{
	public static class ObjectExtensions
	{
		public static T Tee<T>(this T obj, Action<T> action)
		{
			action(obj);
			return obj;
		}

		public static TResult Let<T, TResult>(this T obj, Func<T, TResult> func)
		{
			return func(obj);
		}
	}
}
