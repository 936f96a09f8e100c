/*
 * Abstract base for database version managers. It supplies change notification through its base
 * class, a context object handed to upgrade steps, and an attribute for marking upgrade methods by
 * version. The internal constructor means only types in this assembly can derive from it.
 */
using System;
using SolriNix.Common;

namespace SolriNix.EF.Tools
{
    public abstract class DatabaseVersionManagerBase : PureNotifyPropertyChangedBase
    {

        internal DatabaseVersionManagerBase()
        {
        }

        /// <summary>
        /// Version context.
        /// </summary>
        public sealed class VersionContext
        {
            private readonly int newVersionNumber;
            private readonly System.IO.TextWriter logger;

            /// <summary>
            /// Only this assembly can create a context. A caller receives it with the target
            /// version number and a writer for log output, which is stored as given, even when it
            /// is null.
            /// </summary>
            internal VersionContext(int newVersionNumber, System.IO.TextWriter logger)
            {
                this.newVersionNumber = newVersionNumber;
                this.logger = logger;
            }

            /// <summary>
            /// Gets the logger.
            /// </summary>
            /// <value>The logger.</value>
            public System.IO.TextWriter Logger { get { return logger; } }

            /// <summary>
            /// Gets the new version number.
            /// </summary>
            /// <value>The new version number.</value>
            public int NewVersionNumber { get { return newVersionNumber; } }

        }

        /// <summary>
        /// UpgradeScriptAttribute.
        /// </summary>
        [AttributeUsage(AttributeTargets.Method)]
        [Obsolete("noch nicht implementiert", true)]
        protected class UpgradeScriptAttribute : Attribute
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="UpgradeScriptAttribute" /> class.
            /// </summary>
            /// <param name="version">The version.</param>
            public UpgradeScriptAttribute(int version)
            {
                // The attribute is marked obsolete as an error, so applying it anywhere fails to
                // compile.
                Version = version;
            }

            /// <summary>
            /// Gets the version.
            /// </summary>
            /// <value>The version.</value>
            public int Version { get; private set; }

        }
    }
}
