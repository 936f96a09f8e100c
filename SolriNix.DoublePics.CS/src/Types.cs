/*
 * Shared enums and an interface for the job server: folder access modes, result packaging and
 * delivery choices, result-mail return addresses, job types and result transforms. The job types
 * carry a German description and a JobTypeKind through JobTypeAttribute, and Search and JustFiles
 * also name a successor suffix.
 */
using System.Drawing;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using SolriNix.Common.JobDirectory;
using SolriNix.Public.Basics;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.CS
{
    /// <summary>
    /// The data contract namespace and the EnumMember attributes put both values into the
    /// serialized contract.
    /// </summary>
    [DataContract(Namespace = "urn:schemas-solrinix-de:common")]
    public enum FolderMode
    {
        [EnumMember]
        Ftp,

        [EnumMember]
        Unc,

        /// <summary>
        /// The server's own job folder as the Cockpit sets it, a local or UNC folder.
        /// </summary>
        Custom = Unc
    }

    /// <summary>
    ///     Encapsulates a bitmap that is potentially only loaded as soon as necessary.
    /// </summary>
    public interface ILazyLoadedBitmap
    {
        /// <summary>
        /// Getter for the bitmap, which per the interface summary may be loaded only when first
        /// accessed.
        /// </summary>
        Bitmap Bitmap { get; }
    }

    /// <summary>
    /// The XmlType namespace places this enum in the XML of the XmlSerializer.
    /// </summary>
    [XmlType(Namespace = "http://schemas.solrinix.de/doublepics")]
    public enum PackagerReturnType
    {
        Email,
        Media
    }

    [XmlType(Namespace = "http://schemas.solrinix.de/doublepics")]
    public enum SearchJobDelivery
    {
        OriginalData,
        ScaledDown,
        DataBase
    }


    public interface ISendbackEmailSettings : ISettingsBase
    {
        string UserspecificReturnAddress { get; }
        string DefaultReturnAddress { get; }
    }

    /// <summary>
    /// EnumeratePartials skips Incoming and DbUpdate, and CreateFakeStatus and CreateForException
    /// use Status and Failed.
    /// </summary>
    public enum MainJobType
    {
        [JobTypeAttribute("Job wird noch übertragen, ist nicht vollständig -- wird bei Vervollständigung in anderen Typ umbenannt", JobTypeKind.Incoming)]
        Incoming,
        [JobTypeAttribute("Datenbank-Update (enthält: Neue Referenz-Datenbank)", JobTypeKind.Update)]
        DbUpdate,
        [JobTypeAttribute("Datenbank-Integration (enthält: zu importierende Datenbank)", JobTypeKind.Working)]
        Integration,
        [JobTypeAttribute("Suchvorgang (enthält: verdächtige Datenbank; erzeugt: 'SendBack')", JobTypeKind.Working, SuccessorJobSuffix = "SearchResult")]
        Search,

        [JobTypeAttribute("Dateianalyse (enthält: (vorskalierte) Bilder; erzeugt: 'Search')", JobTypeKind.Working, SuccessorJobSuffix = "JF2DB")]
        JustFiles,
        [JobTypeAttribute("Ergebnisversand (enthält: Suchvorgang-Ergebnis)", JobTypeKind.Working)]
        SendBack,
        [JobTypeAttribute("Vollständig verarbeitet (ohne Fehler)", JobTypeKind.Done)]
        Done,

        [JobTypeAttribute("Server-Status Messages", JobTypeKind.Status)]
        Status,
        /// <summary>
        /// Marked as used implicitly for the JetBrains code analysis.
        /// </summary>
        [JobTypeAttribute("mit Fehler abgebrochen", JobTypeKind.Failed)]
        [UsedImplicitly]
        Failed,

        /// <summary>
        /// The name SolriNix.DoublePics.AppState gives the integration job (the database handed over
        /// for integration).
        /// </summary>
        Exchange = Integration
    }

    [XmlType(Namespace = "http://schemas.solrinix.de/doublepics")]
    public enum SpecialResultTransform
    {
        NoTransform, XwaysRtd,
        None = NoTransform
    }
}
