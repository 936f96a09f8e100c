/*
 * Version and product information of the Cockpit program. Unlike the libraries' version holders it
 * carries the application name ("Cockpit"), which names the licence file, the settings folders and
 * the help and update checks, and it hands out the program's settings object (Settings.Default),
 * which the shared controls cast to the settings interfaces they need.
 */
using System;
using System.Diagnostics;
using SolriNix.DoublePics.Cockpit.Properties;
using SolriNix.Public.Basics;

namespace SolriNix.DoublePics.Cockpit
{
	internal sealed class VersionHolder : IVersionHolderWithAppName
	{
		internal const string CompanyName = "SolriNix";
		internal const string SuiteName = "DoublePics";
		internal const string AppName = "Cockpit";
		internal const string CombinedSuiteAndAppName = SuiteName + "-" + AppName;
		internal const string CopyrightString = "Copyright © 1998-2016 " + CompanyName + " - Germany";
		internal const string InformationalVersion = "5.00";
		internal const string AssemblyFileVersion = "5.0016.0520.00135";
		internal const string DeploymentState = "RTM";
		internal const string VersionMajor = "5";
		internal const string VersionControlSystemID = "01f39a08231d908656083fc6875295c86b5bbfbb";

		private static readonly VersionHolder InternalInstance = new VersionHolder();

		private VersionHolder()
		{
		}

		public static IVersionHolderWithAppName Instance { get { return InternalInstance; } }

		/// <summary>
		/// The release day of this version (2016-05-20), the same date the libraries of the suite
		/// carry.
		/// </summary>
		public DateTime BuildDate { get { return new DateTime(2016, 5, 20); } }

		public Version Version { [DebuggerStepThrough] get { return new Version(AssemblyFileVersion); } }

		public object AppSettings { get { return Settings.Default; } }

		string IVersionHolderWithAppName.AppName { get { return AppName; } }
		string IVersionHolderWithAppName.CombinedSuiteAndAppName { get { return CombinedSuiteAndAppName; } }
		string IVersionHolderWithAppName.DeploymentState { get { return DeploymentState; } }
		string IVersionHolder.CompanyName { get { return CompanyName; } }
		string IVersionHolder.SuiteName { get { return SuiteName; } }
		string IVersionHolder.AssemblyFileVersion { get { return AssemblyFileVersion; } }
		string IVersionHolder.VersionMajor { get { return VersionMajor; } }
		string IVersionHolder.InformationalVersion { get { return InformationalVersion; } }
		string IVersionHolder.CopyrightString { get { return CopyrightString; } }
		string IVersionHolder.VersionControlSystemID { get { return VersionControlSystemID; } }
		bool IVersionHolder.HasDebugCompilerSwitch { get { return false; } }
		bool IVersionHolder.HasTraceCompilerSwitch { get { return true; } }

		public override string ToString()
		{
			return string.Format("{0} {1} v{2}-{3} [{4:yyyy-MM-dd}]", CompanyName, CombinedSuiteAndAppName, AssemblyFileVersion, DeploymentState, BuildDate);
		}
	}
}
