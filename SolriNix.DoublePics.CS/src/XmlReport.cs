/*
 * Turns grouped duplicate-search hits into a serializable report and reads it back. The
 * constructor converts each hit group into an XmlSuspicious whose references point at converted
 * repository slots. Every model object passes through per-kind caches, so the same folder, file,
 * category or slot lands on one XML object. With preserveObjectReferences on, the serializer
 * writes each shared object once and refers to it afterwards. LoadFromFile and
 * WriteHitGroupReportXml build the serializer with identical settings, which both directions need
 * for those references to round-trip.
 */
using System.Linq;

namespace SolriNix.DoublePics.CS
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Xml;

    using SolriNix.Common;
    using SolriNix.DoublePics.CorePatterns;
    using SolriNix.DoublePics.StoreModel;

    using File = SolriNix.DoublePics.StoreModel.File;

    [DataContract(Namespace = "http://schemas.solrinix.de/doublepics", Name = "report")]
    public sealed class XmlReport
    {
        #region Setup / De-Construction

        public const string DefaultFilename = "HitGroups.xml";

        public XmlReport(
            IEnumerable<IGrouping<ImageSlot, RepoHitInfo>> hitGroups,
            int repoHitCount,
            SquarePatternCompareOptions usedOptions,
            Func<ImageSlot, IEnumerable<CategoryValue>> categoryRetriever)
        {
            // Each distinct CategoryValue is converted by the factory given here and looked up
            // through this cache, so repeated categories resolve to the same XmlCategory.
            var categoryCache = new AutoConstructDictionary<CategoryValue, XmlCategory>(cv => new XmlCategory(cv));
            var xmlCategoryRetriever = new Func<ImageSlot, IEnumerable<XmlCategory>>(
                slot => categoryRetriever(slot).Select(cv => categoryCache[cv]));

            // Both file caches share this cache, so a folder holding both scanned and repository
            // files becomes a single XmlFolderInfo in the output.
            var folderCache = new AutoConstructDictionary<Folder, XmlFolderInfo>(
                folder =>
                    new XmlFolderInfo
                        {
                            FolderId = folder.FolderId,
                            Path = folder.GetFullPathString(null),
                        });

            // Repository files carry full metadata (size, dates, hash); a file without a hash is
            // written with Guid.Empty rather than leaving the value out.
            var repoFileCache = new AutoConstructDictionary<File, XmlFileInfo>(
                file =>
                    {
                        var md5 = file.Md5Hash;

                        return new XmlFileInfo
                                {
                                    FileId = file.FileId,
                                    Name = file.Name,
                                    Size = file.Size,
                                    CreationUtc = file.CreatedUtc,
                                    ModificationUtc = file.ModifiedUtc,
                                    Md5 = md5 == null ? Guid.Empty : new Guid(md5.Value),
                                    Folder = folderCache[file.ParentFolder],
                                };
                    });

            // Scanned files get only id, name and folder, so size, dates and hash stay at their
            // defaults. Because this cache is separate from repoFileCache, a file that is both
            // scanned and a repository hit yields two XmlFileInfo objects.
            var scanFileCache = new AutoConstructDictionary<File, XmlFileInfo>(
                file =>
                    {
                        return new XmlFileInfo
                        {
                            FileId = file.FileId,
                            Name = file.Name,
                            Folder = folderCache[file.ParentFolder],
                        };
                    });

            // Slots draw on the category retriever and the repository-file cache, so both must be
            // set up before this factory runs.
            var slotCache = new AutoConstructDictionary<ImageSlot, XmlReferenceSlot>(
                slot =>
                    new XmlReferenceSlot(slot, xmlCategoryRetriever(slot).ToList())
                    {
                        File = repoFileCache[slot.File]
                    });

            // Passed into every XmlSuspicious so that references to the same repository slot reuse
            // one XmlReferenceSlot.
            var cachedSlotRetriever = new Func<ImageSlot, XmlReferenceSlot>(slot => slotCache[slot]);

            try
            {
                // ToList forces the lazy Select to run here, so every cache lookup happens inside
                // the try, before the finally block empties the caches.
                hits = hitGroups.Select(g => new XmlSuspicious(g, cachedSlotRetriever)
                                                    {
                                                        File = scanFileCache[g.Key.File],
                                                    }).ToList();
                RepoHitCount = repoHitCount;
                CompareOptions = usedOptions;
            }
            finally
            {
                // Runs whether or not conversion threw; the XML objects already built stay
                // reachable through hits.
                categoryCache.Clear();
                folderCache.Clear();
                repoFileCache.Clear();
                scanFileCache.Clear();
                slotCache.Clear();
            }
        }

        /// <summary>
        /// Used by LoadFromFile when no file exists; it leaves Hits empty, RepoHitCount at 0 and
        /// CompareOptions null.
        /// </summary>
        public XmlReport()
        {
        }

        #endregion

        #region Public Properties

        [DataMember(Name = "repoHitCount")]
        public int RepoHitCount
        {
            get; set;
        }

        private List<XmlSuspicious> hits;

        [DataMember(Name = "hits")]
        public List<XmlSuspicious> Hits
        {
            // DataContractSerializer does not run constructors, so after reading a report without
            // a hits element the field is null; the getter substitutes an empty list on first
            // access.
            get { return hits ?? (hits = new List<XmlSuspicious>()); }
            set { hits = value; }
        }
        

        [DataMember(Name = "compareOptions")]
        public SquarePatternCompareOptions CompareOptions
        {
            get; set;
        }

        #endregion

        #region Public Methods

        public static XmlReport LoadFromFile(string fileName)
        {
            // A missing file yields an empty report instead of an exception.
            if (!System.IO.File.Exists(fileName))
            {
                return new XmlReport();
            }

            // preserveObjectReferences must match the writer's setting, because the written XML
            // identifies shared objects by id and ref attributes.
            var ser =
                new DataContractSerializer(
                    typeof(XmlReport),
                    (IEnumerable<Type>)null,
                    int.MaxValue,   // maxItemsInObjectGraph
                    false, // ignoreExtensionDataObject,
                    true, // preserveObjectReferences
                    null);

            try
            {
                using (var reader = XmlReader.Create(fileName))
                {
                    return (XmlReport)ser.ReadObject(reader);
                }
            }
            catch (SerializationException ex)
            {
                // Data that no longer matches the contracts surfaces as InvalidDataException, with
                // the serializer's error kept as the inner exception.
                throw new InvalidDataException("XML report uses an incompatible version!", ex);
            }
        }

        /// <summary>
        /// The caller creates the writer and disposes it.
        /// </summary>
        public void WriteHitGroupReportXml(XmlWriter writer)
        {
            var ser =
                new DataContractSerializer(
                    typeof(XmlReport),
                    (IEnumerable<Type>)null,
                    int.MaxValue,   // maxItemsInObjectGraph
                    false, // ignoreExtensionDataObject,
                    true, // preserveObjectReferences
                    null);

            ser.WriteObject(writer, this);
        }

        #endregion
    }
}
