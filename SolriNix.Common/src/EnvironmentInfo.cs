/*
 * A snapshot of the machine the program runs on, sent along with usage statistics: operating
 * system, framework version, bitness, processor count and cultures. Plain properties, so it is
 * written by the JSON/BSON serializer as is.
 */
namespace SolriNix.Common {
    using System;
    using System.Globalization;

    public class EnvironmentInfo {
        public string OsVersion { get; set; }

        public string FrameworkVersion { get; set; }

        public bool Is64BitOperatingSystem { get; set; }

        public bool Is64BitProcess { get; set; }

        public int ProcessorCount { get; set; }

        public string Culture { get; set; }

        public string UiCulture { get; set; }

        public static EnvironmentInfo CreateFromCurrentSystem() {
            return new EnvironmentInfo {
                OsVersion = Environment.OSVersion.ToString(),
                FrameworkVersion = Environment.Version.ToString(),
                Is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
                Is64BitProcess = Environment.Is64BitProcess,
                ProcessorCount = Environment.ProcessorCount,
                Culture = CultureInfo.CurrentCulture.Name,
                UiCulture = CultureInfo.CurrentUICulture.Name
            };
        }
    }
}
