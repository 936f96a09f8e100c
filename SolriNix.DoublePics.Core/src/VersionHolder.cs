using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using SolriNix.Public.Basics;
using JetBrains.Annotations;

#pragma warning disable 618

internal class VersionHolder : IVersionHolder
{
    internal const string CompanyName                     = "DotNetFabrik";
    internal const string Century                         = "20";
    internal const string CombinedSuiteAndAppName         = "DoublePics";
    internal const string CopyrightString                 = "Copyright © 1998-2016 DotNetFabrik - Germany";
    internal const string InformationalVersion            = "5.00";
    internal const string PrimaryVersion                  = "5.0016";
    internal const string AssemblyVersion                 = AssemblyVersionBase + "*";
    internal const string AssemblyFileVersion             = AssemblyVersionBase + DayRevision;
    private const  string AssemblyVersionBase             = "5.0016.0520.";
    internal const string SuiteName                       = "DoublePics";
    internal const string DeploymentState                 = "RTM";
    internal const string VersionMajor                    = "5";
    internal const string VersionMinor                    = "00";
    internal const string VersionYearRange                = "1998-2016";
    internal const string VersionYear                     = "16";
    internal const string VersionMonth                    = "05";
    internal const string VersionDay                      = "20";
    internal const string DayRevision                     = "00135";
    internal const string VersionControlSystemID          = "01f39a08231d908656083fc6875295c86b5bbfbb";

    internal const string AppNameXWaysClient              = "X-Ways-Client";
    internal const string AppNameCockpit                  = "Cockpit";
    internal const string AppNameServer                   = "SERVER";
    internal const string AppNameOneClickReport           = "One-Click-Report";
    internal const string AppNameJobStatusMonitor         = "MONITOR";
    internal const string AppNameClient                   = "Client";
    internal const string AppNameSceneDetector            = "VideoSceneGrabber";
    internal const string AppNamePackager                 = "Packager";

    [SuppressMessage("ReSharper", "ConvertToAutoProperty")]
    [NotNull] internal static readonly VersionHolder InternalInstance = new VersionHolder();

    private VersionHolder()
    {
        if (VersionYear.Length != 2)
        {
            throw new ArgumentOutOfRangeException(nameof(VersionYear), @"muss zweistellig sein");
        }
    }

    [NotNull]
    [SuppressMessage("ReSharper", "ConvertToAutoProperty")]
    public static IVersionHolder Instance
    {
        get { return InternalInstance; }
    }

    public DateTime BuildDate
    {
        get
        {
            bool dummy;
            return GetBuildDate(out dummy);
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

    [SuppressMessage("ReSharper", "ConvertToAutoProperty")]
    public Version Version
    {
        get { return new Version(AssemblyFileVersion); }
    }

    bool IVersionHolder.HasDebugCompilerSwitch
    {
        get
        {
#if DEBUG
            return true;
#else
                return false;
#endif
        }
    }

    bool IVersionHolder.HasTraceCompilerSwitch
    {
        get
        {
#if TRACE
                return true;
#else
            return false;
#endif
        }
    }

    [SuppressMessage("ReSharper", "ConvertToStaticMethodAttributeValue")]
    public static string BuildGeneratorString()
    {
        bool hasTime;
        DateTime          buildDate         = GetBuildDate(out hasTime);
        string            sFormat           = @"yyyy-MM-dd";
        if (hasTime)
        {
            sFormat += @" HH:mm";
        }
        return string.Format(@"{0} {1} v{2}-{3} [{4}]", CompanyName, SuiteName, AssemblyFileVersion, DeploymentState, buildDate.ToString(sFormat));
    }
    
    public override string ToString()
    {
        return BuildGeneratorString();
    }

    private static DateTime GetBuildDate(out bool hasTime)
    {
        int day      = int.Parse(VersionDay);
        Version version;
        var year     = int.Parse(Century + VersionYear);
        var month    = int.Parse(VersionMonth);

        DateTime dt;
        if (day == 57)
        {
            AssemblyName asmName = new AssemblyName(typeof(VersionHolder).Assembly.FullName);
            version = asmName.Version;
            dt = new DateTime(2000, 1, 1).AddDays(version.Build);
        }
        else
        {
            dt = new DateTime(year, month, day);

            AssemblyName asmName = new AssemblyName(typeof(VersionHolder).Assembly.FullName);
            version = asmName.Version;
        }
        dt = dt.AddSeconds(version.Revision*2);
        hasTime = true;
        return dt;
    }
}
