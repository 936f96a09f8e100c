/*
 * Defines the data-contract shapes in which a change log is stored: a flat sequence of release,
 * teaser, detail and footer parts, linked to one another by a shared ID. Each part, except the
 * release part, knows how to hand itself to the matching ChangeLogVersion.Integrate overload, so
 * the reader can integrate parts without checking their types. TranslatedTexts maps culture names
 * to texts and chooses the text that best fits a UI culture.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using SolriNix.Public.Basics;

namespace SolriNix.Common.UpdateCheck
{
    /// <summary>
    /// The KnownType attributes let the serializer read and write any of the four concrete parts
    /// wherever the abstract base is declared.
    /// </summary>
    [DataContract(Name = "p", Namespace = SerializationPart.Namespace)]
    [KnownType(typeof(SerializationRelease))]
    [KnownType(typeof(SerializationTeaser))]
    [KnownType(typeof(SerializationDetail))]
    [KnownType(typeof(SerializationFooter))]
    internal abstract class SerializationPart : IExtensibleDataObject
    {
        public const string Namespace = "http://schemas.solrinix.de/updatecheck";

        [DataMember]
        public int ID { get; set; }

        /// <summary>
        /// Holds any elements that this contract does not recognise, so they survive being read and
        /// written again.
        /// </summary>
        ExtensionDataObject IExtensibleDataObject.ExtensionData { get; set; }

        /// <summary>
        /// Dispatches to the Integrate overload for the concrete part type.
        /// </summary>
        internal abstract void IntegrateInto(ChangeLogVersion version, SynchronizationContext syncContext);
    }

    [DataContract(Name = "release", Namespace = SerializationPart.Namespace)]
    internal sealed class SerializationRelease : SerializationPart
    {
        [DataMember(Name = "version")]
        public string Version { get; set; }

        /// <summary>
        /// With EmitDefaultValue false, a default date or a null address is left out of the output
        /// rather than written.
        /// </summary>
        [DataMember(Name = "date", EmitDefaultValue = false)]
        public DateTime ReleaseDate { get; set; }

        [DataMember(Name = "uri", EmitDefaultValue = false)]
        public Uri DownloadUri { get; set; }

        public override string ToString()
        {
            return "Release.part for version " + Version;
        }

        internal override void IntegrateInto(ChangeLogVersion version, SynchronizationContext syncContext)
        {
            // A release part starts a new ChangeLogVersion rather than adding to an existing one,
            // so integrating it is rejected.
            throw new NotSupportedException("Release crumb cannot be integrated // SerializationRelease triggers creation of ChangeLogVersion");
        }
    }

    [DataContract(Name = "teaser", Namespace = SerializationPart.Namespace)]
    internal sealed class SerializationTeaser : SerializationPart
    {
        [DataMember(Name = "c")]
        public TranslatedTexts Content { get; set; }

        public override string ToString()
        {
            return "Teaser.part with " + Content.Count + " translations";
        }

        internal override void IntegrateInto(ChangeLogVersion version, SynchronizationContext syncContext)
        {
            version.Integrate(this, syncContext);
        }
    }

    [DataContract(Name = "detail", Namespace = SerializationPart.Namespace)]
    internal sealed class SerializationDetail : SerializationPart
    {
        [DataMember(Name = "type")]
        public ChangeLogPartType Type { get; set; }

        [DataMember(Name = "edit", EmitDefaultValue = false)]
        public string MinimumEdition { get; set; }

        [DataMember(Name = "info")]
        public TranslatedTexts Description { get; set; }

        [DataMember(Name = "link", EmitDefaultValue = false)]
        public Uri Link { get; set; }

        [DataMember(Name = "feat", EmitDefaultValue = false)]
        public bool IsFeatured { get; set; }

        public override string ToString()
        {
            return
                (IsFeatured ? "featured" : "normal") + "-" + Type + ".detail.part" +
                " with " + Description.Count + " translations" +
                " (edition: " + (MinimumEdition.NullIfEmpty(false) ?? "!NULL") + ")";
        }

        internal override void IntegrateInto(ChangeLogVersion version, SynchronizationContext syncContext)
        {
            version.Integrate(this, syncContext);
        }
    }

    [DataContract(Name = "footer", Namespace = SerializationPart.Namespace)]
    internal sealed class SerializationFooter : SerializationPart
    {
        [DataMember(Name = "c")]
        public TranslatedTexts Content { get; set; }

        public override string ToString()
        {
            return "Footer.part with " + Content.Count + " translations";
        }

        internal override void IntegrateInto(ChangeLogVersion version, SynchronizationContext syncContext)
        {
            version.Integrate(this, syncContext);
        }
    }

    /// <summary>
    /// Serialized as loc items, each holding an id (the culture name) and a text t.
    /// </summary>
    [CollectionDataContract(Namespace = SerializationPart.Namespace, ItemName = "loc", KeyName = "id", ValueName = "t")]
    public class TranslatedTexts : Dictionary<string, string>
    {
        public TranslatedTexts()
            : base(StringComparer.OrdinalIgnoreCase)
        { }

        public string BestMatch
        {
            get
            {
                return GetBestMatch(System.Globalization.CultureInfo.CurrentUICulture);
            }
        }

        /// <summary>
        /// Returns null when there are no texts, and with exactly one text returns it whatever its
        /// language. Otherwise it tries the culture name, the parent culture name, the two-letter
        /// language code, then "en" and "en-us", and takes the first match; for de-AT the order is
        /// "de-AT", "de", "de", "en", "en-us". If nothing matches, it returns a placeholder message
        /// instead of null.
        /// </summary>
        public string GetBestMatch(System.Globalization.CultureInfo uiculture)
        {
            if (Count == 0)
            {
                return null;
            }

            if (Count == 1)
            {
                return this.Single().Value;
            }

            var matches =
                new[] { uiculture.Name, uiculture.Parent.Name, uiculture.TwoLetterISOLanguageName, "en", "en-us" }
                    .YieldAllMatches(this)
                    .EnsureAllNonNull("")
                    .FirstOrDefault();

            return matches ?? "[!none of the " + Count + " translations is for english fallback!]";
        }

        internal void RemoveEmptyEntries()
        {
            // Iterates over a snapshot array, because removing keys while enumerating the
            // dictionary itself would throw. Texts that are only white space count as empty.
            foreach (var each in this.ToArray())
            {
                if (string.IsNullOrWhiteSpace(each.Value))
                {
                    Remove(each.Key);
                }
            }
        }
    }
}
