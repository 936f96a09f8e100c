/*
 * Builds the machine fingerprint that LicenseTask delivers, running once from the type
 * initializer. WMI management queries read hardware and system values, which are joined behind
 * label strings. When a status check succeeds, user and domain names are added, and the result is
 * MD5-hashed and written as grouped uppercase hexadecimal. QueryManagement runs every query and
 * either lets instance and property errors escape or turns them into a fallback string. Only
 * GetStatus's first query passes no fallback.
 */
namespace Licensing
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;

    using aa;
    using SolriNix.Common;

    /// <content>
    ///    Implementation of this instance.
    /// </content>
    internal abstract partial class LicenseCore
    {
        private static class SystemInfoCollector
        {
            private enum LicenseStatus2
            {
                Unknown = 0,
                Matched = 1,
                NotMatched = 2
            }

            public static string CollectLicenseInfo()
            {
                string result = null;
                try
                {
                    string infos = string.Concat(new string[]
                    {
                        StringResolver.ih(272), GetIdentifier(),
                        StringResolver.ih(276), GetSerialNumber(),
                        StringResolver.ih(280), GetHardwareId()
                    });
                    // The status is computed once and used twice: a known status adds user and
                    // domain names to the hashed input and also wraps the hash in a status marker.
                    // Unknown yields the bare hash.
                    LicenseStatus2 status = GetStatus();

                    if (status != LicenseStatus2.Unknown)
                    {
                        infos = string.Concat(new string[]
                        {
                            infos,
                            StringResolver.ih(284), Environment.UserName,
                            StringResolver.ih(288), Environment.UserDomainName
                        });
                    }

                    // HashValue encodes as ASCII, so non-ASCII characters in user or domain names
                    // become '?' before hashing. Names differing only in such characters therefore
                    // give the same fingerprint.
                    string hash = HashValue(infos);

                    if (status != LicenseStatus2.Unknown)
                    {
                        hash = string.Concat(StringResolver.ih(292), hash, StringResolver.ih(296),
                            status == LicenseStatus2.Matched ? StringResolver.ih(304) : StringResolver.ih(300));
                    }

                    Regex.IsMatch(hash, StringResolver.ih(308));
                    result = hash;
                }
                catch (Exception error)
                {
                    ((NLog.Logger)Logger).Error(error, StringResolver.ih(312), new object[] { error.Message });
                    // Failures come back as text instead of faulting the task: the exception's
                    // full type name, a separator, then its message.
                    result = error.GetType().FullName + StringResolver.ih(316) + error.Message;
                }

                return result;
            }

            /// <summary>
            /// The first query has no fallback, so its ManagementException reaches the catch below.
            /// An invalid namespace retries with a fallback-bearing query, and any other
            /// ManagementException gives Unknown. Other exception types propagate to
            /// CollectLicenseInfo.
            /// </summary>
            private static LicenseStatus2 GetStatus()
            {
                string search = StringResolver.ih(320);
                string infos;

                try
                {
                    infos = QueryManagement(StringResolver.ih(324), search, StringResolver.ih(328), null);
                }
                catch (ManagementException ex)
                {
                    if (ex.ErrorCode == ManagementStatus.InvalidNamespace)
                    {
                        // Clearing search makes the second query below also run against the base
                        // namespace instead of the relative path.
                        search = string.Empty;
                        infos = QueryManagement(StringResolver.ih(332), null, StringResolver.ih(336), StringResolver.ih(340));
                    }
                    else
                    {
                        return LicenseStatus2.Unknown;
                    }
                }

                // A first result equal to this resolved value counts as Unknown, which keeps user
                // data out of the hash. The fallback string from the retry is compared the same
                // way.
                if (infos == StringResolver.ih(344))
                {
                    return LicenseStatus2.Unknown;
                }

                // Only an exact match gives Matched. Because this query has a fallback, its errors
                // return the fallback string, which is compared like any result.
                if (QueryManagement(StringResolver.ih(348), search, StringResolver.ih(352), StringResolver.ih(356)) == StringResolver.ih(360))
                {
                    return LicenseStatus2.Matched;
                }

                return LicenseStatus2.NotMatched;
            }

            private static string HashValue(string infos)
            {
                byte[] serialOctets = Encoding.ASCII.GetBytes(infos);
                using (MD5 md5 = new MD5CryptoServiceProvider())
                {
                    return FormatHash(md5.ComputeHash(serialOctets));
                }
            }

            /// <summary>
            /// Each byte becomes two uppercase hex digits, high nibble first. For example, 0xAB
            /// gives high 10, so char 10-10+65 = 'A', and low 11 gives 'B'.
            /// </summary>
            private static string FormatHash(byte[] serialHash)
            {
                string stringHashProvider = string.Empty;

                for (int idx = 0; idx < serialHash.Length; idx++)
                {
                    byte octet = serialHash[idx];
                    int low = octet & 0x0F;
                    int high = (octet >> 4) & 0x0F;

                    stringHashProvider += high > 9 ? ((char) (high - 10 + 65)).ToString() : high.ToString();
                    stringHashProvider += low > 9 ? ((char) (low - 10 + 65)).ToString() : low.ToString();

                    // A separator goes after every second byte except the last. A 16-byte MD5
                    // digest therefore gives 8 groups of 4 digits joined by 7 separators.
                    if (idx + 1 != serialHash.Length && (idx + 1) % 2 == 0)
                    {
                        stringHashProvider += StringResolver.ih(364);
                    }
                }

                return stringHashProvider;
            }

            /// <summary>
            /// Always supplies a fallback built around the property name. A failed query therefore
            /// yields that marker text instead of throwing or returning empty, and callers' empty
            /// checks advance only when a query succeeds but finds no value.
            /// </summary>
            private static string QueryWmiValue(string wmiClass, string wmiProperty)
            {
                return QueryManagement(wmiClass, null, wmiProperty,
                    StringResolver.ih(368) + wmiProperty + StringResolver.ih(372));
            }

            /// <summary>
            /// Targets the given server and class in the base namespace, optionally extended by a
            /// relative path. Returns the first instance value that is non-null and not whitespace,
            /// or string.Empty when none qualifies. With a null fallback, errors from GetInstances
            /// or a property read are rethrown; otherwise they are logged and the fallback is
            /// returned.
            /// </summary>
            private static string QueryManagement(string wmiClass, string relativeCimv2Path, string wmiProperty, string fallback)
            {
                var service = new ManagementPath();
                service.Server = StringResolver.ih(376);
                // Path.Combine with an empty second part returns the base path unchanged, so a
                // null relative path queries the base namespace itself.
                service.NamespacePath = Path.Combine(StringResolver.ih(380), relativeCimv2Path ?? string.Empty);
                service.ClassName = wmiClass;

                using (var managementClass = new ManagementClass(service))
                {
                    ManagementObjectCollection mo;
                    try
                    {
                        mo = managementClass.GetInstances();
                    }
                    catch (Exception ex)
                    {
                        if (fallback == null)
                            throw;

                        ((NLog.Logger)Logger).Error(StringResolver.ih(384), new
                        {
                            wmiClass,
                            relativeCimv2Path,
                            wmiProperty,
                            ex
                        });

                        return fallback;
                    }

                    // Iteration stops at the first usable value, so instances after it are not
                    // examined. Null values and values whose text is blank are skipped.
                    using (mo)
                    {
                        try
                        {
                            foreach (ManagementObject instance in mo)
                            {
                                object propertyValue;
                                try
                                {
                                    propertyValue = instance[wmiProperty];
                                }
                                catch (Exception ex)
                                {
                                    if (fallback == null)
                                        throw;

                                    ((NLog.Logger)Logger).Error(StringResolver.ih(388), new
                                    {
                                        wmiClass,
                                        relativeCimv2Path,
                                        wmiProperty,
                                        ex
                                    });

                                    return fallback;
                                }

                                if (propertyValue != null)
                                {
                                    string propertyValueCandidate = propertyValue.ToString();
                                    if (!string.IsNullOrWhiteSpace(propertyValueCandidate))
                                    {
                                        return propertyValueCandidate;
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Runs on every exit, including an early return or a thrown error, and
                            // disposes the management objects in the collection.
                            DisposableHelpers.DisposeAll(mo.OfType<ManagementObject>());
                        }
                    }
                }

                return string.Empty;
            }

            /// <summary>
            /// Fallback chain: the second source is tried only if the first is empty, and the third
            /// only if the second is empty. In that innermost branch the fourth replaces an empty
            /// third, and the fifth source's value is always appended. For example, empty, empty,
            /// "X" gives "X" plus the fifth value.
            /// </summary>
            private static string GetIdentifier()
            {
                string infos = QueryWmiValue(StringResolver.ih(392), StringResolver.ih(396));

                if (infos == string.Empty)
                {
                    infos = QueryWmiValue(StringResolver.ih(400), StringResolver.ih(404));

                    if (infos == string.Empty)
                    {
                        infos = QueryWmiValue(StringResolver.ih(408), StringResolver.ih(412));

                        if (infos == string.Empty)
                        {
                            infos = QueryWmiValue(StringResolver.ih(416), StringResolver.ih(420));
                        }

                        infos = infos + QueryWmiValue(StringResolver.ih(424), StringResolver.ih(428));
                    }
                }

                return infos;
            }

            private static string GetSerialNumber()
            {
                // Six values are concatenated with no separators, so empty results add nothing and
                // failed queries add their marker text.
                return string.Concat(new string[]
                {
                    QueryWmiValue(StringResolver.ih(432), StringResolver.ih(436)),
                    QueryWmiValue(StringResolver.ih(440), StringResolver.ih(444)),
                    QueryWmiValue(StringResolver.ih(448), StringResolver.ih(452)),
                    QueryWmiValue(StringResolver.ih(456), StringResolver.ih(460)),
                    QueryWmiValue(StringResolver.ih(464), StringResolver.ih(468)),
                    QueryWmiValue(StringResolver.ih(472), StringResolver.ih(476))
                });
            }

            private static string GetHardwareId()
            {
                // Concatenates four more values in the same way; the order is fixed because any
                // change alters the resulting hash.
                return string.Concat(
                    QueryWmiValue(StringResolver.ih(512), StringResolver.ih(516)),
                    QueryWmiValue(StringResolver.ih(520), StringResolver.ih(524)),
                    QueryWmiValue(StringResolver.ih(528), StringResolver.ih(532)),
                    QueryWmiValue(StringResolver.ih(536), StringResolver.ih(540)));
            }
        }
    }
}
