/*
 * Strongly typed access to Resources.resx; public, because SolriNix.WPF.Controls reads the runtime check texts.
 */
namespace SolriNix.Common.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("SolriNix.Common.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The program cannot start.
        /// </summary>
        public static string FailureMessage {
            get {
                return ResourceManager.GetString("FailureMessage", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The installed .NET Framework {0} lacks a feature this program needs. Please install {1}..
        /// </summary>
        public static string NetXYFeatureNotFoundMessage {
            get {
                return ResourceManager.GetString("NetXYFeatureNotFoundMessage", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to This program needs .NET Framework {0} or newer, but only {1} is installed. Please install {2}..
        /// </summary>
        public static string NetXYOldRuntimeMessage {
            get {
                return ResourceManager.GetString("NetXYOldRuntimeMessage", resourceCulture);
            }
        }
    }
}
