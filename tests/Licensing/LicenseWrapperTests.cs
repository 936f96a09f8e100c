using System;
using System.IO;
using System.Security;
using SolriNix.Common;
using SolriNix.Public.Basics;
using SolriNix.XMLDsig;
using Xunit;

namespace SolriNix.Tests.Licensing
{
	public class LicenseWrapperTests
	{
		[Fact]
		public void WithoutLicenseFile_ProviderReportsNoValidLicense()
		{
			// The test assembly embeds no licence, and nothing is loaded.
			var provider = LicenseWrapper.Create(new TestVersionHolder(Path.GetTempPath()));

			Assert.Equal(MappedLicenseStatus.NoValidLicense, provider.LicenseStatus);
			Assert.False(provider.IsEmbeddedLicense);
			Assert.Empty(provider.GetCurrentSourceBytes());
		}

		[Fact]
		public void UnsignedLicenseFile_IsRefused_AndLicenseInformationStaysNotLicensed()
		{
			var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			var file = Path.Combine(folder, "Suite", "v5", "App.xml");
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file,
				"<license hardwareKey=\"Suite_App_hwid_X_v5.0_dt_Y.xml\"><Licence><n2>2099-12-31</n2></Licence></license>");
			try
			{
				var provider = LicenseWrapper.Create(new TestVersionHolder(folder));

				// LicenseInformation finds the file at its default path and hands it to the provider.
				// The provider cannot build its verification key (the hidden string table resolves
				// nothing), so loading throws before the file is read; LicenseInformation logs that.
				var information = LicenseInformation.Initialize(provider);

				Assert.Equal(file, information.DefaultLicenseFileAbsolutePath);
				Assert.Equal(MappedLicenseStatus.NotLicensed, information.LicenseStatus);
				Assert.False(information.LicenseIsValidOrEval);
				Assert.NotEqual(file, information.LicenseSource);
				Assert.Empty(provider.GetCurrentSourceBytes());
				Assert.Throws<XmlSyntaxException>(() => provider.LoadLicense(file));
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		private sealed class TestVersionHolder : IVersionHolderWithAppName
		{
			private readonly string companyFolder;

			public TestVersionHolder(string companyFolder)
			{
				this.companyFolder = companyFolder;
			}

			// A rooted company name puts LicenseInformation's default licence path
			// (company\suite\v<major>\app.xml) into the test's temp folder.
			public string CompanyName => companyFolder;
			public string SuiteName => "Suite";
			public string AppName => "App";
			public string CombinedSuiteAndAppName => "Suite_App";
			public string VersionMajor => "5";
			public string InformationalVersion => "5.00";
			public string AssemblyFileVersion => "5.0.0.0";
			public string CopyrightString => string.Empty;
			public string VersionControlSystemID => string.Empty;
			public bool HasDebugCompilerSwitch => false;
			public bool HasTraceCompilerSwitch => false;
			public string DeploymentState => string.Empty;
			public DateTime BuildDate => new DateTime(2016, 5, 19);
			public Version Version => new Version(5, 0);
			public object AppSettings => null;
		}
	}
}
