/*
 * The Cockpit's per-user settings (kept by the .NET settings provider in the user's config file).
 * Besides the program's own values (last and recent databases, window location, picture scaling)
 * the same object serves the shared parts: AppState reads the picture settings through IUISettings,
 * the update check, change log and help read their values through the interfaces of
 * SolriNix.WPF.Controls (VersionHolder.AppSettings hands this object out), and error reports keep
 * the contact data here. Settings count as unconfirmed until the user has closed the options window
 * once.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Windows.Media;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.WPF.Controls;

namespace SolriNix.DoublePics.Cockpit.Properties
{
	internal sealed class Settings : ApplicationSettingsBase, IUISettings, IUpdateCheckInterval, IChangelogInfo, IHelpProviderSettings, IEditionProvider, IExceptionReportingPersistentUserdataWithWindow
	{
		private const string EmptyStringCollection = "<?xml version=\"1.0\" encoding=\"utf-16\"?><ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />";

		public static Settings Default { get; } = (Settings)Synchronized(new Settings());

		[UserScopedSetting]
		public string LastUsedDbBaseName
		{
			get { return (string)this[nameof(LastUsedDbBaseName)]; }
			set { this[nameof(LastUsedDbBaseName)] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue(EmptyStringCollection)]
		public StringCollection RecentlyUsedDBs
		{
			get { return (StringCollection)this[nameof(RecentlyUsedDBs)]; }
			set { this[nameof(RecentlyUsedDBs)] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("HighQuality")]
		public BitmapScalingMode ImagehitScalingMode
		{
			get { return (BitmapScalingMode)this[nameof(ImagehitScalingMode)]; }
			set { this[nameof(ImagehitScalingMode)] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("1")]
		public double MovieFrameWorkareaScale
		{
			get { return (double)this[nameof(MovieFrameWorkareaScale)]; }
			set { this[nameof(MovieFrameWorkareaScale)] = value; }
		}

		/// <summary>
		/// Only read when the options file has no main window location yet.
		/// </summary>
		[UserScopedSetting]
		[SettingsSerializeAs(SettingsSerializeAs.Xml)]
		public WindowPropertiesSettings MainWindowLocation
		{
			get { return (WindowPropertiesSettings)this[nameof(MainWindowLocation)]; }
			set { this[nameof(MainWindowLocation)] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("False")]
		public bool SettingsConfirmed
		{
			get { return (bool)this[nameof(SettingsConfirmed)]; }
			set { this[nameof(SettingsConfirmed)] = value; }
		}

		public bool HasUnconfirmedSettings => !this.SettingsConfirmed;

		[UserScopedSetting]
		[DefaultSettingValue("True")]
		public bool UseColorManagement
		{
			get { return (bool)this[nameof(UseColorManagement)]; }
			set { this[nameof(UseColorManagement)] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("AutomaticBasedOnSize")]
		public IntegratedThumbnailUsage IntegratedThumbnailUsage
		{
			get { return (IntegratedThumbnailUsage)this[nameof(IntegratedThumbnailUsage)]; }
			set { this[nameof(IntegratedThumbnailUsage)] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("Weekly")]
		public UpdateCheckInterval UpdateCheckInterval
		{
			get { return (UpdateCheckInterval)this[nameof(UpdateCheckInterval)]; }
			set { this[nameof(UpdateCheckInterval)] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("2000-01-01")]
		public DateTime LastUpdateCheck
		{
			get { return (DateTime)this[nameof(LastUpdateCheck)]; }
			set { this[nameof(LastUpdateCheck)] = value; }
		}

		[UserScopedSetting]
		public string LastSeenChangeLogVersion
		{
			get { return (string)this[nameof(LastSeenChangeLogVersion)]; }
			set { this[nameof(LastSeenChangeLogVersion)] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("False")]
		public bool ForceOnlineHelpUsage
		{
			get { return (bool)this[nameof(ForceOnlineHelpUsage)]; }
			set { this[nameof(ForceOnlineHelpUsage)] = value; }
		}

		[UserScopedSetting]
		public string ExceptionReportingContactName
		{
			get { return (string)this[nameof(ExceptionReportingContactName)]; }
			set { this[nameof(ExceptionReportingContactName)] = value; }
		}

		[UserScopedSetting]
		public string ExceptionReportingContactEmail
		{
			get { return (string)this[nameof(ExceptionReportingContactEmail)]; }
			set { this[nameof(ExceptionReportingContactEmail)] = value; }
		}

		[UserScopedSetting]
		[SettingsSerializeAs(SettingsSerializeAs.Xml)]
		public WindowPropertiesSettings ExceptionWindowLocation
		{
			get { return (WindowPropertiesSettings)this[nameof(ExceptionWindowLocation)]; }
			set { this[nameof(ExceptionWindowLocation)] = value; }
		}

		/// <summary>
		/// Whether anonymous usage statistics are collected and sent; off until the user allows it.
		/// </summary>
		[UserScopedSetting]
		[DefaultSettingValue("False")]
		public bool AnonymousUsageStatistics
		{
			get { return (bool)this[nameof(AnonymousUsageStatistics)]; }
			set { this[nameof(AnonymousUsageStatistics)] = value; }
		}

		[UserScopedSetting]
		public string LastScanPath
		{
			get { return (string)this[nameof(LastScanPath)]; }
			set { this[nameof(LastScanPath)] = value; }
		}

		public void ConfirmAllSettings()
		{
			this.SettingsConfirmed = true;
			this.Save();
		}

		/// <summary>
		/// The scan part starts with the folder typed or picked last, and every later choice is
		/// remembered for the next start.
		/// </summary>
		public void InitializeAppState(AppState.AppState appState)
		{
			var scanState = appState.ScanState;
			scanState.PathToAdd = this.LastScanPath;
			scanState.PropertyChanged += (sender, args) =>
			{
				if (args.PropertyName == nameof(scanState.PathToAdd) && !string.IsNullOrEmpty(scanState.PathToAdd))
				{
					this.LastScanPath = scanState.PathToAdd;
				}
			};
		}

		/// <summary>
		/// The change log marks changes of higher editions by the licence's edition.
		/// </summary>
		public EditionStatus HasEditionOrHigher(string minimumEdition)
		{
			return CockpitLicense.Singleton.HasEditionOrHigher(minimumEdition);
		}
	}
}
