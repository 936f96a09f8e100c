/*
 * The kind of a change log detail entry ("type" in the change log XML). Detail is the untyped
 * entry; the others mark what the change is.
 */
using System.Runtime.Serialization;

namespace SolriNix.Common.UpdateCheck
{
    [DataContract(Namespace = SerializationPart.Namespace)]
    public enum ChangeLogPartType
    {
        [EnumMember]
        Detail,
        [EnumMember]
        Feature,
        [EnumMember]
        Improvement,
        [EnumMember]
        Fix
    }
}
