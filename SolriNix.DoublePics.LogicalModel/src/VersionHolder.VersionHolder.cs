using System;
using System.ComponentModel.Composition;
using System.Reflection;
using SolriNix.Public.Basics;

/// <summary>
/// Constants may refer to ones declared later, so AssemblyVersionBase sitting below its users is
/// fine. It yields Major.MinorYear.MonthDay with a trailing dot: AssemblyFileVersion appends
/// DayRevision to give four fields, while AssemblyVersion appends an asterisk.
/// </summary>
internal class VersionHolder : IVersionHolder
{
	/// <summary>
	/// name of suite
	/// </summary>
	internal const string SuiteName = "DoublePics";
	/// <summary>
	/// current dev-status
	/// </summary>
	internal const string DeploymentState = "RTM";
	/// <summary>
	/// Major-number (1-999) according to rule for incompatible schema-changes
	/// </summary>
	internal const string VersionMajor = @"5";
	/// <summary>
	/// Minor-number (1-99) according to rule for not-backwards compatible schema-changes
	/// </summary>
	internal const string VersionMinor = @"00";

	/// <summary>
	/// copyright-range of suite
	/// </summary>
	internal const string VersionYearRange = "1998-2016";
	/// <summary>
	/// 2-digit-string of year of version-committment
	/// </summary>
	internal const string VersionYear = "16";
	/// <summary>
	/// 2-digit-string of month of version-committment
	/// </summary>
	internal const string VersionMonth = "05";
	/// <summary>
	/// 2-digit-string of day of version-committment
	/// </summary>
	internal const string VersionDay = "20";
	/// <summary>
	/// 5-digit revision based on number of milliseconds at day (defined by VersionDay)
	/// </summary>
	internal const string DayRevision = "00135";
	/// <summary>
	/// SHA1-Cheksum of CVS
	/// </summary>
	internal const string VersionControlSystemID = "01f39a08231d908656083fc6875295c86b5bbfbb";

	/// <summary>
	/// identification name of x-way-client
	/// </summary>
	internal const string AppNameXWaysClient = "X-Ways-Client";
	/// <summary>
	/// identification name of cockpit-app
	/// </summary>
	internal const string AppNameCockpit = "Cockpit";
	/// <summary>
	/// identification name of server-app
	/// </summary>
	internal const string AppNameServer = "SERVER";
	/// <summary>
	/// identification name of one-click-report-application
	/// </summary>
	internal const string AppNameOneClickReport = "One-Click-Report";
	/// <summary>
	/// identification name of job-status-monitor (7 chars)
	/// </summary>
	internal const string AppNameJobStatusMonitor = "MONITOR";
	/// <summary>
	/// identification name of garden-client (6 chars)
	/// </summary>
	internal const string AppNameClient = "Client";
	/// <summary>
	/// identification name of Video-Frame-Capture-Application
	/// </summary>
	internal const string AppNameSceneDetector = "VideoSceneGrabber";

	/// <summary>
	/// identification name of Packager app (8 chars)
	/// </summary>
	internal const string AppNamePackager = "Packager";

	/// <summary>
	/// name of company
	/// </summary>
	internal const string CompanyName = "SolriNix";
	/// <summary>
	/// base century of versioning
	/// </summary>
	internal const string Century = "20";
	/// <summary>
	/// combined string of suite- and app-name
	/// </summary>
	internal const string CombinedSuiteAndAppName = SuiteName;
	/// <summary>
	/// copyright-string
	/// </summary>
	internal const string CopyrightString = "Copyright © " + VersionYearRange + " " + CompanyName + " - " + "Germany";
	/// <summary>
	/// (informational) version of assembly
	/// </summary>
	internal const string InformationalVersion = VersionMajor + "." + VersionMinor;
	/// <summary>
	/// primary build-number
	/// </summary>
	internal const string PrimaryVersion = VersionMajor + "." + VersionMinor + VersionYear;
	/// <summary>
	/// version of assembly (first two fields) including build- and revision-indicator
	/// </summary>
	internal const string AssemblyVersion = AssemblyVersionBase + "*";
	/// <summary>
	/// version of assembly
	/// </summary>
	internal const string AssemblyFileVersion = AssemblyVersionBase + DayRevision;

	/// <summary>
	/// base-string of version of assemblies
	/// </summary>
	private const string AssemblyVersionBase = VersionMajor + "." + VersionMinor + VersionYear + "." + VersionMonth + VersionDay + ".";

	/// <summary>
	/// instance of holder-information
	/// </summary>
	internal static readonly VersionHolder InternalInstance = new VersionHolder();

	#region construction

	/// <summary>
	/// private contructor hides construction
	/// </summary>
	private VersionHolder()
	{
		// Runs once, while the static InternalInstance is initialized. A throw here surfaces as a
		// TypeInitializationException on first use of the class, so a VersionYear of the wrong
		// length breaks every caller.
		if (VersionYear.Length != 2)
			throw new ArgumentOutOfRangeException(nameof(VersionYear), "muss zweistellig sein");
	}

	/// <summary>
	/// access instance
	/// </summary>
	public static IVersionHolder Instance
	{
		get { return InternalInstance; }
	}

	#endregion

	#region data provider

	/// <summary>
	/// get build-date based on the version of current assembly
	/// </summary>
	public DateTime BuildDate
	{
		get
		{
			bool hasTime;
			// The time flag is discarded, but the returned date still carries the time part added
			// from the revision.
			return GetBuildDate(out hasTime);
		}
	}

	#endregion

	#region IVersionHolder-Implementation

	/// <summary>
	/// company name
	/// </summary>
	string IVersionHolder.CompanyName
	{
		get { return CompanyName; }
	}

	/// <summary>
	/// name of suite
	/// </summary>
	string IVersionHolder.SuiteName
	{
		get { return SuiteName; }
	}

	/// <summary>
	/// assemly file version
	/// </summary>
	string IVersionHolder.AssemblyFileVersion
	{
		get { return AssemblyFileVersion; }
	}

	/// <summary>
	/// major version-number
	/// </summary>
	string IVersionHolder.VersionMajor
	{
		get { return VersionMajor; }
	}

	/// <summary>
	/// developerversion
	/// </summary>
	string IVersionHolder.InformationalVersion
	{
		get { return InformationalVersion; }
	}

	/// <summary>
	/// copyright string
	/// </summary>
	string IVersionHolder.CopyrightString
	{
		get { return CopyrightString; }
	}

	/// <summary>
	/// implementation of CVS-ID
	/// </summary>
	string IVersionHolder.VersionControlSystemID
	{
		get { return VersionControlSystemID; }
	}

	/// <summary>
	/// det version of this suite
	/// </summary>
	public Version Version
	{
		// Version parses the four dot-separated fields of the file-version string and accepts
		// leading zeros, so a field written "00" becomes 0.
		get { return new Version(AssemblyFileVersion); }
	}

	/// <summary>
	/// is any debug-compiler switch set
	/// </summary>
	bool IVersionHolder.HasDebugCompilerSwitch
	{
		get { return false; }
	}

	/// <summary>
	/// is any trace-compiler switch set
	/// </summary>
	bool IVersionHolder.HasTraceCompilerSwitch
	{
		get { return true; }
	}

	#endregion

	/// <summary>
	/// create generator-string
	/// </summary>
	/// <returns></returns>
	public static string BuildGeneratorString()
	{
		bool hasTime;
		var rec = GetBuildDate(out hasTime);

		var format = "yyyy-MM-dd";
		// GetBuildDate always sets hasTime to true, so hour and minute are always appended.
		if (hasTime) format += " HH:mm";

		// The text reads as company, suite, "v" plus the file version, a hyphen and the deployment
		// state, then the build date in square brackets. The state RTM therefore appears as "-RTM"
		// directly after the version.
		return String.Format(
			"{0} {1} v{2}-{3} [{4}]",
			CompanyName, SuiteName, AssemblyFileVersion, DeploymentState, rec.ToString(format));
	}

	/// <summary>
	/// string-representation of version
	/// </summary>
	public override string ToString()
	{
		return BuildGeneratorString();
	}

	/// <summary>
	/// convert build-version to date
	/// </summary>
	/// <param name="hasTime"></param>
	/// <returns></returns>
	private static DateTime GetBuildDate(out bool hasTime)
	{
		// Concatenating the two strings forms the year, and the constructor's length check keeps
		// VersionYear at two characters so the result has four digits.
		var year = int.Parse(Century + VersionYear);
		// int.Parse accepts a leading zero, as in "07".
		var month = int.Parse(VersionMonth);
		var day = int.Parse(VersionDay);

		DateTime result;

		Version assemblyVersion;
		// Only when the day constant is 57 is the date taken from the assembly instead of the
		// constants. Build counts days from the base date in the code, so Build 10 gives the tenth
		// day after it.
		if (day == 57)
		{
			var assemblyName = new AssemblyName(typeof(VersionHolder).Assembly.FullName);
			assemblyVersion = assemblyName.Version;
			result = new DateTime(2000, 1, 1).AddDays(assemblyVersion.Build);
		}
		else
		{
			// DateTime throws ArgumentOutOfRangeException if the month and day constants do not
			// form a real calendar date.
			result = new DateTime(year, month, day);
			assemblyVersion = (new AssemblyName(typeof(VersionHolder).Assembly.FullName)).Version;
		}

		// Both branches add the revision in two-second steps, so Revision 1800 adds 3600 seconds,
		// one hour past midnight of the computed day.
		result = result.AddSeconds(2 * assemblyVersion.Revision);
		hasTime = true;
		return result;
	}
}
