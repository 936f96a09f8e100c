/*
 * Debugging aids: stop in an attached debugger at suspicious places. IsDortarenValidatedUser would
 * unlock developer extras (all processor cores, louder logging, the SQL window); it is always false,
 * so no user gets them.
 */
using System.Diagnostics;

namespace SolriNix.Common
{
	public static class DebuggerTools
	{
		public static bool IsDortarenValidatedUser
		{
			get { return false; }
		}

		/// <summary>
		/// Writes the message to the debug output and breaks, but only when a debugger is attached.
		/// </summary>
		public static void Break(string message)
		{
			if (!Debugger.IsAttached)
			{
				return;
			}

			Debug.WriteLine(message);
			Debugger.Break();
		}

		public static void BreakWhen(bool condition, string message)
		{
			if (condition)
			{
				Break(message);
			}
		}
	}
}
