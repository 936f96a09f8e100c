/*
 * Checks GetLicenseVersionDependencyId on a minimal provider: with OnlyUpperVersion, the id equals
 * the major version given by the provider's version holder. The provider is its own version
 * holder. Every member except the dependency setting, VersionHolder, VersionMajor and
 * InformationalVersion throws NotSupportedException, so a call that read any other member would
 * fail with that exception instead of passing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using SolriNix.Common;
using SolriNix.Common.BugServiceReference;
using SolriNix.Public.Basics;
using Xunit;

namespace SolriNix.Tests.Common
{
	public class LicenseInformationProviderExtensionsTests
	{
		[Fact]
		public void DefaultVersionDependencyOfTheLicensingLibrary_TiesTheLicenseToTheMajorVersion()
		{
			// The licensing library creates its providers with OnlyUpperVersion unless told
			// otherwise, and asks for this id in its constructor.
			var provider = new Provider { LicenseVersionDependency = LicenseVersionDependency.OnlyUpperVersion };

			// VersionMajor is "5" and InformationalVersion is "5.00", so the expected "5" shows
			// that the id is the major version and not the full informational string.
			Assert.Equal("5", provider.GetLicenseVersionDependencyId());
		}

		/// <summary>
		/// Implementing both interfaces lets VersionHolder return this, so one object answers both
		/// the licence questions and the version questions.
		/// </summary>
		private sealed class Provider : ILicenseInformationProvider, IVersionHolderWithAppName
		{
			public LicenseVersionDependency LicenseVersionDependency { get; set; }
			public IVersionHolderWithAppName VersionHolder => this;
			public string VersionMajor => "5";
			public string InformationalVersion => "5.00";

			/// <summary>
			/// These members throw, so any use of them by the code under test shows up as a
			/// NotSupportedException.
			/// </summary>
			public DateTime? ExpirationDate => throw new NotSupportedException();
			public DateTime? LatestValidExeDate => throw new NotSupportedException();
			public int LatestValidExeDateObligingnessDays => throw new NotSupportedException();
			public string HardwareID => throw new NotSupportedException();
			public Guid? DongleID => throw new NotSupportedException();
			public IDictionary LicenseInformation => throw new NotSupportedException();
			public string LicenseServer => throw new NotSupportedException();
			public MappedLicenseStatus LicenseStatus => throw new NotSupportedException();
			public bool RequireLicenseServerValidation => throw new NotSupportedException();
			public string FileExtensionWithDot => throw new NotSupportedException();
			public string LicenseSource => throw new NotSupportedException();
			public bool IsEmbeddedLicense => throw new NotSupportedException();
			public string GetHardwareId() => throw new NotSupportedException();
			public IEnumerable<IDongleInfo> GetDongleQuery() => throw new NotSupportedException();
			public bool CheckDonglePresent() => throw new NotSupportedException();
			public void LoadLicense(Stream inputStream, string localFilename) => throw new NotSupportedException();
			public void LoadLicense(string file) => throw new NotSupportedException();
			public byte[] GetCurrentSourceBytes() => throw new NotSupportedException();
			public bool TestLicense(Stream inputStream) => throw new NotSupportedException();
			public void FillLicenseInfo(CreateReportRequest request) => throw new NotSupportedException();

			/// <summary>
			/// The version-holder members throw for the same reason; only VersionMajor and
			/// InformationalVersion return values.
			/// </summary>
			public string AppName => throw new NotSupportedException();
			public string CombinedSuiteAndAppName => throw new NotSupportedException();
			public string DeploymentState => throw new NotSupportedException();
			public DateTime BuildDate => throw new NotSupportedException();
			public Version Version => throw new NotSupportedException();
			public object AppSettings => throw new NotSupportedException();
			public string CompanyName => throw new NotSupportedException();
			public string SuiteName => throw new NotSupportedException();
			public string AssemblyFileVersion => throw new NotSupportedException();
			public string CopyrightString => throw new NotSupportedException();
			public string VersionControlSystemID => throw new NotSupportedException();
			public bool HasDebugCompilerSwitch => throw new NotSupportedException();
			public bool HasTraceCompilerSwitch => throw new NotSupportedException();
		}
	}
}
