/*
 * Extension checks on a license provider: whether it has a hardware lock or a dongle, and which
 * version string the license is tied to.
 */
using System;
using System.ServiceModel.Configuration;

using JetBrains.Annotations;

namespace SolriNix.Common
{
	[CLSCompliant(false)]
	public static class LicenseInformationProviderExtensions
	{
		public static bool IsHardwareLockEnabled(this ILicenseInformationProvider license)
		{
			// An empty or whitespace-only hardware id counts as no lock.
			return !string.IsNullOrWhiteSpace(license.HardwareID);
		}

		public static bool IsDongled(this ILicenseInformationProvider license)
		{
			return license.DongleID.HasValue;
		}

		public static string GetLicenseVersionDependencyId(this ILicenseInformationProvider license)
		{
			// Major returns only the major version, MajorPlusMinor returns the informational
			// version, and MatchAll returns the wildcard "*". Any other value throws.
			switch (license.LicenseVersionDependency)
			{
				case LicenseVersionDependency.Major:
					return license.VersionHolder.VersionMajor;
				case LicenseVersionDependency.MajorPlusMinor:
					return license.VersionHolder.InformationalVersion;
				case LicenseVersionDependency.MatchAll:
					return "*";
				default:
					throw new ArgumentOutOfRangeException();
			}
		}
	}
}
