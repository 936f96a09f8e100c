/*
 * Locates a license file, hands it to the wrapped ILicenseInformationProvider and turns the
 * provider's raw status into the status the application acts on. The single instance is created
 * once through Initialize. Its constructor builds the default per-user path, then falls back to a
 * lone license file beside the executable and then to a file on a dongle drive, and loads the
 * first one that exists. LicenseStatus is computed lazily and cached until a new file is loaded,
 * and the validity checks, display strings and typed lookups all read that cached status. Value
 * lookups go through GetValue, which fetches by the enum member's name and substitutes
 * status-dependent fallbacks when a key is absent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SolriNix.Common.Properties;
using SolriNix.Common.WMI;
using SolriNix.Public.Basics;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.Common
{
   [CLSCompliant(false)]
   public class LicenseInformation : PureNotifyPropertyChangedBase
   {
      /// <summary>
      /// Accepts an optional "T-" prefix, eight dash-separated groups of four hex digits and an
      /// optional "-S" or "-M" suffix.
      /// </summary>
      public const string HardwareIdRegEx = @"(T-)?[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}(-[SM])?";

      private static readonly Logger logger = LogManager.GetCurrentClassLogger();

      /// <summary>
      /// Set only by Initialize, so Default returns null until Initialize has run.
      /// </summary>
      private static LicenseInformation singleton;

      private readonly ILicenseInformationProvider license;
      private readonly string defaultLicenseFileAbsolutePath;

      /// <summary>
      /// Null means not yet computed. SetNewLicenseFileInternal clears it before each load so the
      /// status is worked out again against the new file.
      /// </summary>
      private MappedLicenseStatus? cachedLicenseStatus;
      /// <summary>
      /// Set only by DetermineLicenseStatus, when the build is newer than the license allows.
      /// LicenseInfoString shows it in obligingness mode, after reading LicenseStatus has assigned
      /// it.
      /// </summary>
      private DateTime? obligingnessExpiryDate;

      /// <summary>
      /// Keys are looked up by enum member name, and the credential is masked or skipped by
      /// comparing key names with these string literals. The assertions tie the enum names to those
      /// literals, so renaming a member without updating the literals trips them.
      /// </summary>
      static LicenseInformation()
      {
         Trace.Assert(WellknownLicenseinformation.appConfigRealmName.ToString() == "appConfigRealmName");
         Trace.Assert(WellknownLicenseinformation.appConfigRealmCredential.ToString() == "appConfigRealmCredential");
         Trace.Assert(WellknownLicenseinformation.appConfigServiceLocation.ToString() == "appConfigServiceLocation");
      }

      private LicenseInformation(ILicenseInformationProvider license)
      {
         this.license = license;

         // Reading LicenseStatus here caches the status before any file is loaded.
         // SetNewLicenseFileInternal clears that cache, so it does not outlive the load.
         logger.Trace("[{0}] {1}", LicenseStatus, LicenseInfoString);

         var versionHolder = license.VersionHolder;
         // Without version information no path can be built, so DefaultLicenseFileAbsolutePath
         // stays null and no file is searched for or loaded.
         if (versionHolder == null)
         {
            return;
         }

         var licenseVersionDependencyId = license.LicenseVersionDependency == LicenseVersionDependency.None ? string.Empty : "v" + license.GetLicenseVersionDependencyId();
         // Path.Combine skips empty segments, and the extension is appended to the app name. For a
         // release build without a version dependency this gives
         // LocalApplicationData\Company\Suite\App plus the extension. A debug build adds a DEBUG
         // folder, and a version dependency adds a "v" folder before the app name.
         defaultLicenseFileAbsolutePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            versionHolder.CompanyName,
            versionHolder.SuiteName,
            versionHolder.HasDebugCompilerSwitch ? "DEBUG" : string.Empty,
            licenseVersionDependencyId,
            versionHolder.AppName)
         + license.FileExtensionWithDot;
         logger.Trace("DefaultLicenseFileAbsolutePath is now: {0}", DefaultLicenseFileAbsolutePath);

         var fileInfo = new FileInfo(DefaultLicenseFileAbsolutePath);
         // The search order is the default path first, then the executable folder, then dongle
         // drives. A later source is tried only when the earlier one yields nothing.
         if (!fileInfo.Exists)
         {
            var licenseFilesInExeFolder = Directory.GetFiles(FileSystemTools.ExeFolder, "*" + license.FileExtensionWithDot);
            // Exactly one matching file is required. With none or several, the executable folder
            // is ignored and the dongle search runs.
            if (licenseFilesInExeFolder.Length == 1)
            {
               fileInfo = new FileInfo(licenseFilesInExeFolder.Single());
               logger.Info("using single one side-by-side license file: " + fileInfo.Name);
            }
            else
            {
               // The dongle file name is the combined suite and app name, then "_v" plus the
               // dependency id when there is one, then the extension.
               var expectedFileNameOnDongle = string.Format("{0}{1}{2}",
                                                            versionHolder.CombinedSuiteAndAppName,
                                                            string.IsNullOrEmpty(licenseVersionDependencyId) ? string.Empty : "_" + licenseVersionDependencyId,
                                                            license.FileExtensionWithDot);
               var stopwatch = Stopwatch.StartNew();

               string licenseFile = null;
               // Each dongle info object is expanded into one candidate path per mapped drive, in
               // parallel and without buffering, so File.Exists can end the search at the first
               // hit. The query is not ordered, so when several drives match, which one wins is
               // not fixed.
               var q = from di in license.GetDongleQuery().AsParallel().WithMergeOptions(ParallelMergeOptions.NotBuffered)
                       from drive in EnumerateDrives(expectedFileNameOnDongle, di)
                       select drive;

               // expensive!
               licenseFile = q.FirstOrDefault(File.Exists);

               logger.Trace("search for dongle license '{1}' took {0:n1} ms", stopwatch.Elapsed.TotalMilliseconds, expectedFileNameOnDongle);

               if (!string.IsNullOrEmpty(licenseFile))
               {
                  fileInfo = new FileInfo(licenseFile);
                  // Only a file taken from a dongle gets its attributes set.
                  EnsureFileAttributes(fileInfo);
               }
               else
               {
                  logger.Log(DebuggerTools.IsDortarenValidatedUser ? LogLevel.Warn : LogLevel.Debug, "unsuccessful search for dongle license file '{0}'", expectedFileNameOnDongle);
               }
            }
         }

         // fileInfo still names the default path unless a search replaced it with a file that
         // exists.
         if (fileInfo.Exists)
         {
            logger.Debug("loading license (current status: {0}): {1}", LicenseStatus, fileInfo.FullName);
            SetNewLicenseFileInternal(fileInfo.FullName);
         }
         else
         {
            // When a debugger is attached and no license was found, the folder of the default path
            // is created, but nothing is loaded.
            if (Debugger.IsAttached && fileInfo.Directory != null && !fileInfo.Directory.Exists)
            {
               fileInfo.Directory.Create();
            }
         }
      }

      [CanBeNull]
      public static LicenseInformation Default
      {
         get
         {
            return singleton;
         }
      }

      public ILicenseInformationProvider License
      {
         get
         {
            return license;
         }
      }

      public bool LicenseIsValid
      {
         get
         {
            // Obligingness mode counts as valid. Evaluation mode does not; LicenseIsValidOrEval
            // adds that case.
            var ls = LicenseStatus;
            return ls == MappedLicenseStatus.Licensed
                   || ls == MappedLicenseStatus.SubscriptionExpiredObligingnessMode;
         }
      }

      [Obsolete("besser '!LicenseIsValid' verwenden (zur Abgrenzung, dass nicht '!LicenseIsValidOrEval' gemeint ist)", true)]
      public bool LicenseIsNotValid
      {
         get
         {
            return !LicenseIsValid;
         }
      }

      public bool LicenseIsValidOrEval
      {
         get
         {
            var ls = LicenseStatus;
            return LicenseIsValid
                   || ls == MappedLicenseStatus.EvaluationMode;
         }
      }

      public string CurrentMachineHardwareId
      {
         get
         {
            return license.GetHardwareId();
         }
      }

      public string ExpectedHardwareId
      {
         get
         {
            return license.HardwareID;
         }
      }

      public bool IsHardwareLockEnabled
      {
         get
         {
            return license.IsHardwareLockEnabled();
         }
      }

      public bool IsDongled
      {
         get
         {
            return license.IsDongled();
         }
      }

      public bool IsEmbeddedLicense
      {
         get
         {
            return license.IsEmbeddedLicense;
         }
      }

      public string LicenseStatusString
      {
         get
         {
            return LicenseStatus.ToString();
         }
      }

      public MappedLicenseStatus LicenseStatus
      {
         get
         {
            // Computes DetermineLicenseStatus on the first read and reuses the cached value until
            // SetNewLicenseFileInternal clears it.
            return cachedLicenseStatus ?? (cachedLicenseStatus = this.DetermineLicenseStatus()).Value;
         }
      }

      public DateTime? LatestValidExeDate
      {
         get
         {
            return license.LatestValidExeDate;
         }
      }

      public DateTime? TrialExpirationDate
      {
         get
         {
            return license.ExpirationDate;
         }
      }

      public string LicenseSource
      {
         get
         {
            return license.LicenseSource;
         }
      }

      public string LicenseOwnerName
      {
         get
         {
            // An unlicensed status shows a placeholder without reading any license values.
            if (LicenseStatus == MappedLicenseStatus.NotLicensed)
            {
               return "-/-";
            }

            // The indexer never returns null, so absent keys are trimmed as empty strings. For
            // example, "Ann", "Lee" and company "Co" give "Ann Lee {Co}", while empty names with
            // company "Co" give "Co".
            var fullname = this[WellknownLicenseinformation.FirstName].Trim() + " " + this[WellknownLicenseinformation.LastName].Trim();
            var company = this[WellknownLicenseinformation.Company].Trim();
            if (fullname == " ")
            {
               fullname = company;
            }
            else if (!string.IsNullOrEmpty(company))
            {
               return fullname + " {" + company + "}";
            }

            // An empty result is replaced through NullIfEmpty by the Windows user name and domain,
            // as user@domain.
            return fullname.NullIfEmpty() ?? Environment.UserName + "@" + Environment.UserDomainName;
         }
      }

      public string LicenseInfoString
      {
         get
         {
            // Any exception is turned into the returned text, because this string is written into
            // log messages, including from the constructor.
            try
            {
               var ls = LicenseStatus;
               if (ls == MappedLicenseStatus.NotLicensed)
               {
                  return LicensingResources.Licensing_NotLicensed;
               }

               // For an expired evaluation this builds the expired marker, then the trial label
               // with the owner name, then the expiration date in short date format when the
               // provider has one.
               var stringBuilder = new StringBuilder();
               if (ls == MappedLicenseStatus.ExpiredLicense
                   || ls == MappedLicenseStatus.ExpiredEvaluation)
               {
                  stringBuilder.Append("!" + LicensingResources.Expired + "! ");
               }

               if (ls == MappedLicenseStatus.HardwareNotMatched)
               {
                  stringBuilder.Append("!" + LicensingResources.InvalidHardwareID + "! ");
               }

               if (ls == MappedLicenseStatus.DongleMissing)
               {
                  stringBuilder.Append("!DONGLE-ERROR! ");
               }

               stringBuilder.AppendFormat(CultureInfo.CurrentCulture,
                  "{0}: {1}",
                  ls == MappedLicenseStatus.EvaluationMode ||
                  ls == MappedLicenseStatus.ExpiredEvaluation
                     ? LicensingResources.Licensing_TrialVersion
                     : LicensingResources.Licensing_Licensee,
                  this.LicenseOwnerName);

               if (this.license.ExpirationDate.HasValue)
               {
                  stringBuilder.AppendFormat(" [{0}: {1:d}] ",
                     LicensingResources.Licensing_ExpirationDate,
                     this.license.ExpirationDate.Value);
               }

               if (ls == MappedLicenseStatus.SubscriptionExpiredObligingnessMode)
               {
                  // obligingnessExpiryDate was assigned by the LicenseStatus read above, because
                  // this status is returned only after that assignment.
                  stringBuilder.AppendFormat(" [{0}: {1}]",
                         LicensingResources.FullVersionObligingness,
                         this.obligingnessExpiryDate);
               }

               return stringBuilder.ToString();
            }
            catch (Exception ex)
            {
               return "Exception: " + ex.Message;
            }
         }
      }

      public IEnumerable<ILicenseInformationProvider> WrappedLicense
      {
         get
         {
            return license.CreateNewListBySample(true);
         }
      }

      public IVersionHolderWithAppName VersionHolder
      {
         get
         {
            return license.VersionHolder;
         }
      }

      public string DefaultLicenseFileAbsolutePath
      {
         get
         {
            return defaultLicenseFileAbsolutePath;
         }
      }

      public int DegreeOfParallelism
      {
         get
         {
            // The licensed core count is capped at the machine's processor count. For example, a
            // stored 4 on an 8-core machine gives 4. With the key absent, a licensed or evaluation
            // run gives 1 unless the DebuggerTools user check passes (then all 8 cores), and every
            // other status gives 1.
            return Math.Min(
               GetIntValue(WellknownLicenseinformation.MaxProcessorCoresCount
                  , DebuggerTools.IsDortarenValidatedUser ? int.MaxValue : 1
                  , 1),
               Environment.ProcessorCount);
         }
      }

      public bool HasAssociate
      {
         get
         {
            return !string.IsNullOrWhiteSpace(this[WellknownLicenseinformation.Associate]);
         }
      }

      [NotNull]
      public string this[WellknownLicenseinformation informationType]
      {
         get
         {
            // Convert.ToString turns a missing (null) value into an empty string, which keeps the
            // NotNull promise.
            return Convert.ToString(this.GetValue(informationType));
         }
      }

      public static LicenseInformation Initialize([NotNull] ILicenseInformationProvider license)
      {
         if (license == null)
         {
            throw new ArgumentNullException("license");
         }

         // Initialize may run once per process. A second call throws instead of replacing the
         // instance.
         if (singleton != null)
         {
            throw new InvalidOperationException("Already initialized!");
         }

         return singleton = new LicenseInformation(license);
      }

      public static void EnsureFileAttributes(FileInfo file)
      {
         const FileAttributes desiredAttributes = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System;
         // Sets ReadOnly, Hidden and System together and skips the write when all three are
         // already present. The OR keeps any other existing attributes.
         if ((file.Attributes & desiredAttributes) == desiredAttributes)
         {
            return;
         }

         file.Attributes |= desiredAttributes;
      }

      // multiple methods for maximum comfort
      [CLSCompliant(false)]
      public TValue GetValue<TKey, TValue>(TKey key, TValue licensedOrEvaluationFallback, TValue expiredFallback, Func<string, TValue> converter)
         where TKey : struct, IComparable, IConvertible, IFormattable
      {
         return GetValue(key, licensedOrEvaluationFallback, licensedOrEvaluationFallback, expiredFallback, converter);
      }

      [CLSCompliant(false)]
      public TValue GetValue<TKey, TValue>(TKey key, TValue licensedFallback, TValue evaluationFallback, TValue expiredFallback, Func<string, TValue> converter)
         where TKey : struct, IComparable, IConvertible, IFormattable
      {
         // Fallbacks apply only to an absent key: a licensed or obligingness status takes
         // licensedFallback, evaluation takes evaluationFallback, and every other status takes
         // expiredFallback. A present value is converted whatever the status.
         var valueObject = this.GetValue(key);
         if (valueObject == null)
         {
            if (!LicenseIsValid)
            {
               if (!LicenseIsValidOrEval)
               {
                  return expiredFallback;
               }
               return evaluationFallback;
            }
            return licensedFallback;
         }

         string valueString = Convert.ToString(valueObject);
         return converter(valueString);
      }

      [CLSCompliant(false)]
      public object GetValue<T>(T key)
         where T : struct, IComparable, IConvertible, IFormattable
      {
         // An enum's invariant string form is its member name, and that name is the key into the
         // provider's license dictionary.
         var keyAsString = key.ToString(CultureInfo.InvariantCulture);
         logger.Trace("asking for: {0} [{1}]", keyAsString, key.GetType().FullName);

         var valueObject = license.LicenseInformation[keyAsString];
         // The credential value is only ever logged masked.
         var loggedValue = "appConfigRealmCredential".Equals(keyAsString) ? "***" : valueObject;
         logger.Trace("  => {0} [{1}]", loggedValue, valueObject != null ? valueObject.GetType().FullName : "null");

         return valueObject;
      }

      // multiple methods for maximum comfort
      [CLSCompliant(false)]
      public int GetIntValue<TKey>(TKey key, int licensedOrEvaluationFallback, int expiredFallback)
         where TKey : struct, IComparable, IConvertible, IFormattable
      {
         return GetIntValue(key, licensedOrEvaluationFallback, licensedOrEvaluationFallback, expiredFallback);
      }

      public int GetIntValue(WellknownLicenseinformation key, int licensedOrEvaluationFallback, int expiredFallback)
      {
         return GetIntValue<WellknownLicenseinformation>(key, licensedOrEvaluationFallback, expiredFallback);
      }

      [CLSCompliant(false)]
      public int GetIntValue<TKey>(TKey key, int licensedFallback, int evaluationFallback, int expiredFallback)
         where TKey : struct, IComparable, IConvertible, IFormattable
      {
         // Convert.ToInt32 throws FormatException for a stored value that is not an integer
         // string, and that exception is not caught here.
         return GetValue(key, licensedFallback, evaluationFallback, expiredFallback, Convert.ToInt32);
      }

      public int GetIntValue(WellknownLicenseinformation key, int licensedFallback, int evaluationFallback, int expiredFallback)
      {
         return GetIntValue<WellknownLicenseinformation>(key, licensedFallback, evaluationFallback, expiredFallback);
      }

      [Obsolete("Lizenzdatei-Wechsel zur Laufzeit führt meist zu inkonsistentem Programmzustand -- einfach nur LizenzmanagerWindow (WPF) mit AppRestart verwenden", true)]
      public void SetNewLicenseFile(string fileName)
      {
         SetNewLicenseFileInternal(fileName);
      }

      public void Refresh()
      {
         // Does not clear the cached status, so LicenseStatus keeps its previous value.
         this.AllPropertiesChanged();
      }

      public void OutputToConsole()
      {
         OutputToTextWriter(Console.Out);
      }

      public void OutputToTextWriter(TextWriter writer)
      {
         writer.WriteLine("License: " + this.LicenseInfoString);
         writer.WriteLine("    Status: " + this.LicenseStatusString);
         writer.WriteLine("    HWLock: " + license.IsHardwareLockEnabled());
         var dongled = license.IsDongled();
         writer.WriteLine("    Dongle: " + dongled);
         if (dongled)
         {
            writer.WriteLine("            Present: " + license.CheckDonglePresent());
         }

         writer.WriteLine("    ParDeg: " + DegreeOfParallelism);
         // A missing LatestValidExeDate is printed as the long date of DateTime.MaxValue.
         writer.WriteLine("    Update: " + (LatestValidExeDate ?? DateTime.MaxValue).ToLongDateString());

         writer.WriteLine("# NativeLicenseValues (=all)");
         foreach (var kv in NativeLicenseValues)
         {
            var key = kv.Item1;
            var value = kv.Item2;
            var isWellknown = kv.Item3;

            // dafür wird wiederum AppConfigRealmCredential nicht beachtet, da wird immer unkenntlich gemacht
            if (key != "appConfigRealmCredential")
            {
               writer.WriteLine("    {0}: {1} [Wellknown: {2}]", key, value, isWellknown);
            }
         }

         writer.WriteLine("# WellknownLicenseinformation");
         // Known keys are printed through the indexer, so absent ones show as empty. The
         // credential is left out of both lists.
         foreach (var p in EnumExtensions.GetAllValues<WellknownLicenseinformation>())
         {
            if (p != WellknownLicenseinformation.appConfigRealmCredential)
            {
               writer.WriteLine("    {0}: {1}", p, this[p]);
            }
         }
      }

      private MappedLicenseStatus DetermineLicenseStatus()
      {
         // Only a Licensed result from the provider is refined. Every other status is passed
         // through unchanged.
         var licenseStatus = license.LicenseStatus;

         if (licenseStatus != MappedLicenseStatus.Licensed)
         {
            return licenseStatus;
         }

         var latestValidExeDate = LatestValidExeDate;
         if (!latestValidExeDate.HasValue)
         {
            return licenseStatus;
         }

         var latestValidLicenseDate = latestValidExeDate.Value;
         // Only the date part of the build date is compared, so a build made on the last covered
         // day still counts as covered.
         if (VersionHolder.BuildDate.Date > latestValidLicenseDate)
         {
            // Obligingness lasts until the last second of day D + N, where D is the latest valid
            // date and N is the obligingness days. With D at midnight and N = 30, the limit is
            // 23:59:59 on day D + 30.
            obligingnessExpiryDate = latestValidLicenseDate.AddDays(license.LatestValidExeDateObligingnessDays + 1).AddSeconds(-1);
            logger.Error("This version (built {0:d}) is not covered by the current license (max. {1:d})! Obligingness will stop after {2}!",
               VersionHolder.BuildDate, latestValidLicenseDate, obligingnessExpiryDate);

            if (DateTime.Now > obligingnessExpiryDate)
            {
               return MappedLicenseStatus.ExpiredLicense;
            }

            return MappedLicenseStatus.SubscriptionExpiredObligingnessMode;
         }

         return licenseStatus;
      }

      private void SetNewLicenseFileInternal(string fileName)
      {
         // The cache is cleared first, so the status is recomputed against the new file even if
         // loading throws.
         cachedLicenseStatus = default(MappedLicenseStatus?);
         try
         {
            license.LoadLicense(fileName);

            // Reading LicenseStatus here computes and caches the status for the loaded file.
            AnonymousAppUsageCollector.Track(DortarenCommonFeature.LoadLicenseFromFile, 1, LicenseStatus);

            if (!LicenseIsValidOrEval)
            {
               logger.Warn("loading license file '{0}' resulted in an unlicensed status '{1}' [{2}]!", fileName, LicenseStatus, LicenseInfoString);
            }
         }
         catch (Exception ex)
         {
            // Load errors are logged, not thrown, and Refresh still runs afterwards.
            logger.Error(ex, "Could not load license: {0}{1}{2}", fileName, Environment.NewLine, ex.Message);
         }

         Refresh();
      }

      public IEnumerable<Tuple<string, object, bool>> NativeLicenseValues
      {
         get
         {
            var wkni = new HashSet<string>(EnumExtensions.GetAllValues<WellknownLicenseinformation>().Select(e => e.ToString()), StringComparer.OrdinalIgnoreCase);

            // A provider without a dictionary yields an empty sequence.
            var dic = license.LicenseInformation ?? new SortedList();
            foreach (DictionaryEntry kv in dic)
            {
               var key = Convert.ToString(kv.Key);

               if ("appConfigRealmCredential".Equals(key))
               {
                  continue;
               }

               // The flag tells whether the key matches a WellknownLicenseinformation name,
               // ignoring case.
               yield return Tuple.Create(key, kv.Value, wkni.Contains(key));
            }
         }
      }

      private static IEnumerable<string> EnumerateDrives(string expectedFileNameOnDongle, IDongleInfo di)
      {
         // The dongle info object is disposed once its drive mappings have been enumerated or the
         // enumeration is abandoned.
         using (di)
         {
            foreach (DriveMapping dmap in di.DriveMappings)
            {
               // Each candidate is the drive root joined with the expected file name.
               yield return Path.Combine(dmap.Letter + @"\", expectedFileNameOnDongle);
            }
         }
      }
   }
}
