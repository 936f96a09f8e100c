using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using aa;
using Core;
using SolriNix.Public.Basics;

namespace Versioning
{
    internal partial class AssemblyVersionInfo : IVersionHolder
    {
        internal const string AssemblyNameText = "CommonLibrary";
        internal const string ShortProductTag = "Lib";
        internal const string MajorVersionDigits = "4";
        internal const string MinorVersionDigits = "03";
        internal const string YearDigits = "16";
        internal const string CopyrightYearRange = "2005-2016";
        internal const string BuildMonthDigits = "05";
        internal const string BuildDayDigits = "19";
        internal const string BuildCounter = "00129";
        internal const string SourceControlCommitId = "bfa00c96ef2a3eed7e785374f94a16130badc543";
        internal const string CompanyValue = "SolriNix";
        internal const string SuiteCode = "20";
        internal const string ProductName = "CommonLibrary";
        internal const string CopyrightNotice = "Copyright © 2005-2016 SolriNix - Germany";
        internal const string ShortVersion = "4.03";
        internal const string FileVersionBase = "4.0316";
        internal const string WildcardVersion = "4.0316.0519.*";
        /// <summary>
        /// Built from the parts above: 4, 03 and 16 give 4.0316, month 05 and day 19 give 0519, and
        /// counter 00129 ends it. VersionPrefix is this string without the counter, and
        /// WildcardVersion puts a star in the counter's place.
        /// </summary>
        internal const string FullVersionString = "4.0316.0519.00129";
        /// <summary>
        /// Set once by the static constructor and typed as object; GetInstance casts it back.
        /// </summary>
        internal static readonly object Instance;
        private const string VersionPrefix = "4.0316.0519.";

        /// <summary>
        /// Runs only from the static constructor. If the string resolved at index 4 is not exactly
        /// two characters long it throws, and because this happens during type initialization, the
        /// first use of the class fails with a TypeInitializationException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private AssemblyVersionInfo()
        {
            Initialize();

            RegisterInstance(this);

            if (GetStringLength(StringResolver.ih(4)) != 2)
            {
                throw new ArgumentOutOfRangeException(StringResolver.ih(8), StringResolver.ih(12));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IVersionHolder GetInstance()
        {
            return (IVersionHolder)Instance;
        }

        /// <summary>
        /// Same date as ComputeBuildDate, with its exactness flag discarded.
        /// </summary>
        public DateTime BuildDate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                bool isExact;
                return ComputeBuildDate(out isExact);
            }
        }

        /// <summary>
        /// This and the following interface properties resolve their text again on every call;
        /// nothing is cached.
        /// </summary>
        string IVersionHolder.CompanyName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return StringResolver.ih(16);
            }
        }

        string IVersionHolder.SuiteName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return StringResolver.ih(20);
            }
        }

        string IVersionHolder.AssemblyFileVersion
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return StringResolver.ih(24);
            }
        }

        string IVersionHolder.VersionMajor
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return StringResolver.ih(28);
            }
        }

        string IVersionHolder.InformationalVersion
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return StringResolver.ih(32);
            }
        }

        string IVersionHolder.CopyrightString
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return StringResolver.ih(36);
            }
        }

        string IVersionHolder.VersionControlSystemID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return StringResolver.ih(40);
            }
        }

        /// <summary>
        /// new Version throws if the resolved text is not two to four dot-separated numbers.
        /// </summary>
        public Version Version
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return new Version(StringResolver.ih(44));
            }
        }

        /// <summary>
        /// Fixed answers; no build symbol is tested at run time.
        /// </summary>
        bool IVersionHolder.HasDebugCompilerSwitch
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return false;
            }
        }

        bool IVersionHolder.HasTraceCompilerSwitch
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Fills a resolved format string with four resolved values and the formatted build date as
        /// the fifth argument. ComputeBuildDate sets isExact to true in every path, so the second
        /// format piece is always appended to the date format.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string FormatVersionInfo()
        {
            bool isExact;

            DateTime buildDate = ComputeBuildDate(out isExact);

            string dateFormat = StringResolver.ih(48);

            if (isExact)
            {
                dateFormat = (string)ConcatStrings(dateFormat, StringResolver.ih(52));
            }

            return (string)FormatString(StringResolver.ih(56), new object[] { StringResolver.ih(60), StringResolver.ih(64), StringResolver.ih(68), StringResolver.ih(72), buildDate.ToString(dateFormat) });
        }

        /// <summary>
        /// GetDescription returns FormatVersionInfo's text, so both give identical output.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
        {
            return (string)GetDescription();
        }

        /// <summary>
        /// The three resolved strings are parsed as integers, and int.Parse throws on anything that
        /// is not a number. A day of 57 selects the version-based date, in which the assembly's
        /// Build number counts days from the fixed base: a Build of 366 lands exactly one year
        /// later because 2000 is a leap year. Any other day must form a valid date with the parsed
        /// year and month, or the DateTime constructor throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DateTime ComputeBuildDate(out bool isExact)
        {
            int year = ParseInt(StringResolver.ih(76));

            int month = ParseInt(StringResolver.ih(80));

            int day = ParseInt(StringResolver.ih(84));

            DateTime buildDate;

            Version version;

            if (day == 57)
            {
                // The version is read by rebuilding an AssemblyName from the assembly's full
                // display name and taking its Version.
                version = (Version)GetAssemblyVersion(new AssemblyName((string)GetAssemblyFullName(ToRuntimeType(typeof(AssemblyVersionInfo).TypeHandle).Assembly)));

                buildDate = new DateTime(2000, 1, 1).AddDays(GetVersionBuild(version));
            }
            else
            {
                buildDate = new DateTime(year, month, day);

                version = (Version)GetAssemblyVersion(new AssemblyName((string)GetAssemblyFullName(ToRuntimeType(typeof(AssemblyVersionInfo).TypeHandle).Assembly)));
            }

            // Revision counts two-second steps added to either date: a Revision of 21600 adds
            // 43200 seconds, which is twelve hours.
            buildDate = buildDate.AddSeconds(GetVersionRevision(version) * 2);

            isExact = true;

            return buildDate;
        }

        /// <summary>
        /// Initialize runs before the instance exists, and the instance constructor calls it again
        /// before its length check.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static AssemblyVersionInfo()
        {
            Initialize();
            Instance = new AssemblyVersionInfo();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Initialize()
        {
            Bootstrap.Reserve();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetStringLength(object value)
        {
            return ((string)value).Length;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatStrings(object first, object second)
        {
            return string.Concat((string)first, (string)second);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FormatString(object format, object args)
        {
            return string.Format((string)format, (object[])args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetDescription()
        {
            return FormatVersionInfo();
        }

        /// <summary>
        /// Leading zeros are accepted, so a string such as 05 parses to 5.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ParseInt(object value)
        {
            return int.Parse((string)value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Type ToRuntimeType(RuntimeTypeHandle handle)
        {
            return Type.GetTypeFromHandle(handle);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetAssemblyFullName(object assembly)
        {
            return ((Assembly)assembly).FullName;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetAssemblyVersion(object assemblyName)
        {
            return ((AssemblyName)assemblyName).Version;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetVersionBuild(object version)
        {
            return ((Version)version).Build;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetVersionRevision(object version)
        {
            return ((Version)version).Revision;
        }
    }
}
