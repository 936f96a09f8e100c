/*
 * A data-contract type with no data members of its own. During deserialization, elements it does
 * not know are kept in its extension data and written back out on the next serialization.
 * IsReference keeps object identity across references.
 */
using System.Runtime.Serialization;

namespace SolriNix.Common
{
    /// <summary>
    /// A dummy that does not really hold any data.
    /// </summary>
    [DataContract(Namespace = "urn:schemas-solrinix-de:common", IsReference = true)]
    public class PureExtensibleDataObject : IExtensibleDataObject
    {
        private ExtensionDataObject edo;

        ExtensionDataObject IExtensibleDataObject.ExtensionData
        {
            get
            {
                return edo;
            }

            set
            {
                edo = value;
            }
        }
    }
}
