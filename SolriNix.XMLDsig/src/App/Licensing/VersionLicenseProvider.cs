/*
 * Loads a licence XML either from an encrypted, gzipped resource embedded in T's assembly or from
 * a plain stream a caller supplies. It checks the XML signature against an RSA key and matches the
 * hardwareKey attribute against a pattern built from the app name and the version-dependency mode.
 * Both the constructor and LoadLicense go through LoadLicenseInt and then ConfigureLicense, which
 * sets the shared _lic, _licDict, track number and source fields. Until a licence is configured,
 * _lic is null and every accessor falls back to null, a default value or NoValidLicense. The
 * reported status combines the hardware pattern, dongle presence, the expiry date and a deprecated
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Security.Authentication;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using JetBrains.Annotations;
using System.IO.Compression;
using SolriNix.Common;
using SolriNix.Common.BugServiceReference;
using SolriNix.Common.WMI;
using SolriNix.Public.Basics;
using Licensing;
using DongleLicensing;

namespace App.Licensing
{
    /// <summary>
    /// Implements the licence provider interface explicitly, so members are reached through an
    /// ILicenseInformationProvider reference such as _baseWrapper.
    /// </summary>
    internal sealed class VersionLicenseProvider<T> : LicenseCore, ILicenseInformationProvider
        where T : class, IVersionHolderWithAppName
    {
        private const string EmbeddetLicenseSource = "[embedded]";

        /// <summary>
        /// Always this; calls through it reach the explicit interface members, which cannot be
        /// called directly on the class.
        /// </summary>
        private readonly ILicenseInformationProvider _baseWrapper;
        private readonly T _versionHolderInstance;
        private readonly LicenseVersionDependency _licenseVerDep;

        /// <summary>
        /// Holds a Regex typed as ISerializable, cast back to Regex in LoadLicenseInt; it is built
        /// on first use.
        /// </summary>
        [NotNull]
        private readonly Lazy<ISerializable> _validLicenseIdRegex;

        private string _licenseSource = "";
        private string _licenseTrackNumber;

        private Lazy<Func<XElement>> _lic;
        private Lazy<Func<IDictionary>> _licDict;
        /// <summary>
        /// Despite the name, this holds the full licence XML bytes from the last non-test load,
        /// after any decryption and decompression, not a digest.
        /// </summary>
        private byte[] _licHash;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public VersionLicenseProvider([NotNull] T versionHolderInstance, LicenseVersionDependency licVerDep)
        {
            _baseWrapper = this;
            _versionHolderInstance = versionHolderInstance;
            _licenseVerDep = licVerDep;
            if (versionHolderInstance == null)
                throw new ArgumentNullException("versionHolderInstance");
            // Read before any licence is configured, and captured by the lambda below.
            var licenseVersionDependencyId = _baseWrapper.GetLicenseVersionDependencyId();

            _validLicenseIdRegex = new Lazy<ISerializable>(() =>
                                                               {
                                                                   var buf =
                                                                       new StringBuilder("^");
                                                                   buf.Append(
                                                                       Regex.Escape(
                                                                           versionHolderInstance.CombinedSuiteAndAppName +
                                                                           "_hwid_.*_v"));
                                                                   // Anchored file-name pattern: for None, an app name
                                                                   // "S_A" accepts "S_A_hwid_X_v1.2_dt_Y.xml"; for
                                                                   // MajorVersionExact with id "3" it accepts
                                                                   // "S_A_hwid_X_v3.1_dt_Y.xml" or
                                                                   // "..._v3.*_dt_...xml".
                                                                   switch (licVerDep)
                                                                   {
                                                                       case LicenseVersionDependency.None:
                                                                           buf.Append(@"[0-9.]+_dt_.*\.xml");
                                                                           break;
                                                                       case LicenseVersionDependency.MajorVersionExact:
                                                                           buf.Append(
                                                                               Regex.Escape(
                                                                                   licenseVersionDependencyId));
                                                                           buf.Append(@"\.([0-9]*|\*)_dt_.*\.xml");
                                                                           break;
                                                                       case LicenseVersionDependency.MajorVersionOrLarger:
                                                                           buf.Append(
                                                                               Regex.Escape(
                                                                                   licenseVersionDependencyId));
                                                                           break;
                                                                       default:
                                                                           throw
                                                                               new ArgumentOutOfRangeException();
                                                                   }
                                                                   buf.Append('$');
                                                                   return
                                                                       new Regex(buf.ToString());
                                                               });
            XElement x;
            // The resource is looked up by a fixed name in T's assembly; if it is absent, the
            // stream is null and no embedded licence is used.
            using (Stream str = typeof(T).Assembly.GetManifestResourceStream("Common.XmlDSig.licence.xml"))
            {
                try
                {

                    if (str == null){
                        x = null;
                Logger.Debug("No embedded license found");}
                    else x = LoadLicenseInt(str, true, false);
                }
                catch (Exception e)
                {
                    // Any failure while reading, decrypting or verifying the embedded licence is
                    // logged and then treated as having no embedded licence, so construction does
                    // not fail.
                    string txt = "License Exception during Embedded License Handling:" + e.Message;

				Logger.Error(e, txt);
					DebuggerTools.Break(txt);

					x = null;
                }
            }

            // With x null, ConfigureLicense returns at once and _lic stays null, so LicenseStatus
            // reports NoValidLicense.
            ConfigureLicense(x, EmbeddetLicenseSource);
        }


        LicenseVersionDependency ILicenseInformationProvider.LicenseVersionDependency
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _licenseVerDep; }
        }

        DateTime? ILicenseInformationProvider.ExpirationDate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Reads the expiry from element "n2"; a missing or blank element means no expiry,
                // and the XElement cast throws FormatException on text that is not an XML date.
                if (_lic == null) return null;
                var elem = _lic.Value().Element("n2");
                if (elem != null && !string.IsNullOrWhiteSpace(elem.Value)){

                    return (DateTime)elem;
                }


                return null;
            }
        }

        DateTime? ILicenseInformationProvider.LatestValidExeDate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_lic == null) return null;
                var elem = _lic.Value().Element("n7");
                // Without an "n7" element, the Addendum entry "n7" is tried. The non-generic
                // dictionary indexer yields null for a missing key, which fails the string test,
                // so null is returned.
                if (elem == null)
                {
                    object txt = _licDict.Value()["n7"];
                    DateTime dt;
                    string[] forms = new[] {"yyyy-MM-dd", "yyyy-MM-ddZ"};
                    // Accepts "yyyy-MM-dd" with or without a trailing Z; either way the result's
                    // kind is reset to Unspecified.
                    if (txt is string && DateTime.TryParseExact((string) txt, forms, CultureInfo.InvariantCulture,
                                                                DateTimeStyles.None,
                                                                out dt))
                        return DateTime.SpecifyKind(dt, DateTimeKind.Unspecified);
                }else if (!string.IsNullOrWhiteSpace(elem.Value))
                    return DateTime.SpecifyKind((DateTime) elem,DateTimeKind.Unspecified);
                return null;
            }
        }

        int ILicenseInformationProvider.LatestValidExeDateObligingnessDays
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Defaults to 14 days when no licence is loaded, or when "n7" or its
                // usageOverdueDays attribute is missing or blank.
                if (_lic == null) return 7*2;
                var elem = _lic.Value().Element("n7");
                if (elem == null) return 7*2;
                var attribute = elem.Attribute("usageOverdueDays");
                if (attribute == null) {return 7*2;
    }

                if (string.IsNullOrWhiteSpace(attribute.Value)) {return 7*2;
    }

                // A non-integer attribute value makes this cast throw FormatException.
                return (int) attribute;
            }
        }

        string ILicenseInformationProvider.HardwareID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // The text of "n8" is used as a regular expression in LicenseStatus, not compared
                // literally.
                if (_lic == null) return null;
                var target = _lic.Value().Element(@"n8");
                if (target == null) return null;
                return target.Value;
            }
        }

        Guid? ILicenseInformationProvider.DongleID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_lic == null) return null;
                var target = _lic.Value().Element(@"n9");
                if (target == null || string.IsNullOrWhiteSpace(target.Value)) return null;
                // "NoProtection" maps to Guid.Empty, which CheckDonglePresent treats as satisfied
                // without looking for a dongle; any other text is parsed by the Guid cast, which
                // throws on malformed text.
                if (target.Value == @"NoProtection") return Guid.Empty;
                return (Guid)target;
            }
        }

        IDictionary ILicenseInformationProvider.LicenseInformation
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _licDict == null ? new Hashtable() : _licDict.Value(); }
        }

        string ILicenseInformationProvider.LicenseServer
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return null; }
        }

        MappedLicenseStatus ILicenseInformationProvider.LicenseStatus
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Checks run in a fixed order, and the first failure wins: a wrong hardware
                // pattern is reported even if the licence is also expired, and a missing dongle
                // comes before expiry.
                if (_lic != null)
                {
                    var hardwareIdPattern = _baseWrapper.HardwareID;
                    // IsMatch searches anywhere in the machine's hardware ID unless the pattern in
                    // "n8" is itself anchored; an empty pattern skips the check.
                    if (!string.IsNullOrWhiteSpace(hardwareIdPattern)
                        && !Regex.IsMatch(_baseWrapper.GetHardwareId(), hardwareIdPattern))
                        return MappedLicenseStatus.WrongHardware;
                    if (_baseWrapper.IsDongled()
                        &&
                        !_baseWrapper.CheckDonglePresent())
                        return MappedLicenseStatus.DongleMissing;
                    var isDepricated = _lic.Value().Element("n1");
                    // "n1" is the deprecated flag; a missing element counts as false, and the bool
                    // cast accepts XML booleans such as "true" or "1".
                    bool isDep = isDepricated != null && (bool)isDepricated;
                    // Compares against today's date, so a licence whose expiry is today is still
                    // valid and counts as expired from the next day.
                    if (_baseWrapper.ExpirationDate.HasValue &&
                        DateTime.Today > _baseWrapper.ExpirationDate.Value)
                        return isDep ? MappedLicenseStatus.DeprecatedAndExpired : MappedLicenseStatus.Expired;
                    return isDep ? MappedLicenseStatus.Deprecated : MappedLicenseStatus.Valid;
                }
                return MappedLicenseStatus.NoValidLicense;
            }
        }

        bool ILicenseInformationProvider.RequireLicenseServerValidation
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return false; }
        }

        IVersionHolderWithAppName ILicenseInformationProvider.VersionHolder
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _versionHolderInstance; }
        }

        string ILicenseInformationProvider.FileExtensionWithDot
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return ".xml"; }
        }

        string ILicenseInformationProvider.LicenseSource
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _licenseSource; }
        }

        bool ILicenseInformationProvider.IsEmbeddedLicense
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _licenseSource == "[embedded]"; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        string ILicenseInformationProvider.GetHardwareId()
        {
            // Returns LicenseTask.Result, which is the same value FillLicenseInfo puts in error
            // reports.
            return LicenseTask.Result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        IEnumerable<IDongleInfo> ILicenseInformationProvider.GetDongleQuery()
        {
            return DiskDongle.EnumerateDongles();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        bool ILicenseInformationProvider.CheckDonglePresent()
        {
            Guid? dongleIdFromLicense = _baseWrapper.DongleID;
            // A licence marked "NoProtection" passes without enumerating any dongle.
            if (dongleIdFromLicense == Guid.Empty)
                return true;
            bool ret = false;
            foreach (IDongleInfo info in DiskDongle.EnumerateDongles())
                using (info)
                {
                    // After a match, the loop keeps going only so that each remaining dongle info
                    // is still disposed by its using block.
                    if (ret) continue;
                    var dongleID = info.GetDongleGuid();
                    if (
                        dongleID != dongleIdFromLicense)
                        continue;
                    foreach (DriveMapping mapping in
                        info.DriveMappings)
                    {
                        if (ret) continue;
                        try
                        {
                            // Opens a fixed marker file in the root of each drive mapped to the
                            // matching dongle, creating it if needed; the first drive where this
                            // succeeds proves the dongle is present.
                            var fileInfo =
                                new FileInfo(mapping.Letter +
                                             "\\___This_is_an_empty_uncutted_Block_for_Licence_Protection_descriped_in_licenseFolder.sys___");
                            using (
                                var stream =
                                    fileInfo.
                                        Open(
                                            FileMode.
                                                OpenOrCreate,
                                            FileAccess.Read,
                                            FileShare.Read))
                            {
                                LicenseInformation
                                    .EnsureFileAttributes(
                                        fileInfo);
                                ret = true;
                            }
                        }
                        catch
                        {
                            // An I/O or access failure on one drive is swallowed, and the next
                            // mapping is tried.
                            ;
                        }
                    }
                }
            return ret;
        }

            ///<summary>
            /// Loads the license from the given stream.
            /// </summary>
            /// <param name="localFilenam">Informational only, kept as license source</param>
            /// <exception cref="XmlException">
            /// if license is invalid (in stream or signature)
            /// </exception>
            [MethodImpl(MethodImplOptions.NoInlining)]
        void ILicenseInformationProvider.LoadLicense(Stream inputStream, string localFilenam)
        {
            // A supplied stream is read as plain XML with no decryption. Errors propagate before
            // ConfigureLicense, so _lic and the source keep the previous licence, while _licHash
            // is already replaced once the XML parses.
            XElement lic = LoadLicenseInt(inputStream, false, false);
            ConfigureLicense(lic, localFilenam);
        }
        
    [MethodImpl(MethodImplOptions.NoInlining)]
        void ILicenseInformationProvider.LoadLicense(string file)
        {
            // The file path becomes the LicenseSource shown for this licence.
            using (var licStream = File.OpenRead(file))
                _baseWrapper.LoadLicense(licStream, file);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        byte[] ILicenseInformationProvider.GetCurrentSourceBytes()
        {
            // Returns an empty array when no licence bytes have been loaded.
            return _licHash ?? new byte[0];
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        bool ILicenseInformationProvider.TestLicense(Stream inputStream)
        {
            try
            {
                // Test mode leaves _licHash and the configured licence untouched; a null stream
                // yields null and so false, and any exception also becomes false.
                return LoadLicenseInt(inputStream, false, true) != null;
            }
            catch
            {
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void ILicenseInformationProvider.FillLicenseInfo(CreateReportRequest r)
        {
            // The status enum is narrowed to a nullable byte for the report.
            r.licenseStatus = (byte?)_baseWrapper.LicenseStatus;
            r.hardwareId = LicenseTask.Result;
            r.dongleId = _baseWrapper.DongleID;
            r.licenseTrackNumber = _licenseTrackNumber;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConfigureLicense([CanBeNull] XElement lic, string source)
        {
            // A null licence leaves all previously configured state unchanged.
            if (lic == null) return;
            // Each expression is compiled once, on first access through the Lazy, and every later
            // read runs the delegate against the captured root again.
            Expression<Func<XElement>> licExpression = () => lic.Element("Licence");
            // Addendum elements become key/value pairs, and a missing Licence element gives an
            // empty dictionary; duplicate key attributes make ToDictionary throw ArgumentException
            // when the dictionary is first read.
            Expression<Func<IDictionary>> dictExpression =
                () => (lic.Element("Licence") ?? new XElement("Licence"))
                          .Elements("Addendum")
                          .ToDictionary(e => e.Attribute("key").Value, e => e.Value);
            _lic = new Lazy<Func<XElement>>(licExpression.Compile);
            _licDict = new Lazy<Func<IDictionary>>(dictExpression.Compile);
            // The track number comes from the root element, not from the Licence child, and is
            // null when the attribute is absent.
            var x = lic.Attribute("trackNumber");
            _licenseTrackNumber = x == null ? null : x.Value;
            _licenseSource = source;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [CanBeNull]
        private XElement LoadLicenseInt([CanBeNull] Stream inputStream, bool loadCurrentLicenseCacheAfterModification,
                                        bool test)
        {
            XmlDocument judgeXml;

            // A null stream is logged and returns null rather than throwing, which the constructor
            // and TestLicense rely on.
            if (inputStream == null)
            {
                Logger.Warn("Fatal error: Invalid license. Found <null> instead", loadCurrentLicenseCacheAfterModification);
                return null;
            }
            else
                judgeXml = new XmlDocument();
            // Without a resolver, the document load does not fetch external DTDs or entities.
            judgeXml.XmlResolver = null;

            using (RSACryptoServiceProvider key = CreateRsaProvider())
            {
                AesManaged aes = null;
                CryptoStream cryptoStream = null;
                GZipStream zipStream = null;
                bool loaded = false;
                try
                {
                    Stream c;
                    if (loadCurrentLicenseCacheAfterModification)
                    {
                        // The AES parameters come from the RSA public modulus: the IV is bytes
                        // 0–15 and the 32-byte key is bytes 16–47. The data is decrypted and then
                        // gunzipped.
                        byte[] modulus = key.ExportParameters(false).Modulus;
                        byte[] aesKey = modulus.Skip(16).Take(32).ToArray();
                        byte[] aesIv = modulus.Take(16).ToArray();
                        aes = new AesManaged();
                        cryptoStream = new CryptoStream(inputStream, aes.CreateDecryptor(aesKey, aesIv), CryptoStreamMode.Read);
                        zipStream = new GZipStream(cryptoStream, CompressionMode.Decompress, true);
                        c = zipStream;
                    }
                    else
                        c = inputStream;

                    // The whole plain document is buffered in memory so that it can be both parsed
                    // and kept as _licHash.
                    var stream = new MemoryStream(8192);
                    try
                    {
                        c.CopyTo(stream);
                        stream.Position = 0;
                        judgeXml.Load(stream);
                        if (!test) _licHash = stream.ToArray();
                    }
                    finally
                    {
                        stream.Dispose();
                    }
                    loaded = true;
                }
                finally
                {
                    // Wrapper streams are disposed in reverse order of creation whether or not
                    // loading succeeded; the GZip stream was created with leaveOpen, so the crypto
                    // stream needs its own disposal.
                    if (!loaded) Logger.Warn("Loading not completely done", loadCurrentLicenseCacheAfterModification);
                    DisposableHelpers.DisposeAndSetNull(ref zipStream);
                    DisposableHelpers.DisposeAndSetNull(ref cryptoStream);
                    DisposableHelpers.DisposeAndSetNull(ref aes);
                }

                var validationEngine = new SignedXml(judgeXml);

                // Single throws InvalidOperationException unless there is exactly one Signature
                // element anywhere in the document.
                XmlElement signature =
                    judgeXml.GetElementsByTagName("Signature").Cast<XmlElement>().
                        Single();

                // The signature element is detached from the document and then loaded, so the
                // check runs over the document without it.
                judgeXml.DocumentElement.RemoveChild(signature);
                validationEngine.LoadXml(signature);
                // A failed signature check throws XmlException, which reaches LoadLicense callers
                // and makes TestLicense return false.
                if (!validationEngine.CheckSignature(key))
                    throw new XmlException("Xml File is modified. This license is unusable");
            }
            // The verified document is copied into LINQ to XML for the element and attribute
            // access the accessors use.
            var xdoc = new XDocument();
            using (XmlWriter logouserpassword = xdoc.CreateWriter())
                judgeXml.WriteTo(logouserpassword);
            var hardwarekey = (string)xdoc.Root.Attribute("hardwareKey");
            // A missing hardwareKey attribute gives null, and IsMatch then throws
            // ArgumentNullException instead of AuthenticationException.
            if (!((Regex)_validLicenseIdRegex.Value).IsMatch(hardwarekey))
            {
                var exm = new AuthenticationException("Hardware key does not match this license file\r\n\r\n" + _validLicenseIdRegex.Value + "\r\n\r\n" +
                                                     hardwarekey);

                throw exm;
            }
            // Returns the root element; ConfigureLicense reads its Licence child and its
            // trackNumber attribute.
            return xdoc.Root;
        }
    }
}
