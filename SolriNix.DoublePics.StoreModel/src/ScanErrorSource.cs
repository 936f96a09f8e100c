/*
 * Short-backed flags with one bit per decoding stage, from 1 up to 64, so one value can record
 * failures in several stages. For example, Probing | Hashing is 6. XmlType sets the XML namespace
 * used for serialization.
 */
using System;

using System.Xml.Serialization;


namespace SolriNix.DoublePics.StoreModel
{
    /// <summary>Bit values representing the decoding stages, usable as flags</summary>
    [Flags]
    [XmlType(Namespace = "http://schemas.example/doublepics")]
    public enum ScanErrorSource : short
    {
        FileOpen = 0b0000000000000001,
        Probing = 0b0000000000000010,
        Hashing = 0b0000000000000100,
        Extracting = 0b0000000000001000,
        Processing = 0b0000000000010000,
        Pattern = 0b0000000000100000,
        MetaData = 0b0000000001000000,

        // names the callers use
        Undefined = 0,
        OpenFile = FileOpen,
        ReadImage = Probing,
        ComputeHash = Hashing
    }
}
