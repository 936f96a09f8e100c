/*
 * The licence of the running program as LicenseInformation sees it: the licensing library
 * (SolriNix.XMLDsig's VersionLicenseProvider) implements it. The two enums carry the names both
 * sides use: the licensing library reports Valid/Deprecated/Expired/..., this assembly and the
 * programs test for Licensed/EvaluationMode/ExpiredLicense/...; each pair is one value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using SolriNix.Common.BugServiceReference;
using SolriNix.Public.Basics;

namespace SolriNix.Common
{
	[CLSCompliant(false)]
	public interface ILicenseInformationProvider
	{
		LicenseVersionDependency LicenseVersionDependency { get; }

		DateTime? ExpirationDate { get; }

		/// <summary>
		/// Builds made after this date are not covered by the licence (subscription end).
		/// </summary>
		DateTime? LatestValidExeDate { get; }

		/// <summary>
		/// Days a build newer than LatestValidExeDate keeps working.
		/// </summary>
		int LatestValidExeDateObligingnessDays { get; }

		/// <summary>
		/// Pattern the machine's hardware id must match; empty means no hardware lock.
		/// </summary>
		string HardwareID { get; }

		Guid? DongleID { get; }

		/// <summary>
		/// The licence's additional values, keyed by name (see WellknownLicenseinformation).
		/// </summary>
		IDictionary LicenseInformation { get; }

		string LicenseServer { get; }

		MappedLicenseStatus LicenseStatus { get; }

		bool RequireLicenseServerValidation { get; }

		IVersionHolderWithAppName VersionHolder { get; }

		string FileExtensionWithDot { get; }

		string LicenseSource { get; }

		bool IsEmbeddedLicense { get; }

		string GetHardwareId();

		IEnumerable<IDongleInfo> GetDongleQuery();

		bool CheckDonglePresent();

		void LoadLicense(Stream inputStream, string localFilename);

		void LoadLicense(string file);

		byte[] GetCurrentSourceBytes();

		bool TestLicense(Stream inputStream);

		void FillLicenseInfo(CreateReportRequest request);
	}

	/// <summary>
	/// How a licence is tied to the program version. None (= MatchAll) ignores the version;
	/// Major (= MajorVersionExact = OnlyUpperVersion, the default) ties it to the major version;
	/// MajorPlusMinor (= MajorVersionOrLarger) to the informational version.
	/// </summary>
	public enum LicenseVersionDependency
	{
		None = 0,
		Major = 1,
		MajorPlusMinor = 2,

		MatchAll = None,
		MajorVersionExact = Major,
		OnlyUpperVersion = Major,
		MajorVersionOrLarger = MajorPlusMinor,
	}

	/// <summary>
	/// Licence status. Running is the placeholder of a job written without licence information.
	/// </summary>
	public enum MappedLicenseStatus
	{
		NotLicensed = 0,
		Licensed = 1,
		EvaluationMode = 2,
		ExpiredLicense = 3,
		ExpiredEvaluation = 4,
		HardwareNotMatched = 5,
		DongleMissing = 6,
		SubscriptionExpiredObligingnessMode = 7,
		Running = 8,

		NoValidLicense = NotLicensed,
		NoLicense = NotLicensed,
		Valid = Licensed,
		Deprecated = EvaluationMode,
		Expired = ExpiredLicense,
		LicenseExpired = ExpiredLicense,
		DeprecatedAndExpired = ExpiredEvaluation,
		WrongHardware = HardwareNotMatched,
		LicenseNotValid = HardwareNotMatched,
		AwaitingUpgrade = SubscriptionExpiredObligingnessMode,
	}

	/// <summary>
	/// Names of the licence's additional values.
	/// </summary>
	public enum WellknownLicenseinformation
	{
		FirstName,
		LastName,
		Company,
		Associate,
		Edition,
		MaxProcessorCoresCount,
		appConfigRealmName,
		appConfigRealmCredential,
		appConfigServiceLocation,
	}
}
