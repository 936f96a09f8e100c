/*
 * What the server tells about itself: the protocol it speaks, how it files integrations, its
 * primary database and the search parameters it suggests for new search jobs.
 */
using System;

namespace SolriNix.Public.DoublePics.REST.Types.Status
{
    public class StatusResult
    {
        /// <summary>
        /// The protocol this client speaks; a server speaking another one is refused.
        /// </summary>
        public const int SupportedProtocolVersion = 1;

        public int ProtocolVersion { get; set; }

        /// <summary>
        /// The server's job folder (a local or UNC path); the Cockpit uses it as custom job folder.
        /// </summary>
        public string JobDirectory { get; set; }

        public ServerOperationMode OperationMode { get; set; }

        public PerDbInfo PrimaryDb { get; set; }

        /// <summary>
        /// Null when the server suggests none.
        /// </summary>
        public DefaultSearchParameters DefaultSearchParameters { get; set; }

        public void CheckProtocolVersion()
        {
            if (ProtocolVersion != SupportedProtocolVersion)
                throw new NotSupportedException($"The server speaks protocol version {ProtocolVersion}, but this program needs version {SupportedProtocolVersion}.");
        }
    }

    public class DefaultSearchParameters
    {
        public int TotalTolerance { get; set; }

        public int ColorTolerance { get; set; }

        public int ErrorTolerance { get; set; }

        public ImageOrientation Orientations { get; set; }

        /// <summary>
        /// Sets the target's writable properties that have the name and type of one of these
        /// parameters (the compare options of the square pattern have all four); others stay.
        /// </summary>
        public void ApplyTo(object compareOptions)
        {
            foreach (var source in typeof(DefaultSearchParameters).GetProperties())
            {
                var target = compareOptions.GetType().GetProperty(source.Name);
                if (target != null && target.CanWrite && target.PropertyType == source.PropertyType)
                    target.SetValue(compareOptions, source.GetValue(this));
            }
        }
    }
}
