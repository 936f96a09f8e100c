/*
 * Holds the fixed version constants of the suite and exposes them through one shared
 * IVersionHolder instance. The combined version strings are joined from the parts when compiled,
 * and GetBuildDate reads the year and day back out of AssemblyFileVersion at fixed character
 * positions. It then adds a time of day taken from the revision of the loaded assembly's version.
 * BuildDate, BuildGeneratorString and ToString all go through GetBuildDate, so the layout of the
 * version parts must stay as it is for all of them to work.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using SolriNix.Public.Basics;

namespace SolriNix.DoublePics
{
	// ReSharper disable once UnusedMember.Global
	internal class VersionHolder : IVersionHolder
	{
		#region Major Version Numbers

		internal const string SuiteName = "DoublePics";

		/// RTM = Release to Manufacturer, stable
		internal const string DeploymentState = "RTM";

		/// Hauptversion
		internal const string VersionMajor = "5";

		/// Unterversion
		internal const string VersionMinor = "00";

		/// Copyright-Jahre: YYYY-YYYY
		internal const string VersionYearRange = "1998-2016";

		/// Naechster Unterversions-Abschnitt, die letzten Jahresstellen
		internal const string VersionYear = "16";

		/// MM - Kurzmonat 01 - 12
		internal const string VersionMonth = "05";

		/// TT - 01 bis 31 je nach Monat und Jahr
		internal const string VersionDay = "20";

		internal const string DayRevision = "00135";

		internal const string VersionControlSystemID = "01f39a08231d908656083fc6875295c86b5bbfbb";

		#endregion



		#region Applications Names (Modul Identifier)

		internal const string AppNameXWaysClient = "X-Ways-Client";

		internal const string AppNameCockpit = "Cockpit";

		/// Generic Server
		internal const string AppNameServer = "SERVER";

		internal const string AppNameOneClickReport = "One-Click-Report";

		internal const string AppNameJobStatusMonitor = "MONITOR";

		internal const string AppNameClient = "Client";

		internal const string AppNameSceneDetector = "VideoSceneGrabber";

		internal const string AppNamePackager = "Packager";

		#endregion



		internal const string CompanyName = "SolriNix";

		internal const string Century = "20";

		internal const string CombinedSuiteAndAppName = SuiteName;

		// Copyright-Hinweis fuer Programmmodule
		internal const string CopyrightString = "Copyright © " + VersionYearRange + " SolriNix - Germany";

		internal const string InformationalVersion = VersionMajor + "." + VersionMinor;

		/// <summary>
		/// Minor and year are joined without a dot, so "5" + "." + "00" + "16" gives "5.0016";
		/// GetBuildDate depends on this layout.
		/// </summary>
		internal const string PrimaryVersion = VersionMajor + "." + VersionMinor + VersionYear;

		internal const string AssemblyVersion = PrimaryVersion + "." + VersionMonth + VersionDay + ".*";

		/// <summary>
		/// With the current parts this yields "5.0016.0520.00135".
		/// </summary>
		internal const string AssemblyFileVersion = PrimaryVersion + "." + VersionMonth + VersionDay + "." + DayRevision;

		private const string AssemblyVersionBase = VersionMajor + "." + VersionMinor + VersionYear + "." + VersionMonth + VersionDay + ".";


		///<summary>Unique instance for application-wide uniform access to all properties and methods</summary> 
		[SuppressMessage("Microsoft.Design", "CA1053:StaticHolderTypesShouldNotHaveConstructors")]
		internal static readonly VersionHolder InternalInstance = new VersionHolder();

		/// <summary>
		/// Runs once, when InternalInstance is initialised. A VersionYear that is not two digits
		/// throws there, because GetBuildDate reads the year as exactly two characters.
		/// </summary>
		private VersionHolder()
		{
			if (VersionYear.Length != 2)
				throw new ArgumentOutOfRangeException("VersionYear", "muss zweistellig sein");
		}



		#region IVersionHolder implementation

		public static IVersionHolder Instance
		{
			get { return InternalInstance; }
		}

		/// <summary>
		/// Compilations-Zeitpunkt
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

		public Version Version
		{
			get
			{
				// Version parses each part as an integer, so leading zeros drop and
				// "5.0016.0520.00135" becomes 5.16.520.135.
				return new Version(AssemblyFileVersion);
			}
		}

		bool IVersionHolder.HasDebugCompilerSwitch
		{
			// These flags are fixed answers and are not taken from the build settings.
			get { return false; }
		}

		bool IVersionHolder.HasTraceCompilerSwitch
		{
			get { return true; }
		}

		/// <summary>
		/// Text Representation, eg "SolriNix DoublePics v5.0016.0520.00135-RTM [2016-05-20 00:04]"
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1055:UriReturnValuesShouldNotBeStrings")]
		public static string BuildGeneratorString()
		{
			bool hasTime;
			DateTime compileDate = GetBuildDate(out hasTime);
			// GetBuildDate always sets hasTime to true, so the time part is always printed.
			string dateFormat = hasTime ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd";
			return string.Format("{0} {1} v{2}-{3} [{4}]", CompanyName, SuiteName, AssemblyFileVersion, DeploymentState, compileDate.ToString(dateFormat));
		}

		/// <summary>
		/// Identische Langform des BuildGeneratorString wie bei normalen Core-Klassen mit statischer GetBuildDate-Methode
		/// </summary>
		public override string ToString()
		{
			return BuildGeneratorString();
		}

		#endregion



		#region Build Date Calculation

		private static DateTime GetBuildDate(out bool hasTime)
		{
			// These are fixed offsets into "5.0016.0520.00135": characters 4-5 are "16", giving
			// year 2016, and characters 9-10 are "20", the day. They hold only while VersionMajor
			// has one digit and VersionMinor has two.
			int buildYear = int.Parse(Century + AssemblyFileVersion.Substring(4, 2));
			int buildMonth = int.Parse(VersionMonth);
			int buildDay = int.Parse(AssemblyFileVersion.Substring(9, 2));
			Version version;
			DateTime result;


			// A day of 57 selects this branch, which ignores the parsed year, month and day and
			// instead counts the build number of the assembly's version in days from 1 January
			// 2000.
			if (buildDay == 57)
			{
				// Alt
				AssemblyName assemblyName = new AssemblyName(typeof(VersionHolder).Assembly.FullName);
				version = assemblyName.Version;
				result = new DateTime(2000, 1, 1).AddDays(version.Build);
			}
			else
			{
				// Neu
				result = new DateTime(buildYear, buildMonth, buildDay);
				// Both branches read the loaded assembly's own version. Its revision, doubled, is
				// then added as seconds: revision 120 adds 240 seconds, giving 00:04 on the build
				// day.
				AssemblyName assemblyName = new AssemblyName(typeof(VersionHolder).Assembly.FullName);
				version = assemblyName.Version;
			}

			// Berechne die Sekunden durch die verdoppelte Dateirevisionsnumber
			result = result.AddSeconds(version.Revision*2);
			// Set in both branches, so callers always format the date with hours and minutes.
			hasTime = true;
			return result;
		}

		#endregion
	}
}
