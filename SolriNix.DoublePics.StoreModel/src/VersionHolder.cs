/*
 * Holds build identity constants and exposes them through IVersionHolder and a single static
 * instance. The constructor checks that the year constant has exactly two characters. BuildDate
 * and BuildGeneratorString both rely on GetBuildDate, which joins the century and year constants
 * with month and day and adds a time of day taken from the assembly version's revision.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using SolriNix.Public.Basics;

internal class VersionHolder : IVersionHolder
{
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

	internal const string AppNameXWaysClient = "X-Ways-Client";
	internal const string AppNameCockpit = @"Cockpit";
	internal const string AppNameServer = @"SERVER";
	internal const string AppNameOneClickReport = @"One-Click-Report";
	internal const string AppNameJobStatusMonitor = @"MONITOR";
	internal const string AppNameClient = @"Client";
	internal const string AppNameSceneDetector = @"VideoSceneGrabber";
	internal const string AppNamePackager = @"Packager";

	internal const string CompanyName = "SolriNix";
	internal const string Century = "20";

	internal const string CombinedSuiteAndAppName = SuiteName;

	internal const string CopyrightString = "Copyright © 1998-2016 SolriNix - Germany";

	internal const string InformationalVersion = "5.00";

	internal const string PrimaryVersion = "5.0016";

	internal const string AssemblyVersion = "5.0016.0520.*";

	internal const string AssemblyFileVersion = "5.0016.0520.00135";

	private const string AssemblyVersionBase = "5.0016.0520.";

	/// <summary>
	///     Eine Instanz, die den Client-aktuellen Versionsstand angibt.
	/// </summary>
	[SuppressMessage("Microsoft.Design", "CA1053:StaticHolderTypesShouldNotHaveConstructors")]
	internal static readonly VersionHolder InternalInstance = new VersionHolder();

	/// <summary>
	/// InternalInstance is created in a static initializer, so a year constant whose length is not
	/// 2 throws here and surfaces as a TypeInitializationException on first use of the class.
	/// </summary>
	private VersionHolder() : base()
	{
		if (VersionYear.Length != 2)
		{
			throw new ArgumentOutOfRangeException("VersionYear", "muss zweistellig sein");
		}
	}

	public static IVersionHolder Instance
	{
		get { return InternalInstance; }
	}

	/// <summary>
	///     Gibt den Erstellungszeitpunkt zurück.
	/// </summary>
	public DateTime BuildDate
	{
		get
		{
			bool hasTime;
			// The hasTime flag is discarded; only the date value is returned.
			return GetBuildDate(out hasTime);
		}
	}

	string IVersionHolder.CompanyName
	{
		get { return CompanyName; }
	}

	string IVersionHolder.SuiteName
	{
		get { return SuiteName; }
	}

	string IVersionHolder.AssemblyFileVersion
	{
		get { return AssemblyFileVersion; }
	}

	string IVersionHolder.VersionMajor
	{
		get { return VersionMajor; }
	}

	string IVersionHolder.InformationalVersion
	{
		get { return InformationalVersion; }
	}

	string IVersionHolder.CopyrightString
	{
		get { return CopyrightString; }
	}

	string IVersionHolder.VersionControlSystemID
	{
		get { return VersionControlSystemID; }
	}

	/// <summary>
	///     Gibt eine <see cref="Version">Version</see> zurück, die dem aktuellen Versionsstand entspricht.
	/// </summary>
	public Version Version
	{
		// Parsed from the four-part file version string each time it is read.
		get { return new Version(AssemblyFileVersion); }
	}

	/// <summary>
	/// Fixed values: the debug switch is reported as off and the trace switch as on.
	/// </summary>
	bool IVersionHolder.HasDebugCompilerSwitch
	{
		get
		{
			return false;
		}
	}

	bool IVersionHolder.HasTraceCompilerSwitch
	{
		get
		{
			return true;
		}
	}

	/// <summary>
	///     Gibt die Versionsstand-Information mit Firma, Produkt, Version und Erstellungszeitpunkt zurück.
	/// </summary>
	public static string BuildGeneratorString()
	{
		bool hasTime;
		var dt = GetBuildDate(out hasTime);
		// GetBuildDate always sets hasTime, so the stamp always takes the form yyyy-MM-dd HH:mm.
		const string ufTimeStamp = @"yyyy-MM-dd";
		var timeStampFormat = ufTimeStamp;
		if (hasTime)
			timeStampFormat += @" HH:mm";
		// Formatted with the invariant culture: company and suite, the file version after "v", the
		// deployment state after "-", and the build stamp in brackets.
		return String.Format(CultureInfo.InvariantCulture, @"{0} {1} v{2}-{3} [{4}]", CompanyName, SuiteName, AssemblyFileVersion,
			DeploymentState, dt.ToString(timeStampFormat));
	}

	public override string ToString()
	{
		return BuildGeneratorString();
	}

	private static DateTime GetBuildDate(out bool hasTime)
	{
		// The century and year are concatenated as text before parsing, which equals 100 times the
		// century plus the two-digit year.
		var year = int.Parse(Century + VersionYear);
		var month = int.Parse(VersionMonth);
		var day = int.Parse(VersionDay);

		DateTime buildDate;
		Version assy;
		// When the day constant equals 57, the constants are not used: the date is the assembly
		// version's Build number counted in days from a fixed base date. Otherwise the date comes
		// from year, month and day, and the assembly version supplies only the revision.
		if (day == 57)
		{
			var assyName = new AssemblyName(typeof (VersionHolder).Assembly.FullName);
			assy = assyName.Version;
			buildDate = new DateTime(2000, 1, 1).AddDays(assy.Build);
		}
		else
		{
			buildDate = new DateTime(year, month, day);
			var assyName = new AssemblyName(typeof (VersionHolder).Assembly.FullName);
			assy = assyName.Version;
		}
		// The revision counts two-second steps, e.g. revision 18000 adds 36000 seconds, giving
		// 10:00. This matches the .NET rule that a '*' revision holds half the seconds since local
		// midnight.
		buildDate = buildDate.AddSeconds(assy.Revision*2);
		hasTime = true;
		return buildDate;
	}
}
