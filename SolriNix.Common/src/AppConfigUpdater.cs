/*
 * Keeps a program's externally stored configuration sections (those with a configSource file) in
 * step with a remote WCF service, and manages a ".factoryConfig" template that sits next to an
 * executable. The static helpers copy that template to the ".config" file when the latter is
 * missing, and delete the ".config" when it matches the template byte for byte. Execute runs one
 * update pass on the singleton and records its outcome. The pass finds writable external sections
 * and resolves the service URL, realm name and credential from several sources. It sends an MD5
 * hash and length per section, rewrites the files the service returns and reloads those sections
 * in-process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolriNix.Common.AppConfigServiceReference;
using System.ServiceModel;
using System.IO;
using System.Configuration;
using System.Diagnostics;
using System.Collections.Specialized;
using SolriNix.Common.Configuration;
using System.ServiceModel.Channels;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Reflection;
using NLog;
using SolriNix.Public.Basics;
using JetBrains.Annotations;
using System.Security.Principal;
using System.ServiceModel.Description;
using System.Deployment.Application;

namespace SolriNix.Common
{
  [CLSCompliant(false)]
  public class AppConfigUpdater
  {
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    internal const string DefaultAppConfigServiceLocation = "https://webservice.solrinix.example/AppConfigService.svc";

    /// <summary>
    /// Created eagerly; with the constructor private this is the only instance.
    /// </summary>
    private static readonly AppConfigUpdater singleton = new AppConfigUpdater();

    /// <summary>
    /// Reset and then filled by DoExecute, so it is null before the first Execute and afterwards
    /// holds the realm used by the latest pass.
    /// </summary>
    private string realmName;

    private AppConfigUpdater()
    {
    }

    [NotNull]
    public static AppConfigUpdater Singleton { get { return singleton; } }

    [ObsoleteAttribute("direkt LicenseInformation.Default verwenden")]
    [CanBeNull]
    public LicenseInformation LicenseInformation
    {
      get { return LicenseInformation.Default; }
    }

    [ObsoleteAttribute("Umweg über LicenseInformation.Default gehen (kann NULL sein!)", true /*error*/)]
    [CanBeNull]
    public IVersionHolder VersionHolder
    {
      get { return LicenseInformation.VersionHolder; }
    }

    public string RealmName
    {
      get { return realmName; }
    }

    /// <summary>
    /// Set only when DoExecute returns normally; ExecuteException is set only on failure, and
    /// neither property is cleared by a later call.
    /// </summary>
    public AppConfigUpdateStatus ExecuteResult { get; private set; }

    public Exception ExecuteException { get; private set; }

    public static bool CopyFromFactoryFile<TTypeInExe>(out bool isCurrentlyExecutingExe, bool forceCopy = false, bool ignoreMissingAdminRights = false)
    {
      return CopyFromFactoryFile(typeof(TTypeInExe), out isCurrentlyExecutingExe, forceCopy, ignoreMissingAdminRights);
    }

    /// <summary>
    /// Returns true only when the factory file was actually copied; isCurrentlyExecutingExe is
    /// assigned before any check, so callers can read it on every path.
    /// </summary>
    public static bool CopyFromFactoryFile(Type typeInExe, out bool isCurrentlyExecutingExe, bool forceCopy = false, bool ignoreMissingAdminRights = false)
    {
      isCurrentlyExecutingExe = typeInExe.Assembly == Assembly.GetEntryAssembly();
      string typeInExeLocation = typeInExe.Assembly.Location;
      // Only logged; the ".config"/".factoryConfig" paths are still built from this location.
      if (!typeInExeLocation.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
      {
        logger.Error("typeInExe-Location does not end with '.exe': {0}", typeInExeLocation);
      }

      // Passing ignoreMissingAdminRights skips the role check entirely and treats the caller as an
      // administrator.
      bool isAdmin = ignoreMissingAdminRights;
      if (!isAdmin)
      {
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
        {
          if (identity != null)
          {
            isAdmin = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
          }
          else
          {
            logger.Warn("WindowsIdentity.GetCurrent() returned null!");
          }
        }
      }

      string configLocation = typeInExeLocation + ".config";
      string factoryConfigLocation = typeInExeLocation + ".factoryConfig";

      // The order of checks matters: an existing config wins unless forceCopy is set, then the
      // template must exist, and only then are admin rights required.
      if (File.Exists(configLocation) && !forceCopy)
      {
        logger.Trace("all right, nothing to do");
        return false;
      }
      if (!File.Exists(factoryConfigLocation))
      {
        logger.Warn("factory config does not exist: {0}", factoryConfigLocation);
        return false;
      }
      if (!isAdmin)
      {
        logger.Trace("skipping update (no admin)");
        return false;
      }
      try
      {
        // Overwrite is needed for the forceCopy case, where the target config already exists.
        File.Copy(factoryConfigLocation, configLocation, true);
      }
      catch (UnauthorizedAccessException ex)
      {
        logger.Warn(ex, "copy failed: {0}", ex.Message);
        return false;
      }
      catch (IOException ex)
      {
        logger.Warn(ex, "copy failed: {0}", ex.Message);
        return false;
      }
      // Another executable's config is not loaded by this process, so there is no cached section
      // to reload.
      if (!isCurrentlyExecutingExe)
      {
        logger.Debug("update done; skipping update because not isCurrentlyExecutingExe");
        return true;
      }

      // force re-read (including all sections!)
      System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
      // The file has already been copied at this point; a false result here only means the
      // sections were not reloaded.
      if (!config.HasFile || !CanWrite(config.FilePath))
      {
        logger.Warn("no file or not writable");
        return false;
      }

      Action<string> refreshSection = sectionName =>
      {
        logger.Debug("reloading: " + sectionName);
        ConfigurationManager.RefreshSection(sectionName);
      };
      // Reloads top-level sections and section groups by name so that ConfigurationManager drops
      // values cached before the copy.
      foreach (ConfigurationSection sec in config.RootSectionGroup.Sections)
      {
        refreshSection(sec.SectionInformation.SectionName);
      }
      foreach (ConfigurationSectionGroup grp in config.RootSectionGroup.SectionGroups)
      {
        refreshSection(grp.SectionGroupName);
      }

      return true;
    }

    /// <summary>
    /// Deleting the config only when it is identical to the template lets CopyFromFactoryFile
    /// recreate it later; any local edit keeps the file. The lengths are compared first to avoid
    /// reading both files when they already differ.
    /// </summary>
    public static bool RemoveIfEqualsFactoryFile<TTypeInExe>(TTypeInExe installer)
      where TTypeInExe : System.Configuration.Install.Installer
    {
      string typeInExeLocation = typeof(TTypeInExe).Assembly.Location;
      FileInfo config = new FileInfo(typeInExeLocation + ".config");
      FileInfo factoryConfig = new FileInfo(typeInExeLocation + ".factoryConfig");

      if (!config.Exists || !factoryConfig.Exists || config.Length != factoryConfig.Length)
      {
        return false;
      }
      if (!File.ReadAllBytes(config.FullName).SequenceEqual(File.ReadAllBytes(factoryConfig.FullName)))
      {
        return false;
      }
      config.Delete();
      return true;
    }

    [ObsoleteAttribute("sollte eigentlich gar nie von extern aufgerufen werden", true /*error*/)]
    public static void Initialize()
    {
    }

    [ObsoleteAttribute("Stattdessen LicenseInformation.Initialize(license) verwenden!", true /*error*/)]
    [CLSCompliant(false)]
    public static void Initialize([NotNull] ILicenseInformationProvider license)
    {
    }

    [ObsoleteAttribute("sollte eigentlich gar nie von extern aufgerufen werden -- Stattdessen LicenseInformation.Initialize(license) verwenden!", true /*error*/)]
    public static void Initialize([NotNull]LicenseInformation licenseInfo)
    {
    }

    /// <summary>
    /// With a debugger attached the exception propagates; otherwise it is traced, stored in
    /// ExecuteException, reported asynchronously and turned into the Exception status.
    /// </summary>
    public AppConfigUpdateStatus Execute()
    {
      try
      {
        ExecuteResult = DoExecute();
        return ExecuteResult;
      }
      catch (Exception ex)
      {
        if (Debugger.IsAttached)
        {
          throw;
        }
        Trace.TraceError(ex.ToString());

        ExecuteException = ex;
        ExceptionReporting.LogExceptionAsync(ex, request => request.SetForcedReportApplicationDetails("AppConfigUpdater"));
        return AppConfigUpdateStatus.Exception;
      }
    }

    private static bool CanWrite(string fileName)
    {
      return CanWrite(new FileInfo(fileName));
    }

    /// <summary>
    /// Writability is probed by opening the file for writing; any exception counts as not writable.
    /// FileInfo.OpenWrite uses OpenOrCreate, so a missing file is created empty by this probe.
    /// </summary>
    private static bool CanWrite(FileInfo file)
    {
      try
      {
        using (file.OpenWrite())
        {
          return true;
        }
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Lazy iterator: the source files are only read and hashed when CallService materializes the
    /// sequence. The 16-byte MD5 digest fits exactly into a Guid, which is how it is sent.
    /// </summary>
    private static IEnumerable<ClientStatus> CreateClientStatus(IEnumerable<ConfigurationSection> sections)
    {
      foreach (ConfigurationSection section in sections)
      {
        byte[] data = File.ReadAllBytes(section.ElementInformation.Source);
        MD5 md5Calculator;
        using (md5Calculator = MD5.Create())
        {
          yield return new ClientStatus
          {
            ConfigSource = section.SectionInformation.ConfigSource,
            Md5 = new Guid(md5Calculator.ComputeHash(data)),
            Length = data.Length
          };
        }
      }
    }

    private static UpdateItem[] CallService(string serviceUrl, IEnumerable<ClientStatus> input, string realmName, string realmCredential)
    {
      // Only evaluated when the registry lookup below yields no string; it takes the DNS suffix of
      // the first interface that is up and has one.
      IEnumerable<string> dnsSuffixes = NetworkInterface.GetAllNetworkInterfaces().Select(I => new { I, props = I.GetIPProperties() })
         .Where(c => c.I.OperationalStatus == OperationalStatus.Up)
         .Where(c => !string.IsNullOrEmpty(c.props.DnsSuffix))
         .Select(c => c.props.DnsSuffix);

      // The registry "NV Domain" value takes precedence; if both sources are empty, a null domain
      // name is sent.
      string tcpDomainName = (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\services\Tcpip\Parameters", "NV Domain", null) as string)
         ?? dnsSuffixes.FirstOrDefault(); // try Tcp/Ip
      string hostName = Dns.GetHostName();

      CustomBinding binding = new CustomBinding();
      // Binary message encoding over HTTPS, with the session size capped at 131072 bytes (128
      // KiB).
      binding.Elements.Add(new BinaryMessageEncodingBindingElement { MaxSessionSize = 131072 });
      binding.Elements.Add(new HttpsTransportBindingElement { AllowCookies = false });
      logger.Debug("calling uri '{0}'...", serviceUrl);
      EndpointAddress endpoint = new EndpointAddress(serviceUrl);
      using (AppConfigServiceClient client = new AppConfigServiceClient(binding, endpoint))
      {
        // input.ToArray() is where the section files are actually read and hashed.
        return client.GetUpdates(ExceptionReporting.SourceId, input.ToArray(), realmName, realmCredential, tcpDomainName, hostName);
      }
    }

    private AppConfigUpdateStatus DoExecute()
    {
      // Precondition: the source id is sent to the service, so Execute reports the Exception
      // status when it is missing.
      if (string.IsNullOrEmpty(ExceptionReporting.SourceId))
      {
        throw new InvalidOperationException("ExceptionReporting.Initialize must have been called!");
      }

      System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
      if (!config.HasFile || !CanWrite(config.FilePath))
      {
        logger.Debug("no file or not writable");
        return AppConfigUpdateStatus.Disabled;
      }
      // Collects every section in the root group and its nested groups that is present in the
      // file, is stored in an external configSource file and whose file can be written.
      ConfigurationSection[] externalSections = new[] { config.RootSectionGroup }
         .GetRecursive(grp => grp.SectionGroups.Cast<ConfigurationSectionGroup>().Select(subGrp => subGrp))
         .SelectMany(grp => grp.Sections.Cast<ConfigurationSection>())
         .Where(s => s.ElementInformation.IsPresent && !string.IsNullOrEmpty(s.SectionInformation.ConfigSource) && CanWrite(s.ElementInformation.Source))
         .ToArray();
      if (externalSections.Length < 1)
      {
        logger.Trace("no external sections");
        return AppConfigUpdateStatus.Disabled;
      }

      SettingsSection settings = SettingsSection.GetSection(config, true);
      if (!settings.EnableAppConfigUpdater)
      {
        return AppConfigUpdateStatus.Disabled;
      }

      // read required stuff from license resource if required...
      string serviceUrl = null;
      // URL precedence: the license value first, then the settings section; with neither, updating
      // is disabled.
      if (LicenseInformation.Default != null) serviceUrl = LicenseInformation.Default[WellknownLicenseinformation.appConfigServiceLocation];
      if (string.IsNullOrEmpty(serviceUrl)) serviceUrl = settings.AppConfigServiceLocation;
      if (string.IsNullOrEmpty(serviceUrl))
      {
        logger.Debug("no service url");
        return AppConfigUpdateStatus.Disabled;
      }

      realmName = null;
      string realmCredential = null;

      // try to read ActivationUri first if it's a network deployment...
      if (ApplicationDeployment.IsNetworkDeployed)
      {
        // A ClickOnce activation URI can carry the realm name and credential as query parameters,
        // which take precedence over every other source.
        Uri activationUri = ApplicationDeployment.CurrentDeployment.ActivationUri;
        logger.Debug("ApplicationDeployment.CurrentDeployment.ActivationUri (AppConfigUpdater): {0}", activationUri);
        if (activationUri != null)
        {
          NameValueCollection parameters = StringExtensions.ParseQueryString(activationUri.Query);
          realmName = parameters["appConfigRealmName"];
          realmCredential = parameters["appConfigRealmCredential"];
        }
      }

      // otherwise fallback to security-settings
      // or license credentails

      if (string.IsNullOrEmpty(realmName))
      {
        // Fallback order for the realm: activation URI, then settings, then license.
        realmName = settings.AppConfigRealmName;
      }

      if (string.IsNullOrEmpty(realmName))
      {
        // as a very last fallback we could even read from the license resource
        if (LicenseInformation.Default != null) realmName = LicenseInformation.Default[WellknownLicenseinformation.appConfigRealmName];
      }
      // A realm name is required; the credential may still end up empty and is sent as is.
      if (string.IsNullOrEmpty(realmName))
      {
        logger.Debug("no realmName");
        return AppConfigUpdateStatus.NoRealmName;
      }


      // The credential is resolved independently of the realm, so for example the realm may come
      // from the URI while the credential comes from the settings.
      if (string.IsNullOrEmpty(realmCredential))
      {
        // otherwise fallback to security-settings
        realmCredential = settings.AppConfigRealmCredential;
      }
      if (string.IsNullOrEmpty(realmCredential))
      {
        // or license credentails
        if (LicenseInformation.Default != null) realmCredential = LicenseInformation.Default[WellknownLicenseinformation.appConfigRealmCredential];
      }

      IEnumerable<ClientStatus> input = CreateClientStatus(externalSections);
      UpdateItem[] results = CallService(serviceUrl, input, realmName, realmCredential);
      // No files are touched when the service returns nothing.
      if (results == null || results.Length == 0)
      {
        logger.Info("no changes (everything uptodate) / or app-config-folder not found: {0}\\{1}", ExceptionReporting.SourceId, realmName);
        return AppConfigUpdateStatus.UpToDate;
      }

      foreach (UpdateItem item in results)
      {
        // Single throws when zero or several sections share a ConfigSource; Execute then reports
        // the Exception status, and files already rewritten in earlier iterations stay rewritten.
        ConfigurationSection section = externalSections.Single(cs => cs.SectionInformation.ConfigSource == item.ConfigSource);
        logger.Debug("rewriting: {0}", section.ElementInformation.Source);
        // The section's file is overwritten first and then reloaded, so later reads in this
        // process see the new content.
        File.WriteAllBytes(section.ElementInformation.Source, item.Data);
        ConfigurationManager.RefreshSection(section.SectionInformation.SectionName);
      }

      // The configuration is reopened after the section files were rewritten, and the UpToDate
      // status is written back into the settings section before saving.
      config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
      settings = SettingsSection.GetSection(config, true);
      settings.AppConfigUpdateStatus = AppConfigUpdateStatus.UpToDate;
      config.Save();
      SettingsSection.InvalidateCachedInstance();  // invalidate cache after save

      return AppConfigUpdateStatus.UpToDate;
    }
  }
}
