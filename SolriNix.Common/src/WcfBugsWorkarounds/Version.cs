/*
 * Data-contract copy of System.Version with four required members, converting implicitly in both
 * directions so that service contracts can carry it where System.Version is meant.
 */
using System.Runtime.Serialization;

namespace SolriNix.Common.WcfBugsWorkarounds
{
    [DataContract(Namespace = "urn:schemas-solrinix-de:common")]
    public class Version
    {
        //this manual-wrap works around the wcf-bug of nonsupportetd patterns for value-types

        [DataMember(IsRequired = true, Order = 1)]
        public int Major { get; set; }

        [DataMember(IsRequired = true, Order = 2)]
        public int Minor { get; set; }

        [DataMember(IsRequired = true, Order = 3)]
        public int Build { get; set; }

        [DataMember(IsRequired = true, Order = 4)]
        public int Revision { get; set; }

        /// <summary>
        /// Components that System.Version leaves unset arrive here as -1 and are copied unchanged.
        /// </summary>
        public static implicit operator Version(System.Version sysVer)
        {
            if (sysVer == null)
            {
                return null;
            }

            return new Version()
                       {
                           Build = sysVer.Build,
                           Major = sysVer.Major,
                           Minor = sysVer.Minor,
                           Revision = sysVer.Revision,
                       };
        }

        public static implicit operator System.Version(Version localVer)
        {
            if (localVer == null)
            {
                return null;
            }

            // System.Version's constructors throw ArgumentOutOfRangeException for negative parts,
            // so a -1 revision uses the three-part constructor; for example 1.2.3 comes back as
            // 1.2.3.
            if (localVer.Build == -1)
            {
                return new System.Version(localVer.Major, localVer.Minor);
            }

            if (localVer.Revision == -1)
            {
                // except!
                return new System.Version(localVer.Major, localVer.Minor, localVer.Build);
            }
            
            return new System.Version(localVer.Major, localVer.Minor, localVer.Build, localVer.Revision);
        }

        public override string ToString()
        {
            return ((System.Version)this).ToString();
        }
    }
}
