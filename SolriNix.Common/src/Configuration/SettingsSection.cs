/*
 * Defines the configuration section named by SectionName: service locations, a realm name and
 * credential, an update status and an updater switch. Each setting is a ConfigurationProperty
 * field that is registered in the collection returned by Properties, and every getter and setter
 * indexes by that field. Instance loads the section lazily through ConfigurationManager and caches
 * it until InvalidateCachedInstance clears it. GetSection instead works on an editable
 * Configuration object and can add the section when it is missing. A section handed out by
 * ConfigurationManager is read-only, so its setters throw.
 */
using System;
using System.Configuration;
using System.Security.Permissions;

namespace SolriNix.Common.Configuration
{
	/// <summary>
	/// Places a strong-name identity demand, with the key given here, on use of this class.
	/// </summary>
	[StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010089c704e32cf6136ab454a15968f3cccd08930a85ed1a53e79239ae4a79f8de519e3b49b757c6f8c2cb901ccf20e2ea32c20429207362865d3aeffe1bc3ec62a6e1511403004ce6fc4c4a7e1fe22e4186cc014b10ba89c7432dc3f3539be0c04f4eb6986329b8814088809ef044d5944d07e926da13fa3244f50ebc8c188be8f0")]
	public class SettingsSection : ConfigurationSection
	{
		public const string AppConfigRealmCredentialKey = "appConfigRealmCredential";

		/// <summary>
		/// Cached result of Instance; cleared only by InvalidateCachedInstance.
		/// </summary>
		private static SettingsSection instance;
		/// <summary>
		/// Returned by the Properties override, so the values and defaults on these fields, rather
		/// than those in the attributes, back the indexers used below.
		/// </summary>
		private readonly ConfigurationPropertyCollection properties = new ConfigurationPropertyCollection();

		internal const string AppConfigServiceLocationKey = "appConfigServiceLocation";
		
		internal const string AppConfigRealmNameKey = "appConfigRealmName";

		private const string SectionName = "solrinix.common";
		private const string BugserviceLocationKey = "bugserviceLocation";
		private const string ExpectedClickOnceUpdateUriKey = "expectedClickOnceUpdateUri";
		private const string ServiceAvailabilityCheckBaseUriKey = "serviceAvailabilityCheckBaseUri";
		private const string AppConfigUpdateStatusKey = "appConfigUpdateStatus";
		private const string EnableAppConfigUpdaterKey = "enableAppConfigUpdater";

		private readonly ConfigurationProperty bugserviceLocation = new ConfigurationProperty(
			BugserviceLocationKey, 
			typeof (string), 
			"http://webservice.vendor.example/BugService.svc");
		
		private readonly ConfigurationProperty expectedClickOnceUpdateUri = new ConfigurationProperty(
			ExpectedClickOnceUpdateUriKey, 
			typeof (Uri));
		
		private readonly ConfigurationProperty appConfigServiceLocation = new ConfigurationProperty(
			AppConfigServiceLocationKey, 
			typeof(string),
			"https://webservice.vendor.example/AppConfigService.svc");
		
		private readonly ConfigurationProperty appConfigRealmName = new ConfigurationProperty(
			AppConfigRealmNameKey, typeof (string));
		
		private readonly ConfigurationProperty appConfigRealmCredential = new ConfigurationProperty(
			AppConfigRealmCredentialKey, typeof (string));
		
		private readonly ConfigurationProperty serviceAvailabilityCheckBaseUri = new ConfigurationProperty(
			ServiceAvailabilityCheckBaseUriKey, 
			typeof (string), 
			"http://status.vendor.example/");
		
		/// <summary>
		/// The enum type is qualified with Common because, inside this class, the bare name refers
		/// to the property of the same name.
		/// </summary>
		private readonly ConfigurationProperty appConfigUpdateStatus = new ConfigurationProperty(
			AppConfigUpdateStatusKey,
			typeof (AppConfigUpdateStatus),
			Common.AppConfigUpdateStatus.Disabled);
		
		private readonly ConfigurationProperty enableAppConfigUpdater = new ConfigurationProperty(
			EnableAppConfigUpdaterKey,
			typeof (bool), 
			true);

		/// <summary>
		/// Every field must be added here; indexing by a property missing from the collection fails
		/// at runtime.
		/// </summary>
		public SettingsSection()
		{
			this.properties.Add(bugserviceLocation);
			this.properties.Add(expectedClickOnceUpdateUri);
			this.properties.Add(appConfigServiceLocation);
			this.properties.Add(appConfigRealmName);
			this.properties.Add(appConfigRealmCredential);
			this.properties.Add(serviceAvailabilityCheckBaseUri);
			this.properties.Add(appConfigUpdateStatus);
			this.properties.Add(enableAppConfigUpdater);
		}

		public static SettingsSection Instance
		{
			get
			{
				// When the configuration file has no such section, a new instance holding only the
				// field defaults is cached, and it is not read-only.
				return instance 
					?? (instance = 
						(SettingsSection)ConfigurationManager.GetSection(SectionName)
						?? new SettingsSection());
			}
		}

		[ConfigurationProperty(BugserviceLocationKey, DefaultValue = "http://webservice.vendor.example/BugService.svc")]
		public string BugserviceLocation
		{
			get { return (string)this[this.bugserviceLocation]; }
			set { this[this.bugserviceLocation] = value; }
		}
		
		[ConfigurationProperty(ExpectedClickOnceUpdateUriKey)]
		public Uri ExpectedClickOnceUpdateUri
		{
			get { return (Uri)this[this.expectedClickOnceUpdateUri]; }
			set { this[this.expectedClickOnceUpdateUri] = value; }
		}
		
		[ConfigurationProperty(AppConfigServiceLocationKey, DefaultValue = "https://webservice.vendor.example/AppConfigService.svc")]
		public string AppConfigServiceLocation
		{
			get { return (string)this[this.appConfigServiceLocation]; }
			set { this[this.appConfigServiceLocation] = value; }
		}
		
		[ConfigurationProperty(AppConfigRealmNameKey)]
		public string AppConfigRealmName
		{
			get { return (string)this[this.appConfigRealmName]; }
			set { this[this.appConfigRealmName] = value; }
		}
		
		[ConfigurationProperty(AppConfigRealmCredentialKey)]
		public string AppConfigRealmCredential
		{
			get { return (string)this[this.appConfigRealmCredential]; }
			set { this[this.appConfigRealmCredential] = value; }
		}
		
		[ConfigurationProperty(ServiceAvailabilityCheckBaseUriKey, DefaultValue = "http://status.vendor.example/")]
		public string ServiceAvailabilityCheckBaseUri
		{
			get { return (string)this[this.serviceAvailabilityCheckBaseUri]; }
			set { this[this.serviceAvailabilityCheckBaseUri] = value; }
		}

		[ConfigurationProperty(AppConfigUpdateStatusKey, DefaultValue = Common.AppConfigUpdateStatus.Disabled)]
		public AppConfigUpdateStatus AppConfigUpdateStatus
		{
			// Without a configured value this returns Disabled, the field's default.
			get { return (AppConfigUpdateStatus)this[this.appConfigUpdateStatus]; }
			set { this[this.appConfigUpdateStatus] = value; }
		}
		
		[ConfigurationProperty(EnableAppConfigUpdaterKey, DefaultValue = true)]
		public bool EnableAppConfigUpdater
		{
			// Without a configured value this returns true, the field's default.
			get { return (bool)this[this.enableAppConfigUpdater]; }
			set { this[this.enableAppConfigUpdater] = value; }
		}
		
		protected override ConfigurationPropertyCollection Properties
		{
			get { return this.properties; }
		}

		internal static SettingsSection GetSection(System.Configuration.Configuration configuration, bool createIfMissing)
		{
			var settings = (SettingsSection)configuration.GetSection(SectionName);
			if (settings == null && createIfMissing)
			{
				settings = new SettingsSection();
				// Lets the new section be defined at machine level or in the application's own
				// file.
				settings.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToApplication;
				// The section is only added to the Configuration object; it reaches disk only if
				// the caller saves that configuration.
				configuration.RootSectionGroup.Sections.Add(SectionName, settings);
			}
			return settings;
		}

		internal static void InvalidateCachedInstance()
		{
			// The next read of Instance loads the section again through ConfigurationManager.
			instance = null;
		}

		protected override object GetRuntimeObject()
		{
			// ConfigurationManager.GetSection returns this object, so every section it hands out
			// rejects further changes.
			this.SetReadOnly();
			return this;
		}
	}
}
