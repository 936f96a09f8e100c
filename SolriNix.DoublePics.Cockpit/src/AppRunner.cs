/*
 * The program's entry point. It reads the command line of the taskbar jump tasks ("NODB" starts
 * without reopening the last database, "lang:de" and "lang:en" force the user interface language),
 * shows the splash screen through RuntimeVersionChecker (which also checks the runtime and the
 * shared control resources), sets up error reporting and the usage statistics (sent only when the
 * user allows it in the options), loads the licence, and then creates and runs App, whose OnStartup
 * builds the main window. The splash stays until the main window closes it through
 * CloseSplashMethod. StopWatchedTraceOutput logs start-up and shut-down steps with the time since
 * the program started.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO.Packaging;
using System.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.Cockpit.Properties;
using SolriNix.WPF.Controls;
using SolriNix.XMLDsig;
using NLog;

namespace SolriNix.DoublePics.Cockpit
{
	public static class AppRunner
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		private static readonly Stopwatch sinceStart = Stopwatch.StartNew();
		private static Action closeSplash;

		[STAThread]
		public static int Main(string[] args)
		{
			foreach (var arg in args)
			{
				if (arg.Equals("NODB", StringComparison.OrdinalIgnoreCase))
				{
					// No database is reopened at start; the next opened one is remembered again.
					Settings.Default.LastUsedDbBaseName = null;
				}
				else if (arg.StartsWith("lang:", StringComparison.OrdinalIgnoreCase))
				{
					var culture = CultureInfo.GetCultureInfo(arg.Substring("lang:".Length));
					CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = culture;
					Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = culture;
				}
			}

			StopWatchedTraceOutput("AppRunner: runtime check and splash");
			// The pack scheme is known to Uri only once PackUriHelper is used (App has not yet run).
			if (!RuntimeVersionChecker.Check403Installed(new Uri("Images/splash.png", UriKind.Relative), out closeSplash,
				new Uri(PackUriHelper.UriSchemePack + "://application:,,,/SolriNix.DoublePics.Cockpit;component/Images/splash.png")))
			{
				return 1;
			}

			StopWatchedTraceOutput("AppRunner: error reports, usage statistics, licence");
			ExceptionReporting.Initialize(VersionHolder.Instance, Settings.Default);
			AnonymousAppUsageCollector.Initialize(VersionHolder.Instance, () => Settings.Default.AnonymousUsageStatistics);
			LicenseInformation.Initialize(LicenseWrapper.Create(VersionHolder.Instance));

			StopWatchedTraceOutput("AppRunner: App");
			var app = new App();
			app.InitializeComponent();
			int exitCode = app.Run();

			StopWatchedTraceOutput("AppRunner: done, exit code " + exitCode);
			return exitCode;
		}

		/// <summary>
		/// Closes the splash screen; later calls do nothing.
		/// </summary>
		public static void CloseSplashMethod()
		{
			closeSplash?.Invoke();
		}

		public static void StopWatchedTraceOutput(string text)
		{
			logger.Trace("{0:n0} ms: {1}", sinceStart.ElapsedMilliseconds, text);
		}
	}
}
