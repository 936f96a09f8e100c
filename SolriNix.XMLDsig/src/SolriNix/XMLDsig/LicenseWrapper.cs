/*
 * Exposes one generic factory that turns a version-holding object into a license information
 * provider and passes the chosen version-dependency mode through unchanged. All license behavior
 * lives in the provider it builds.
 */
using System.Runtime.CompilerServices;

namespace SolriNix.XMLDsig
{
    using App.Licensing;
    using SolriNix.Common;
    using SolriNix.Public.Basics;
    using JetBrains.Annotations;

    /// <summary>
    ///    Wrapper class for the XMLDsig license model enforcement.
    /// </summary>
    public static class LicenseWrapper
	{
        /// <summary>
        ///    Dedicated wrapper factory method, to create a license information
        ///    provider from a given <paramref name="versionHolderInstance" /> with
        ///    special <paramref name="licenseVersionDependency" /> mode.
        /// </summary>
        /// <typeparam name="T"> the target type of the <see cref="IVersionHolderWithAppName">version holder</see>. </typeparam>
        /// <param name="versionHolderInstance"> the version holding entity instance </param>
        /// <param name="licenseVersionDependency">
        ///    specify if version behavior should differ, see <see cref="LicenseVersionDependency" />.
        ///    Default value is: <see cref="LicenseVersionDependency.OnlyUpperVersion" />
        /// </param>
        /// <returns> a newly created instance of the type <see cref="ILicenseInformationProvider" />. </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILicenseInformationProvider Create<T>([NotNull] T versionHolderInstance, LicenseVersionDependency licenseVersionDependency = LicenseVersionDependency.OnlyUpperVersion)
            where T : class, IVersionHolderWithAppName
        {
            // Each call builds a new provider, so several calls for the same holder give
            // independent providers. The holder must be a reference type implementing
            // IVersionHolderWithAppName, and the mode is OnlyUpperVersion when the caller omits
            // it.
            return new VersionLicenseProvider<T>(versionHolderInstance, licenseVersionDependency);
        }
    }
}
