/*
 * Strongly typed access to LicensingResources.resx.
 */
namespace SolriNix.Common.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class LicensingResources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal LicensingResources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("SolriNix.Common.Properties.LicensingResources", typeof(LicensingResources).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to expired.
        /// </summary>
        internal static string Expired {
            get {
                return ResourceManager.GetString("Expired", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Full version until.
        /// </summary>
        internal static string FullVersionObligingness {
            get {
                return ResourceManager.GetString("FullVersionObligingness", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to invalid hardware ID.
        /// </summary>
        internal static string InvalidHardwareID {
            get {
                return ResourceManager.GetString("InvalidHardwareID", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Expiration date.
        /// </summary>
        internal static string Licensing_ExpirationDate {
            get {
                return ResourceManager.GetString("Licensing_ExpirationDate", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Licensee.
        /// </summary>
        internal static string Licensing_Licensee {
            get {
                return ResourceManager.GetString("Licensing_Licensee", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Not licensed.
        /// </summary>
        internal static string Licensing_NotLicensed {
            get {
                return ResourceManager.GetString("Licensing_NotLicensed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Trial version.
        /// </summary>
        internal static string Licensing_TrialVersion {
            get {
                return ResourceManager.GetString("Licensing_TrialVersion", resourceCulture);
            }
        }
    }
}
