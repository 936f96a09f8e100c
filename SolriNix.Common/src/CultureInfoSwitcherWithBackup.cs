/*
 * Switches the current thread to another culture (formatting and UI texts) until it is disposed,
 * then restores the previous cultures.
 */
using System;
using System.Globalization;
using System.Threading;

namespace SolriNix.Common
{
	public sealed class CultureInfoSwitcherWithBackup : IDisposable
	{
		private readonly CultureInfo previousCulture;
		private readonly CultureInfo previousUICulture;

		public CultureInfoSwitcherWithBackup(string cultureName)
		{
			var thread = Thread.CurrentThread;
			this.previousCulture = thread.CurrentCulture;
			this.previousUICulture = thread.CurrentUICulture;
			thread.CurrentCulture = thread.CurrentUICulture = CultureInfo.GetCultureInfo(cultureName);
		}

		public void Dispose()
		{
			Thread.CurrentThread.CurrentCulture = this.previousCulture;
			Thread.CurrentThread.CurrentUICulture = this.previousUICulture;
		}
	}
}
