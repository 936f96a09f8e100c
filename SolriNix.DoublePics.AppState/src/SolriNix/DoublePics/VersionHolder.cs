using System;
using System.Diagnostics;
using System.Reflection;
using SolriNix.Public.Basics;

#pragma warning disable 0436

namespace SolriNix.DoublePics
{
	/// <summary>
	/// Contains basic properties describing this assembly
	/// for version control, bug tracking, report exports
	/// and general diagnositics.
	/// </summary>
	/// <remarks>
	///
	/// ATTENTION: no resource is provided for this class -
	/// you must no translate and no convert to an resource
	/// for it.
	/// </remarks>
	internal class VersionHolder : IVersionHolder
	{
		// Best Practice -- these are the unchanging parts of all ProductInfoHolder
		// classes within the entire solution
		internal const string CompanyName = "SolriNix";
		/// <summary>
		/// Joined as text in front of the two-digit VersionYear before parsing, so Century "20" and
		/// a year of "09" give 2009.
		/// </summary>
		internal const string Century = "20";

		/// <summary>
		/// Suite and product names must not contain blank characters or commas.
		/// </summary>
		internal const string CombinedSuiteAndAppName = SuiteName;
		internal const string CopyrightString = "Copyright © 1998-2016 " + CompanyName + " - Germany";
		internal const string InformationalVersion = "5.00";

		// Best Practice -- these are the changing parts of the ProductInfoHolder
		// concerning this assembly
		internal const string PrimaryVersion = "5.0016";
		/// <summary>
		/// The trailing asterisk lets the build fill in the revision as half the seconds since
		/// local midnight, and GetBuildDate reads that value back from the loaded assembly to get
		/// the time of day.
		/// </summary>
		internal const string AssemblyVersion = AssemblyVersionBase + "*";
		internal const string AssemblyFileVersion = AssemblyVersionBase + DayRevision;
		private const string AssemblyVersionBase = "5.0016" + ".0520.";

		// Next line may **ONLY** be changed in multi version environments and only manually
		internal const string SuiteName = "DoublePics";

		internal const string DeploymentState = "RTM";
		internal const string VersionMajor = "5";
		internal const string VersionMinor = "00";
		internal const string VersionYearRange = "1998-2016";
		internal const string VersionYear = "16";
		internal const string VersionMonth = "05";
		internal const string VersionDay = "20";

		internal const string DayRevision = "00135";
		internal const string VersionControlSystemID = "01f39a08231d908656083fc6875295c86b5bbfbb";

		#region Minor Version Numbers

		/// <summary>
		/// AppName shipped with X-Ways Client Tools
		/// </summary>
		internal const string AppNameXWaysClient = "X-Ways-Client";
		internal const string AppNameCockpit = "Cockpit";
		internal const string AppNameServer = "SERVER";

		internal const string AppNameOneClickReport = "One-Click-Report";

		/// <summary>
		/// AppName for the JobStatusMonitor.exe
		/// </summary>
		internal const string AppNameJobStatusMonitor = "MONITOR";

		/// <summary>
		/// AppName for the PublicationBrowser
		/// </summary>
		internal const string AppNameClient = "Client";

		/// <summary>
		/// AppName for the SceneDetector
		/// </summary>
		internal const string AppNameSceneDetector = "VideoSceneGrabber";

		/// <summary>
		/// AppName for the ConfigPackager
		/// </summary>
		internal const string AppNamePackager = "Packager";

		#endregion

		/// <summary>
		/// Singleton instance.
		/// </summary>
		internal static readonly VersionHolder InternalInstance = new VersionHolder();

		private VersionHolder()
		{
			// GetBuildDate joins Century and VersionYear as strings, so any length other than two
			// would shift the year. The throw would happen while the static InternalInstance is
			// initialized, surfacing as a TypeInitializationException on first use of the class.
			if (VersionHolder.VersionYear.Length != 2)
				throw new ArgumentOutOfRangeException("VersionYear", "muss zweistellig sein");
		}

		/// <summary>
		/// Singleton instance.
		/// </summary>
		public static IVersionHolder Instance { get { return VersionHolder.InternalInstance; } }

		/// <summary>
		/// Returns the assembly file's build date in UTC format.
		/// </summary>
		public DateTime BuildDate { get { bool hasTime; return GetBuildDate(out hasTime); } }

		#region Assembly Delivered and Calculated Version Info

		string IVersionHolder.CompanyName { [DebuggerStepThrough]get { return CompanyName; } }
		string IVersionHolder.SuiteName { [DebuggerStepThrough]get { return VersionHolder.SuiteName; } }
		string IVersionHolder.AssemblyFileVersion { [DebuggerStepThrough]get { return AssemblyFileVersion; } }
		string IVersionHolder.VersionMajor { [DebuggerStepThrough]get { return VersionMajor; } }
		string IVersionHolder.InformationalVersion { [DebuggerStepThrough]get { return InformationalVersion; } }
		string IVersionHolder.CopyrightString { [DebuggerStepThrough]get { return CopyrightString; } }
		string IVersionHolder.VersionControlSystemID { [DebuggerStepThrough]get { return VersionControlSystemID; } }
		/// <summary>
		/// A new Version is parsed on every read, and each dot-separated part of
		/// AssemblyFileVersion must be a non-negative integer or the parse throws.
		/// </summary>
		public Version Version { [DebuggerStepThrough] get { return new Version(AssemblyFileVersion); } }
		bool IVersionHolder.HasDebugCompilerSwitch { get { return false; } }
		bool IVersionHolder.HasTraceCompilerSwitch { get { return true; } }

		#endregion

		/// <summary>
		/// Returns a generated version string that includes the compiler step execution time.
		/// </summary>
		/// <returns>
		/// Returns a string containing the various generated version details.
		/// </returns>
		[DebuggerStepThrough]
		public static String BuildGeneratorString()
		{
			bool hasTime;
			DateTime dt = GetBuildDate(out hasTime);
			string format = "yyyy-MM-dd";
			// GetBuildDate always reports a time, so the hours and minutes are always appended.
			if (hasTime)
			{
				format += " HH:mm";
			}
			// Produces text shaped like "SolriNix DoublePics v5.0016.0520.00135-RTM [yyyy-MM-dd
			// HH:mm]".
			return string.Format("{0} {1} v{2}-{3} [{4}]", VersionHolder.CompanyName, VersionHolder.SuiteName,
													  VersionHolder.AssemblyFileVersion, DeploymentState,
													  dt.ToString(format));
		}

		/// <summary>
		/// Returns a fully qualified version of this object as a string.
		/// </summary>
		/// <returns>
		/// Returns a string containing the version information.
		/// </returns>
		[DebuggerStepThrough]
		public override String ToString()
		{
			return BuildGeneratorString();
		}

		[DebuggerStepThrough]
		private static DateTime GetBuildDate(out bool hasTime)
		{
			int year = int.Parse(Century + VersionYear);
			int month = int.Parse(VersionHolder.VersionMonth);
			int day = int.Parse(VersionHolder.VersionDay);
			DateTime dt;
			Version ver;
			// A day value of 57 selects the fallback that takes the calendar day from the
			// assembly's build number, counted as days from the base date below, instead of from
			// the date constants.
			if (day == 57)
			{
				// das ist für Positionen von Software die vor 2007 geschrieben wurden
				AssemblyName an = new AssemblyName(typeof(VersionHolder).Assembly.FullName);
				ver = an.Version;
				dt = new DateTime(2000, 1, 1).AddDays(ver.Build);
			}
			else
			{
				// The date comes from the constants, but the revision still comes from the loaded
				// assembly's version rather than from DayRevision.
				dt = new DateTime(year, month, day);
				AssemblyName an = new AssemblyName(typeof(VersionHolder).Assembly.FullName);
				ver = an.Version;
			}
			// Doubling the revision restores the seconds since midnight, so revision 21600 adds
			// 43200 seconds and gives 12:00. The resulting DateTime has Kind Unspecified.
			dt = dt.AddSeconds(ver.Revision * 2);
			hasTime = true;
			return dt;
		}
	}
}

#pragma warning restore 0436
