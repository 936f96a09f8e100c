/*
 * Exposes read-only environment facts as static properties, mostly for binding from markup. These
 * cover debugger state mapped to visibility, design mode, program version, screen layout and
 * network deployment. A multi-line client summary is built from them. An extension method reports
 * whether a window is shown as a dialog by reading a private field.
 */
namespace SolriNix.WPF.Controls {
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Reflection;
    using System.Security;
    using System.Security.Principal;
    using System.Text;
    using System.Windows;
    using SolriNix.Common;
    using JetBrains.Annotations;

    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidHavingTooManyClassesInFile")]
    public static class StaticProperties {
        /// <summary>
        /// Read once at type load from the default metadata of the design-mode property, which the
        /// designer overrides; at run time it is false.
        /// </summary>
        private static readonly bool isDesignMode = (bool)DependencyPropertyDescriptor.FromProperty(DesignerProperties.IsInDesignModeProperty, typeof (FrameworkElement)).Metadata.DefaultValue;

        public static bool IsDebuggerAttached {
            get { return Debugger.IsAttached; }
        }

        public static bool IsDebuggerAbsent {
            get { return !Debugger.IsAttached; }
        }

        /// <summary>
        /// Debugger state is read on every access rather than cached, unlike design mode.
        /// </summary>
        public static Visibility VisibleWhenDebugging {
            get { return IsDebuggerAttached ? Visibility.Visible : Visibility.Collapsed; }
        }

        [Obsolete("gibt bedingt durch NuGet (immer Release-Build) immer Visibility.Collapsed zurück", true)]
        public static Visibility VisibleInDebugBuild {
            get { return Visibility.Collapsed; }
        }

        public static Visibility HiddenWhenDebugging {
            get { return IsDebuggerAbsent ? Visibility.Visible : Visibility.Collapsed; }
        }

        public static FileVersionInfo ProgramVersion {
            get {
                // Null when there is no running Application or its assembly has no location; the
                // version comes from the assembly that defines the Application subclass.
                if (Application.Current == null) {
                    return null;
                }
                var programAssembly = Application.Current.GetType().Assembly;
                return programAssembly.Location == null ? null : FileVersionInfo.GetVersionInfo(programAssembly.Location);
            }
        }

        public static bool IsDortarenValidatedUser {
            get { return DebuggerTools.IsDortarenValidatedUser; }
        }

        public static bool IsDesignMode {
            get { return isDesignMode; }
        }

        public static string ClientResolution {
            get {
                // Sizes are in WPF units with one decimal, e.g. 1,920.0x1,080.0 (3,840.0x1,080.0 @
                // 0.0;0.0) for two screens side by side in an English culture.
                return string.Format("{0:n1}x{1:n1} ({2:n1}x{3:n1} @ {4:n1};{5:n1})", SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight, SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop);
            }
        }

        public static bool IsNetworkDeployed {
            get { return System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed; }
        }

        public static bool IsNotNetworkDeployed {
            get { return !IsNetworkDeployed; }
        }

        public static string ClientDetailsBlob {
            get {
                var sb = new StringBuilder();
                // ProgramVersion is dereferenced directly, so this needs a running Application
                // with a located assembly or it throws NullReferenceException.
                sb.AppendLine(ProgramVersion.FileVersion);
                sb.AppendLine(Environment.MachineName + ": " + Environment.UserDomainName + "\\" + Environment.UserName);

                sb.AppendLine("OS: " + Environment.OSVersion.VersionString);
                sb.AppendLine("CLR: " + Environment.Version);
                sb.AppendLine("Res: " + ClientResolution);
                // The update location exists only for network-deployed runs, hence the guard.
                if (IsNetworkDeployed) {
                    sb.AppendLine("Uri: " + System.Deployment.Application.ApplicationDeployment.CurrentDeployment.UpdateLocation);
                }
                return sb.ToString();
            }
        }

        // Using some private .Net Field via Reflection to check if a Window is showing as a Dialog
        public static bool? IsModalWindow(this Window window) {
            if (window == null) {
                return null;
            }
            // A null result means either the window was null or the runtime has no such field.
            var info = typeof (Window).GetField("_showingAsDialog", BindingFlags.NonPublic | BindingFlags.Instance);
            if (info == null) {
                return null;
            }
            return (bool)info.GetValue(window);
        }
    }
}
