using System;
using SolriNix.Common;
using SolriNix.DoublePics.Cockpit;
using SolriNix.WPF.Controls;
using Xunit;

namespace SolriNix.Tests.Cockpit
{
	public class CockpitLicenseTests
	{
		[Fact]
		public void WithoutLicence_EveryLicensedFeatureIsOff()
		{
			// No licence file is loaded in the tests, so the program's licence is not valid and its
			// edition counts as FREE.
			Assert.False(LicenseInformation.Default?.LicenseIsValidOrEval ?? false);

			var license = CockpitLicense.Singleton;

			Assert.Equal(EditionStatus.Included, license.HasEditionOrHigher("FREE"));
			Assert.Equal(EditionStatus.Excluded, license.HasEditionOrHigher("STANDARD"));
			Assert.False(license.FeatureDelete);
			Assert.False(license.FeatureRecursiveFilter);
			Assert.False(license.FeatureFilteredSearchInput);
			Assert.False(license.FeatureSimpleReports);
			Assert.False(license.FeatureImageSearchOptimizers);
			Assert.False(license.FeatureCategories);
			Assert.False(license.FeatureAdditionalHashes);
			Assert.False(license.FeatureCategoryExport);
			Assert.False(license.FeatureCopyFullStructure);
			Assert.False(license.FeatureServerConnection);
			Assert.False(license.FeatureSqlWindow);
		}

		[Fact]
		public void FeatureFlags_FollowTheEditionLadder()
		{
			// A PROFESSIONAL edition (named as a licence may write it) holds its own features and
			// those of STANDARD, not those of FORENSIC; an edition outside the ladder holds none.
			var professional = new CockpitLicense(() => "Professional");

			Assert.True(professional.FeatureDelete);
			Assert.True(professional.FeatureCategories);
			Assert.True(professional.FeatureCategoryExport);
			Assert.False(professional.FeatureServerConnection);
			Assert.False(professional.FeatureSqlWindow);
			Assert.Equal(EditionStatus.UnknownEdition, professional.HasEditionOrHigher("ENTERPRISE"));
			Assert.False(new CockpitLicense(() => "ENTERPRISE").FeatureDelete);
		}
	}
}
