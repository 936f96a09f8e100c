/*
 * Turns the Edition entry of a license into a value of the enum TEnum once, at construction, and
 * then answers through IEditionProvider whether that value is at or above a named minimum. The
 * leading identifier of the edition text is parsed case-insensitively. A null license, an empty
 * prefix or an unparsable prefix leaves the edition at default(TEnum) and is only logged.
 * Comparisons use the enum's own ordering, so the member values of TEnum decide which editions
 * include others.
 */
using System;
using System.Text.RegularExpressions;
using SolriNix.Common;
using NLog;

namespace SolriNix.WPF.Controls
{
    #region class EnumBasedLicenseEditionProvider

    /// <summary>
    /// Determines the current edition & its status
    /// </summary>
    public class EnumBasedLicenseEditionProvider<TEnum> : IEditionProvider where TEnum : struct, IComparable, IFormattable
    {

        #region constructors
        /// <summary>
        /// Uses the default license information.
        /// </summary>
        public EnumBasedLicenseEditionProvider()
            : this(LicenseInformation.Default)
        {
        }
        /// <summary>
        /// Hands the caller the parsed edition from the default license in one step. The field has
        /// already been set by the chained constructor before this body runs.
        /// </summary>
        public EnumBasedLicenseEditionProvider(out TEnum edition)
            : this(LicenseInformation.Default)
        {
            edition = this.edition;
        }

        /// <summary>
        /// Ctor with explicit license information
        /// </summary>
        internal EnumBasedLicenseEditionProvider(LicenseInformation license)
        {
            if (license != null)
            {
                CurrentEdition = license[WellknownLicenseinformation.Edition];
                // Takes the leading run that starts with a letter followed by letters, digits or
                // underscores. An edition text such as 'Gold-2' yields 'Gold', and a text starting
                // with a digit or symbol yields an empty prefix.
                string prefix = Regex.Match(CurrentEdition, @"^[a-zA-Z]+\w*").Value;
                if (string.IsNullOrEmpty(prefix))
                {
                    logger.Warn("license-Edition(prefix) is EMPTY " +
                                        "-> Edition set to lowest enum value");
                }
                else
                {
                    try
                    {
                        edition = prefix.Parse<TEnum>(true);
                    }
                    catch (Exception ex)
                    {
                        // The logged fallback is the field's current value, default(TEnum),
                        // because the failed parse never assigned it.
                        logger.Error(ex,"Unrecognized Edition '{0}'; using lowest value! -> {1}",prefix,edition);
                    }
                }
            }
            else
            {
                logger.Warn("license is NULL " +
                                     "-> Edition set to lowest enum value");
            }
        }
        #endregion



        #region properties

        /// <summary>
        /// Gets the current edition.
        /// This currently reads the prefix of the license-information "Edition" (LA-8567)
        /// </summary>
        public string CurrentEdition { get; private set; }
        #endregion

        #region implementation

        /// <summary>
        /// Readonly and written only in the internal constructor. It stays default(TEnum), the
        /// member with value zero, on every fallback path.
        /// </summary>
        private readonly TEnum edition;

        /// <summary>
        /// Checks whether the min edition condition is matched by the current actual edition.
        /// 
        /// Exception safe, on incorrect parsing <see cref="EditionStatus.UnknownEdition"/> is returned.
        /// </summary>
        /// <returns><see cref="EditionStatus.Included"/>/<see cref="EditionStatus.Excluded"/></returns>
        EditionStatus IEditionProvider.HasEditionOrHigher(string minimumEdition)
        {
            TEnum minEdition;
            try
            {
                minEdition = minimumEdition.Parse<TEnum>(true);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Could not parse edition: {0}",minimumEdition);
                return EditionStatus.UnknownEdition;
            }

            // Enum CompareTo orders by underlying value. With the current edition at 2 and the
            // minimum at 1 the result is positive, and equal values give zero; both cases return
            // Included.
            var compareValue = edition.CompareTo(minEdition);
            return compareValue < 0
                ? EditionStatus.Excluded
                : EditionStatus.Included;
        }

        #endregion

        #region fields

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        #endregion
    }
    #endregion
}
