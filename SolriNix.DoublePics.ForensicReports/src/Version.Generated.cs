using System;
using SolriNix.Public.Basics;

internal class VersionHolder : IVersionHolder
{
	internal static readonly VersionHolder InternalInstance = new VersionHolder();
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
	internal const string AppNameCockpit = "Cockpit";
	internal const string AppNameServer = "SERVER";
	internal const string AppNameOneClickReport = "One-Click-Report";
	internal const string AppNameJobStatusMonitor = "MONITOR";
	internal const string AppNameClient = "Client";
	internal const string AppNameSceneDetector = "VideoSceneGrabber";
	internal const string AppNamePackager = "Packager";
	internal const string CompanyName = "SolriNix";
	internal const string Century = "20";
	internal const string CombinedSuiteAndAppName = SuiteName;
	internal const string CopyrightString = "Copyright © 1998-2016 SolriNix - Germany";
	internal const string InformationalVersion = VersionMajor + "." + VersionMinor;
	internal const string PrimaryVersion = VersionMajor + "." + VersionMinor + VersionYear;
	internal const string AssemblyVersion = PrimaryVersion + "." + VersionMonth + VersionDay + ".*";
	internal const string AssemblyFileVersion = PrimaryVersion + "." + VersionMonth + VersionDay + "." + DayRevision;
	private const string AssemblyVersionBase = PrimaryVersion + "." + VersionMonth + VersionDay + ".";

	private VersionHolder()
	{
		if (VersionYear.Length != 2)
		{
			// ReSharper disable once LocalizableElement
			throw new ArgumentOutOfRangeException(nameof(VersionYear), "muss zweistellig sein");
		}
	}

	public static IVersionHolder Instance => InternalInstance;

	public DateTime BuildDate => GetBuildDate(out _);

	string IVersionHolder.CompanyName => CompanyName;

	string IVersionHolder.SuiteName => SuiteName;

	string IVersionHolder.AssemblyFileVersion => AssemblyFileVersion;

	string IVersionHolder.VersionMajor => VersionMajor;

	string IVersionHolder.InformationalVersion => InformationalVersion;

	string IVersionHolder.CopyrightString => CopyrightString;

	string IVersionHolder.VersionControlSystemID => VersionControlSystemID;

	public Version Version => new Version(AssemblyFileVersion);

	bool IVersionHolder.HasDebugCompilerSwitch =>
#if DEBUG
			true;
#else
		false;
#endif

	bool IVersionHolder.HasTraceCompilerSwitch =>
#if TRACE
			true;
#else
		false;
#endif

	public static string BuildGeneratorString()
	{
		var buildDate = GetBuildDate(out var supportsTime);

		var format = "yyyy-MM-dd";

		if (supportsTime)
		{
			format += " HH:mm";
		}

		return string.Format(
			"{0} {1} v{2}-{3} [{4}]",
			CompanyName,
			SuiteName,
			AssemblyFileVersion,
			DeploymentState,
			buildDate.ToString(format)
		);
	}

	public override string ToString()
	{
		return BuildGeneratorString();
	}

	private static DateTime GetBuildDate(out bool hasTime)
	{
		var year = int.Parse(VersionYear.Length == 2 ? Century + VersionYear : VersionYear);
		var month = int.Parse(VersionMonth);
		var day = int.Parse(VersionDay);

		Version version;
		DateTime result;

		if (day == 57)
		{
			var name = new System.Reflection.AssemblyName(typeof(VersionHolder).Assembly.FullName);

			version = name.Version;
			result = new DateTime(2000, 1, 1).AddDays(version.Build);
		}
		else
		{
			result = new DateTime(year, month, day);

			var name = new System.Reflection.AssemblyName(typeof(VersionHolder).Assembly.FullName);

			version = name.Version;
		}

		result = result.AddSeconds(version.Revision * 2);

		hasTime = true;

		return result;
	}
}
