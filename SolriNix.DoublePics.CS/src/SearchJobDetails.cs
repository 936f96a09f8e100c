/*
 * Holds everything a duplicate-image search job carries through data contract serialization,
 * including a repository of compare options kept as XML. Callers add option entries with
 * CreateSearchOptions or AddSearchOptions. Each entry is an options element tagged with the option
 * type's full name and an option id, and it wraps the serialized options object. TryGet looks an
 * entry up by the requested type and the template's option id, falls back to the generic id "*",
 * and deserializes it. The return address is kept as a plain string member and rebuilt as a
 * MailAddress on each read.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;
using Xceed.FileSystem;
using SolriNix.Basal;
using SolriNix.Common;
using SolriNix.Common.JobDirectory;
using SolriNix.DoublePics.Core;
using SolriNix.Public.DoublePics.REST.Types;
using JetBrains.Annotations;
using Constants = SolriNix.DoublePics.Core.Constants;

namespace SolriNix.DoublePics.CS
{
    /// <summary>
    /// The known types let SpecialDetails, declared as object, carry a PackagerDetails or
    /// CockpitDetails instance through the serializer.
    /// </summary>
    [DataContract(Namespace = Constants.ConnectNamespaceUri), KnownType(typeof(PackagerDetails)), KnownType(typeof(CockpitDetails))]
    public class SearchJobDetails : JobDetailsBase, ISearchOptionsRepository
    {
        /// <summary>
        ///   The XML namespace/element name for the repository of 
        ///   comparer options (as XElements).
        ///   Each child element contains a <see cref="DataContractSerializer"/> 
        ///   serialized instance of one type derived from 
        ///   <see cref="CompareOptionsBase"/>.
        /// </summary>
        public static readonly XName RepoXName = Constants.DoublePicsXNamespace + "repo";

        /// <summary>
        /// Names used for each repository entry: the element itself, the attribute holding the
        /// option type's full name, and the attribute holding the option id or "*".
        /// </summary>
        private static readonly XName optionsXName = Constants.DoublePicsXNamespace + "options";
        private static readonly XName classXName = "class";
        private static readonly XName optIdXName = "optId";

        public const string HitcategoriesFileName = "HitCategories.xml";
        /// <summary>
        /// SearchDetailsFileName is also the name under which SendBackJobDetails packages the
        /// serialized search details with the result files.
        /// </summary>
        public const string SearchDetailsFileName = "SearchDetails.xml";
        public const string ImageFileIDsFileName = "ImageFiles.IDs";

        /// <summary>
        /// DataContractSerializer does not run constructors, so the defaults set here apply only to
        /// newly created jobs. These are the attachment instruction text, the "data" content
        /// subdirectory and an empty repository. Deserialized jobs keep the stored values.
        /// </summary>
        public SearchJobDetails(string originalSourceDirectory, MailAddress returnAddress, 
            string jobIdentification, string resultDirectoryName, SpecialResultTransform specialResultTransform)
        {
            OriginalSourceDirectory = originalSourceDirectory;
            ReturnAddress = returnAddress;
            JobIdentification = jobIdentification;
            ResultDirectoryName = resultDirectoryName;
            SpecialResultTransform = specialResultTransform;
            ResultAttachmentInstruction = "There should be an attachment named '{0}' (file name: '{1}').";

            SearchOptionsRepository = new XElement(RepoXName);
            ContentSubdir = "data";
        }

        [DataMember]
        public string JobIdentification { get; private set; }
        [DataMember]
        public string ResultDirectoryName { get; private set; }
        [DataMember]
        public string OriginalSourceDirectory { get; private set; }
        [DataMember]
        public SpecialResultTransform SpecialResultTransform { get; private set; }

        /// <summary>
        /// Final result notification summary just before the foot begins.
        /// {0} is the attachmentname (shortname), if an attachment is attached,
        /// {1} is the filename of this attachment.
        /// </summary>
        [DataMember]
        public string ResultAttachmentInstruction { get; set; }

        [DataMember]
        public string JobUnzipLocation { get; set; }

        [DataMember]
        public string ContentSubdir { get; set; }

        [DataMember]
        public bool FileNamesAreUnobfuscated { get; set; }

        /// <summary>
        /// Only ReturnEmail is serialized, and each get parses a new MailAddress from it. A stored
        /// string that is not a valid address therefore throws on read, and setting null throws on
        /// ToString.
        /// </summary>
        public MailAddress ReturnAddress
        {
            get => new MailAddress(ReturnEmail);
            set => ReturnEmail = value.ToString();
        }


        [DataMember]
        public int MaximumHitCount { get; set; }

        [DataMember]
        public int MaximumAffectedImageCount { get; set; }

        [DataMember]
        public object SpecialDetails { get; set; }

        [DataMember, Obfuscation]
        private string ReturnEmail { get; set; }

        [DataMember]
        private XElement SearchOptionsRepository { get; set; }


        /// <summary>
        /// Serializes a <see cref="CompareOptionsBase"/> derived type 
        /// into a <see cref="DoublePics"/> namespace <see cref="XName"/> encoded XML.
        /// </summary>
        public static XElement CreateSearchOptions<T>([NotNull]T options, bool genericId = false) where T : CompareOptionsBase, new()
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            var type = typeof(T);

            if (type == null) throw new NullReferenceException("typeof(T) failed!");
            if (type.FullName == null) throw new NullReferenceException("typeof(T) has no FullName!");
            // The element gets class = the type's full name and optId = the option's id, or "*"
            // when genericId is true, so that TryGet can use it as a fallback for any id.
            var xOptions = new XElement(optionsXName,
                new XAttribute(classXName, type.FullName),
                new XAttribute(optIdXName,
                    genericId
                        ? "*"
                        : options.CompareRelevantCreatorOptionsID
                )
            );

            var ser = new DataContractSerializer(type);
            // The serializer writes into the element through its XmlWriter, so the serialized
            // object becomes its single child element; TryGet depends on this when it calls
            // Single().
            using (var writer = xOptions.CreateWriter())
                ser.WriteObject(writer, options);

            return xOptions;
        }

        public void AddSearchOptions<T>([NotNull] T options, bool genericId = false) where T : CompareOptionsBase, new()
        {
            SearchOptionsRepository.Add(CreateSearchOptions(options, genericId));
        }

        /// <summary>
        /// The replacement is taken as is, including null; with null, TryGet returns null for every
        /// type.
        /// </summary>
        public void ReplaceEntireSearchOptionsRepository(XElement replacement)
        {
            SearchOptionsRepository = replacement;
        }

        [CanBeNull]
        T ISearchOptionsRepository.TryGet<T>([NotNull] T defaultTemplate)
        {
            if (defaultTemplate == null)
                throw new ArgumentNullException(nameof(defaultTemplate));

            {
                if (SearchOptionsRepository == null)
                    return null;

                var type = typeof(T);

                if (type == null) throw new NullReferenceException("typeof(T) failed!");
                if (type.FullName == null) throw new NullReferenceException("typeof(T) has no FullName!");
                // Builds a class -> (optId -> element) map and ignores entries that lack either
                // attribute. Of entries with the same class and optId, the last one added is used.
                // For example, asking for a type whose entries carry optIds "A" and "*" yields the
                // inner map {A, *}; a type with no entry returns null.
                if (!SearchOptionsRepository.Elements()
                    .Select(e => new { e, classAttrib = e.Attribute(classXName) })
                    .Select(a => new { a, optIdAttrib = a.e.Attribute(optIdXName) })
                    .Where(a => a.a.classAttrib != null && a.optIdAttrib != null)
                    .Select(a => new { Class = a.a.classAttrib.Value, Element = a.a.e, OptId = a.optIdAttrib.Value })
                    .GroupBy(a => a.Class)
                    .Select(g => new
                    {
                        Class = g.Key,
                        OptIds = g.GroupBy(x => x.OptId).ToDictionary(x => x.Key, x => x.Last().Element)
                    })
                    .ToDictionary(x => x.Class, x => x.OptIds)
                    .TryGetValue(type.FullName, out var dictByClass)) //null-check applied above
                    return null;

                // An exact option id match wins; otherwise the "*" entry is used. If the template
                // id is "B" and only "A" and "*" exist, the "*" entry is deserialized.
                if (!dictByClass.TryGetValue(defaultTemplate.CompareRelevantCreatorOptionsID, out var xe))
                    dictByClass.TryGetValue("*", out xe);

                if (xe == null)
                    return null;

                var ser = new DataContractSerializer(type);
                // The child is reread from its unformatted string form. ReadObject with
                // verifyObjectName true throws if the root element name does not match the
                // contract of T.
                using (var strRdr = new StringReader(xe.Elements().Single().ToString(SaveOptions.DisableFormatting)))
                using (var xReader = new XmlTextReader(strRdr) { Normalization = true }) // ensure whitespace normalization
                    return (T)ser.ReadObject(xReader, true);
            }
        }
    }
}
