/*
 * Strongly typed access to Resources.resx (texts of the threaded context accessors).
 */
namespace SolriNix.EF.Tools.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("SolriNix.EF.Tools.Properties.Resources", typeof(Resources).Assembly);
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
        ///   Looks up a localized string similar to Waiting for the database....
        /// </summary>
        internal static string ContextAccessorWaiting {
            get {
                return ResourceManager.GetString("ContextAccessorWaiting", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The database is busy with: {0}.
        /// </summary>
        internal static string ContextAccessorBlocked {
            get {
                return ResourceManager.GetString("ContextAccessorBlocked", resourceCulture);
            }
        }
    }
}
