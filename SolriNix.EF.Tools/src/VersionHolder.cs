using System;
using System.Reflection;
using SolriNix.Public.Basics;

/// <summary>
///  Holds the version information of the library.
/// </summary>
internal class VersionHolder : IVersionHolder
{
	internal const string SuiteName = "CommonLibrary";
	internal const string DeploymentState = "Lib";
	internal const string VersionMajor = "4";
	internal const string VersionMinor = "03";
	internal const string VersionYear = "16";
	internal const string VersionYearRange = "2005-2016";
	internal const string VersionMonth = "05";
	internal const string VersionDay = "19";
	internal const string DayRevision = "00129";
	internal const string VersionControlSystemID = "bfa00c96ef2a3eed7e785374f94a16130badc543";
	internal const string CompanyName = "SolriNix";
	internal const string Century = "20";
	internal const string CombinedSuiteAndAppName = "CommonLibrary";
	internal const string CopyrightString = "Copyright © 2005-2016 SolriNix - Germany";
	internal const string InformationalVersion = "4.03";
	internal const string PrimaryVersion = "4.0316";
	internal const string AssemblyVersion = "4.0316.0519.*";
	internal const string AssemblyFileVersion = "4.0316.0519.00129";
	private const string AssemblyVersionBase = "4.0316.0519.";

	/// <summary>
	/// Created during type initialization, so the constructor's year check runs before any static
	/// member is first used. A failure there surfaces as a TypeInitializationException.
	/// </summary>
	internal static readonly VersionHolder InternalInstance = new VersionHolder();

	private VersionHolder()
	{
		// GetBuildDate puts Century in front of VersionYear before parsing, so a year of any other
		// length would give a wrong four-digit year.
		if (VersionYear.Length != 2)
			throw new ArgumentOutOfRangeException("VersionYear", "muss zweistellig sein");
	}

	/// <summary>
	///  Gets the single instance.
	/// </summary>
	public static IVersionHolder Instance
	{
		get { return InternalInstance; }
	}

	/// <summary>
	///  Gets the build date.
	/// </summary>
	public DateTime BuildDate
	{
		get
		{
			bool hasTime;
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
	///  Gets the file version.
	/// </summary>
	public Version Version
	{
		// Parses the four-part file version string. The assembly version constant is not used here
		// because its last part is a wildcard.
		get { return new Version(AssemblyFileVersion); }
	}

	bool IVersionHolder.HasDebugCompilerSwitch
	{
		get { return false; }
	}

	bool IVersionHolder.HasTraceCompilerSwitch
	{
		get { return true; }
	}

	/// <summary>
	///  Builds the descriptive build string.
	/// </summary>
	public static string BuildGeneratorString()
	{
		bool hasTime;
		var buildDate = GetBuildDate(out hasTime);
		var format = "yyyy-MM-dd";
		// GetBuildDate always sets hasTime to true, so the hour and minute always appear in the
		// string.
		if (hasTime)
			format += " HH:mm";
		return string.Format("{0} {1} v{2}-{3} [{4}]",
			CompanyName, CombinedSuiteAndAppName, AssemblyFileVersion, DeploymentState, buildDate.ToString(format));
	}

	public override string ToString()
	{
		return BuildGeneratorString();
	}

	private static DateTime GetBuildDate(out bool hasTime)
	{
		var year  = int.Parse(Century + VersionYear);
		var month = int.Parse(VersionMonth);
		var day   = int.Parse(VersionDay);
		Version version;
		DateTime buildDate;
		// When the day constant parses to 57, the date is instead counted as the running assembly
		// version's Build number of days from the fixed base date in the code. Otherwise it comes
		// from the year, month and day constants.
		if (day == 57) {
			var assemblyName = new AssemblyName(typeof(VersionHolder).Assembly.FullName);
			version   = assemblyName.Version;
			buildDate = new DateTime(2000, 1, 1).AddDays(version.Build);
		} else {
			buildDate = new DateTime(year, month, day);
			var assemblyName = new AssemblyName(typeof(VersionHolder).Assembly.FullName);
			version = assemblyName.Version;
		}
		// Both branches add the assembly version's Revision in two-second steps. For example, a
		// Revision of 300 adds 600 seconds, which is ten minutes.
		buildDate = buildDate.AddSeconds(version.Revision * 2);
		hasTime   = true;
		return buildDate;
	}
}
