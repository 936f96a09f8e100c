/*
 * Typed shortcuts for the System.Enum helpers.
 */
using System;

namespace SolriNix.Common
{
	public static class EnumExtensions
	{
		/// <summary>
		/// All values of the enum in the order of their numbers.
		/// </summary>
		public static T[] GetAllValues<T>()
			where T : struct
		{
			return (T[])Enum.GetValues(typeof(T));
		}

		/// <summary>
		/// Parses a member name or number; throws ArgumentException for an unknown name.
		/// </summary>
		public static T Parse<T>(this string value, bool ignoreCase)
			where T : struct
		{
			return (T)Enum.Parse(typeof(T), value, ignoreCase);
		}
	}
}
