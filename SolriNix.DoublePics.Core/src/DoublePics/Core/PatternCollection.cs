/*
 * Keeps a set of pattern definitions keyed by Guid and loads and saves them as an XML file named
 * after a base path plus ".dpdb". Each definition gets a handler whose data files live beside that
 * base path. Creator option types are found once per process through MEF and serve as the known
 * types of the DataContractSerializer that reads and writes each definition. Each XML child
 * element loads on its own, so one bad definition is reported without stopping the rest, and
 * Create turns any such failure into an exception. Handlers get file streams through a callback
 * into the collection, which names each file from the base path, the pattern prefix and a handler
 * suffix, and records it in the opened-files list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;
using System.ComponentModel;
using SolriNix.Common;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.DoublePics.Core
{
    /// <summary>
    /// defines a colloection of named <see cref="PatternInformation"/> instances, as a business object class
    /// </summary>
    [CLSCompliant(false)]
    public sealed class PatternCollection : IMd5Store, IDisposable
    {
        #region constants

        /// <summary>
        /// Appended to the base path to form SQLiteFilename.
        /// </summary>
        public const string SQLiteExtension = ".sqlite";
        #endregion

        #region fields

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// holds several "static" information common to all instances
        /// </summary>
        private static StaticInformation staticInformation;

        /// <summary>
        /// holds all named <see cref="PatternInformation"/> instances
        /// </summary>
        private readonly Dictionary<Guid, PatternInformation> patterns = new Dictionary<Guid, PatternInformation>();

        /// <summary>
        /// Full path without extension; every file name of this collection (".dpdb", ".sqlite",
        /// ".dpdat") is built by appending to it.
        /// </summary>
        private readonly string baseFilename;
        private readonly string shortBaseFileName;

        private readonly bool readOnly;

        /// <summary>
        /// An informational list of paths; CreateFileStream appends to it on every call, so the
        /// same path can appear more than once.
        /// </summary>
        private readonly ObservableCollection<string> openedFiles;

        /// <summary>
        /// Raw value as loaded or set; the DisplayName getter falls back to ShortBaseFilename, and
        /// SaveSettings writes it only when it has non-whitespace text.
        /// </summary>
        private string displayName;

        #endregion

        #region construction and initialization

        /// <summary>
        /// <see cref="Create(string, bool)"/>
        /// </summary>
        /// <param name="baseFilename">the physical path without extension to write data to and load from</param>
        /// <param name="readOnly">returned instance will be read-only</param>
        /// <param name="loadErrors">on success, this will be an empty collection. any exceptions raised during load will be collected and exposed via this parameter. 
        /// The instance will then have definitions for only these patterns from the file that could be loaded without specifying a primary exception.</param>
        public PatternCollection([NotNull] string baseFilename, bool readOnly, [NotNull] out ICollection<Exception> loadErrors)
        {
            logger.Debug(baseFilename + " (RO: " + readOnly + ")");

            this.baseFilename = baseFilename;

            // For the base path C:\data\coll the short name is "coll" and the special files
            // directory is C:\data\.coll, a sibling folder that SetExists later hides.
            shortBaseFileName = Path.GetFileName(baseFilename);
            SpecialFilesSubdirectory = Path.Combine(Path.GetDirectoryName(baseFilename), "." + shortBaseFileName);

            this.readOnly = readOnly;

            var detailsFile = baseFilename + ".dpdb";

            // The middle entry is a pattern, not a real path: it describes the two levels of
            // hex-named folders that GetMd5StoreFileName builds under the special files directory.
            openedFiles = new ObservableCollection<string>
            {
                detailsFile,
                Path.Combine(SpecialFilesSubdirectory, "{00, ..., FF}", "*.*"),
                SQLiteFilename
            };

            // A missing definition file means a new collection: no patterns, Exists stays false,
            // and nothing is created on disk until SaveSettings.
            if (!File.Exists(detailsFile))
            {
                // new collection!
                loadErrors = new Exception[0];
                return;
            }

            // Malformed XML throws here rather than being collected in loadErrors.
            var xDoc = System.Xml.Linq.XDocument.Load(detailsFile);

            // The collection is marked as existing before the patterns load, which also creates
            // and hides the special files directory even when some definitions then fail.
            SetExists();

            loadErrors = LoadFromDoc(xDoc.Root);
        }

        #endregion

        #region properties

        /// <summary>
        /// a collection of all pattern handler creators installed in the process which inherited from <see cref="PatternHandlerCreatorFromOptions"/>
        /// </summary>
        /// <value>
        /// a collection of all pattern handler creators installed in the process which inherited from <see cref="PatternHandlerCreatorFromOptions"/>
        /// </value>
        public static IEnumerable<PatternHandlerCreatorFromOptions> Creators
        {
            [DebuggerStepThrough]
            get
            {
                // If InitializePatternFactory was never called, the first access composes creators
                // from this assembly only.
                EnsureStaticInformationInitialized();

                return staticInformation.AllCreators;
            }
        }

        /// <summary>
        /// returns a value indicating whether the files referred to by this instance of <see cref="PatternCollection"/> exist already
        /// </summary>
        public bool Exists { get; private set; }

        /// <summary>
        /// <para>Enumerates all patterns stored in the current <see cref="PatternCollection"/>.</para>
        /// <para>A better encapsulation / information hiding option is not currently planned due to time constraints. In fact, the <see cref="PatternInformation.Handler"/> property bypasses encapsulation!</para>
        /// </summary>
        public ICollection<PatternInformation> Patterns => patterns.Values;

        /// <summary>
        /// Gets the list of filenames of the paths that are currently opened by this instance of <see cref="PatternCollection"/>. Used for informative purposes only, not yet for constructing new <see cref="PatternCollection"/> instances.
        /// </summary>
        /// <value>The filenames of the paths that are currently opened.</value>
        public ReadOnlyObservableCollection<string> OpenedFiles => new ReadOnlyObservableCollection<string>(openedFiles);

        /// <summary>
        /// <see cref="Create(string, bool)"/>
        /// </summary>
        public bool ReadOnly => readOnly;

        /// <summary>
        /// gets the physical path where the definition file is stored.
        /// </summary>
        /// <value>the physical path where the definition file is stored.</value>
        public string BaseFilename => baseFilename;

        /// <summary>
        /// gets the short name of the <see cref="BaseFilename">BaseFilename</see>.
        /// </summary>
        public string ShortBaseFilename => shortBaseFileName;

        /// <summary>
        /// Gets or sets a name for display purposes.
        /// </summary>
        public string DisplayName
        {
            get => displayName.NullIfEmpty() ?? ShortBaseFilename;
            set => displayName = value;
        }

        /// <summary>
        /// the physical path where the index database will be stored, if used.
        /// </summary>
        /// <value>the physical path where the index database will be stored, if used.</value>
        public string SQLiteFilename => baseFilename + SQLiteExtension;

        /// <summary>
        /// the physical path of the sub directory where all the dependent data of this instance will be stored.
        /// </summary>
        /// <value>the physical path of the sub directory where all the dependent data of this instance will be stored.</value>
        public string SpecialFilesSubdirectory { get; }

        /// <summary>
        /// returns a <see cref="PatternInformation"/> (or null, if not found) for the given Guid key
        /// </summary>
        /// <param name="id">the Guid of interest</param>
        /// <returns>a <see cref="PatternInformation"/> (or null, if not found) for the given Guid key</returns>
        [CanBeNull]
        public PatternInformation this[Guid id] => patterns.TryGetValue(id).Value;

        #endregion

        #region API for creation and manipulation

        public static PatternCollection Create(string baseFilename)
        {
            return Create(baseFilename, false);
        }

        /// <summary>
        /// Creates a new instance of <see cref="PatternCollection"/> for the given Uri, Optionally  with write access.
        /// </summary>
        /// <param name="baseFilename">the (physical) path of the file to load and which will be the base path or all dependent data written</param>
        /// <param name="readOnly">if <code>true</code>, the returned instance will be read only and no changes will be written back.</param>
        /// <returns>a new instance of <see cref="PatternCollection"/></returns>
        public static PatternCollection Create(string baseFilename, bool readOnly)
        {
            // Any load error disposes the partly loaded instance, so the handlers already created
            // for the readable patterns are released before the errors are thrown together.
            var collection = new PatternCollection(baseFilename, readOnly, out var errors);
            if (errors.Count > 0)
            {
                DisposableHelpers.DisposeAndSetNull(ref collection);
                throw new AggregateException("Connection to data files failed.", errors);
            }
            return collection;
        }

        public static void InitializePatternFactory(params Assembly[] assemblies)
        {
            // Each assembly becomes a catalog; because the abstract creator base carries
            // InheritedExport, every concrete subclass found in them is exported under the base
            // type and lands in AllCreators.
            using var aggCatalog = new AggregateCatalog(assemblies.Select(assembly => new AssemblyCatalog(assembly)));
            using var container = new CompositionContainer(aggCatalog);
            var information = new StaticInformation();
            AttributedModelServices.ComposeParts(container,
                information
            );
            // Assigned only after composition succeeds, so a failing composition leaves any
            // earlier creator set in place. Calling this again replaces the set, which changes the
            // known types used by later serializers.
            staticInformation = information;
        }

        #endregion

        #region methods

        public static string GetMd5StoreFileName(string root, [NotNull] byte[] md5, string extension)
        {
            if (md5 == null) throw new ArgumentNullException(nameof(md5));
            // The folder layout below expects exactly 16 bytes, the size of an MD5 digest.
            if (md5.Length != 16) throw new ArgumentOutOfRangeException(nameof(md5), "must be 16 bytes long");

            var str = md5.ToHexString();

            // The first two characters of the hex string name the first folder level, the next two
            // the second, and the rest the file. A string starting "a1b2c3" with extension ".jpg"
            // gives root\a1\b2\c3….jpg, which spreads files over many small folders.
            return Path.Combine(
                root,
                str.Substring(0, 2),
                str.Substring(2, 2),
                str.Substring(4)) + extension;
        }

        /// <summary>
        /// Disposes the current <see cref="PatternCollection"/> and gives up resources.
        /// </summary>
        public void Dispose()
        {
            // Handlers are disposed before the dictionary is cleared; definitions are not saved
            // here, so unsaved changes are lost.
            Patterns.Select(p => p.Handler).DisposeAll();
            patterns.Clear();
        }

        /// <summary>
        /// Added a new pattern which has not been connected to an instance of <see cref="PatternCollection"/> before to the current instance of <see cref="PatternCollection"/>.
        /// </summary>
        /// <param name="info">the pattern definition of interest.</param>
        public PatternInformation AddNewPatternFromOtherCollection(PatternInformation info, string forcedPrefix = null)
        {
            // Only the options object is taken over, and the same instance is shared; the source
            // prefix and description are not copied unless a prefix is forced.
            return AddNewPattern(info.Creator, forcedPrefix);
        }

        /// <summary>
        /// Adds a new pattern from its options.
        /// </summary>
        /// <param name="creator">the object instance of the pattern options type which defines the pattern handler options</param>
        /// <param name="forcedPrefix">a forced prefix, used by copy and import functions, normally null in user interaction scenarios</param>
        public PatternInformation AddNewPattern(PatternHandlerCreatorFromOptions creator, string forcedPrefix = null)
        {
            if (readOnly) throw new InvalidOperationException("Readonly!");

            // Patterns with equal options are rejected; equality goes through EqualsBase, so
            // options of different concrete types never match.
            if (Patterns.Any(pi => pi.EqualsCreatorOptions(creator))) throw new ArgumentException("There is already a pattern with the same options!", nameof(creator));

            Guid uniqueId;
            // Retries if a new Guid collides with an existing key, because the Add below would
            // throw on a duplicate.
            do
            {
                uniqueId = Guid.NewGuid();
            } while (Patterns.Any(p => p.UniqueId == uniqueId));

            var i = 0;
            string prefix;
            // Finds the first free prefix, compared case-insensitively. With "Foo" and "foo(2)"
            // already present, base "Foo" tries "Foo", then "Foo(2)", and settles on "Foo(3)". The
            // prefix becomes part of data file names, so it must stay distinct.
            do
            {
                i++;
                prefix = (forcedPrefix ?? creator.GetFullOptionsPrefix()) + (i == 1 ? string.Empty : "(" + i + ")");
            } while (Patterns.Any(p => p.Prefix.Equals(prefix, StringComparison.OrdinalIgnoreCase)));

            // The constructor connects the pattern to this collection, so its handler is created,
            // and may open files, before the pattern is added.
            var newPattern = new PatternInformation(this, creator, uniqueId, prefix);
            patterns.Add(newPattern.UniqueId, newPattern);
            return newPattern;
        }

        /// <summary>
        /// Removes a pattern from the current instance of <see cref="PatternCollection"/>.
        /// </summary>
        /// <param name="pattern">the pattern information set of interest</param>
        public void RemovePattern(PatternInformation pattern)
        {
            if (readOnly) throw new InvalidOperationException("Readonly!");
            // The handler removes its data from disk first; the definition file still lists the
            // pattern until SaveSettings runs again.
            pattern.Handler.CloseAndRemoveFromDisk();
            patterns.Remove(pattern.UniqueId);
        }

        /// <summary>
        /// copies all pattern definitions from another <see cref="PatternCollection">instance</see>, aka deep copies.
        /// copies neither any pattern handler data nor any index, only the definitions (what options to use for which pattern).
        /// </summary>
        /// <param name="other">the collection to read from</param>
        /// <returns>a mapping from source to target patterns for each copied pattern</returns>
        public ICollection<Tuple<PatternInformation, PatternInformation>> CopyPatternDefinitionsFrom(PatternCollection other)
        {
            // Each definition keeps its source prefix unless it clashes, in which case a "(n)"
            // suffix is added. A read-only target, or a pattern whose options are already present,
            // throws partway and leaves the earlier copies added.
            var map = new List<Tuple<PatternInformation, PatternInformation>>(other.Patterns.Count);
            foreach (var p in other.Patterns)
            {
                var newPattern = AddNewPattern(p.Creator, p.Prefix);
                newPattern.Description = p.Description;
                map.Add(Tuple.Create(p, newPattern));
            }
            return map;
        }

        /// <summary>
        /// <para>Persists all settings to the disk.</para>
        /// </summary>
        public void SaveSettings()
        {
            if (readOnly) throw new InvalidOperationException("Readonly!");

            // The instance namespace is declared once on the root so the serialized patterns that
            // use it need not repeat it; OmitDuplicateNamespaces drops the remaining repeats on
            // save.
            var rootElement = new System.Xml.Linq.XElement(Constants.DoublePicsXNamespace + "root");
            rootElement.Add(new System.Xml.Linq.XAttribute(System.Xml.Linq.XNamespace.Xmlns + "i", "http://www.w3.org/2001/XMLSchema-instance"));
            if (!string.IsNullOrWhiteSpace(displayName)) rootElement.Add(new System.Xml.Linq.XAttribute("displayName", displayName));
            var serializer = CreateSerializer();
            // The writer must be disposed before the document is saved, because disposing flushes
            // the serialized patterns into rootElement.
            using (var writer = rootElement.CreateWriter())
                foreach (var pattern in Patterns)
                    serializer.WriteObject(writer, pattern);
            var targetFile = new FileInfo(baseFilename + ".dpdb");
            // The file is fully rewritten each time, so only patterns currently in the dictionary
            // survive.
            if (!targetFile.Directory.Exists) targetFile.Directory.Create();
            new System.Xml.Linq.XDocument(rootElement).Save(targetFile.FullName, System.Xml.Linq.SaveOptions.OmitDuplicateNamespaces);

            SetExists();
        }

        /// <summary>
        /// Gets the desired physical file name to store a blob which is identified by its MD5 checksum. Extensions are provided by the caller.
        /// </summary>
        /// <param name="md5">the MD5 identifier bytes of the blob</param>
        /// <param name="extension">the extension appended as-is at the end of the generated physical file name</param>
        /// <returns>the desired physical file name</returns>
        public string GetMd5StoreFileName([NotNull] byte[] md5, string extension)
        {
            return GetMd5StoreFileName(SpecialFilesSubdirectory, md5, extension);
        }

        internal FileStream CreateFileStream(string suffix)
        {
            // Through ConnectToParent the suffix starts with the pattern prefix: base
            // C:\data\coll, prefix "Foo" and handler suffix "_x" give C:\data\collFoo_x.dpdat.
            var destFileName = baseFilename + suffix + ".dpdat";
            var destinationFile = new FileInfo(destFileName);
            if (!destinationFile.Directory.Exists) destinationFile.Directory.Create();
            openedFiles.Add(destFileName);
            // Read-only mode opens only existing files, for reading, and lets others keep writing;
            // otherwise the file is created if needed and others may only read it.
            return new FileStream(destFileName, readOnly ? FileMode.Open : FileMode.OpenOrCreate, readOnly ? FileAccess.Read : FileAccess.ReadWrite, readOnly ? FileShare.ReadWrite : FileShare.Read, 16384, FileOptions.SequentialScan | FileOptions.WriteThrough | FileOptions.RandomAccess);
        }

        #endregion

        #region private methods

        private static void EnsureStaticInformationInitialized()
        {
            if (staticInformation != null) return;

            var selfAssembly = Assembly.GetExecutingAssembly();
            InitializePatternFactory(selfAssembly);
        }

        private static DataContractSerializer CreateSerializer()
        {
            // The runtime types of all discovered creators are passed as known types so the
            // polymorphic Creator member can be written and read back; a definition whose creator
            // type is not among them fails on load.
            return new DataContractSerializer(typeof(PatternInformation), Creators.Select(c => c.GetType()));
        }

        private ICollection<Exception> LoadFromDoc(System.Xml.Linq.XElement rootElement)
        {
            displayName = rootElement.Attribute("displayName")?.Value;
            var errors = new List<Exception>();
            var serializer = CreateSerializer();
            // Each child element is deserialized separately so that one unreadable definition does
            // not stop the others.
            foreach (var element in rootElement.Elements())
                using (var reader = element.CreateReader())
                    try
                    {
                        // The deserializer does not run the PatternInformation constructor, so
                        // Handler stays null until ConnectToParent creates it.
                        var newPattern = (PatternInformation)serializer.ReadObject(reader, true);
                        newPattern.ConnectToParent(this);
                        // A duplicate UniqueId throws here and is recorded like any other load
                        // error.
                        patterns.Add(newPattern.UniqueId, newPattern);
                    }
                    catch (Exception ex)
                    {
                        // The failing element's XML is attached to the exception so callers can
                        // see which definition could not be read.
                        if (ex.Data != null) ex.Data["xml"] = element.ToString();
                        errors.Add(ex);
                        logger.Warn(ex, "loading of element failed");
                    }
            return errors;
        }

        private void SetExists()
        {
            // actually, at least the main file and the data name folder are "physically created" by now
            Exists = true;

            var directoryInfo = new DirectoryInfo(SpecialFilesSubdirectory);
            if (!directoryInfo.Exists)
            {
                directoryInfo.Create();
                // Refresh reloads the attributes after creation so the Hidden check below sees the
                // new directory's real state.
                directoryInfo.Refresh();
            }

            // The attribute is written only when the folder is not already hidden.
            if ((directoryInfo.Attributes & FileAttributes.Hidden) == 0)
                directoryInfo.Attributes |= FileAttributes.Hidden;
        }

        #endregion

        private sealed class StaticInformation
        {
            /// <summary>
            /// MEF fills this in InitializePatternFactory with one instance of every exported
            /// creator type.
            /// </summary>
            [ImportMany]
            [UsedImplicitly]
            public IEnumerable<PatternHandlerCreatorFromOptions> AllCreators { get; set; }
        }
    }

    /// <summary>
    /// object graph root class for data contracts of the appropriate <see cref="IPatternHandler"/> to create.
    /// Additional pattern definition container classes should all inherit from this base class or one of ArraySwarmPatternCreator or FullCompareSwarmDefinition.
    /// </summary>
    [DataContract(Namespace = "http://schemas.solrinix.de/doublepics", IsReference = false)]
    [CLSCompliant(false)]
    [InheritedExport]
    public abstract class PatternHandlerCreatorFromOptions
    {
        /// <summary>
        /// Internal, so only this assembly can derive from the base directly; other option types go
        /// through the generic base below.
        /// </summary>
        internal PatternHandlerCreatorFromOptions()
        {
        }

        /// <summary>
        /// Supplies the base prefix for a new pattern's file names; AddNewPattern appends "(n)"
        /// when needed.
        /// </summary>
        public abstract string GetFullOptionsPrefix();

        internal abstract bool EqualsBase(PatternHandlerCreatorFromOptions other);

        protected internal abstract IPatternHandler CreatePatternHandlerBase(FileCreator fileCreator);
    }

    /// <summary>
    /// base for typed Option Objects for each pattern handler.
    /// </summary>
    /// <typeparam name="TSelf">the concrete derived type of the options</typeparam>
    /// <typeparam name="THandler">the resulting type of the pattern handler</typeparam>
    [DataContract(Namespace = "http://schemas.solrinix.de/doublepics", IsReference = false)]
    [CLSCompliant(false)]
    public abstract class PatternHandlerCreatorFromOptions<TSelf, THandler> : PatternHandlerCreatorFromOptions, IEquatable<TSelf> // must be public for DataContractSerializer al
        where TSelf : PatternHandlerCreatorFromOptions<TSelf, THandler>
        where THandler : IPatternHandler
    {
        public abstract bool Equals(TSelf other);

        public abstract THandler CreatePatternHandler(FileCreator fileCreator);

        #region bypass of type-type-safe calls in base interface

        internal override bool EqualsBase(PatternHandlerCreatorFromOptions other)
        {
            // A different concrete type yields false rather than throwing, so option sets of
            // different kinds never compare equal.
            var typedOther = other as TSelf;
            return typedOther != null && Equals(typedOther);
        }

        protected internal override IPatternHandler CreatePatternHandlerBase(FileCreator fileCreator)
        {
            return CreatePatternHandler(fileCreator);
        }
        #endregion
    }

    /// <summary>
    /// defines a single pattern within a <see cref="PatternCollection"/>
    /// </summary>
    [DataContract(Namespace = "http://schemas.solrinix.de/doublepics")]
    [CLSCompliant(false)]
    public sealed class PatternInformation
    {
        /// <summary>
        /// only used internally
        /// </summary>
        /// <param name="parent">the parent object</param>
        /// <param name="creator">the options object</param>
        /// <param name="uniqueId">a new unique Guid</param>
        /// <param name="prefix">the prefix to use in file system resources to distinguish this pattern definitions' data from other pattern definitions' data</param>
        internal PatternInformation(PatternCollection parent, PatternHandlerCreatorFromOptions creator, Guid uniqueId, string prefix)
        {
            Creator = creator;
            UniqueId = uniqueId;
            Prefix = prefix;
            // New patterns get their handler here; deserialized ones get the same call from
            // LoadFromDoc.
            ConnectToParent(parent);
        }

        /// <summary>
        /// a user provided description string
        /// </summary>
        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// the Guid which uniquely identifies the pattern definition within its parent Collection
        /// </summary>
        [DataMember]
        public Guid UniqueId { get; private set; }

        /// <summary>
        /// the Prefix which is used for FS and DB resource names
        /// </summary>
        [DataMember]
        public string Prefix { get; private set; }

        /// <summary>
        /// the actual handler which does the work
        /// </summary>
        public IPatternHandler Handler { get; private set; }

        /// <summary>
        /// the object instance of the pattern options type which defines the pattern handler options
        /// </summary>
        [DataMember]
        internal PatternHandlerCreatorFromOptions Creator { get; private set; }

        public string GetFullOptionsPrefix()
        {
            return Creator.GetFullOptionsPrefix();
        }

        public bool EqualsCreatorOptions(PatternInformation other)
        {
            return EqualsCreatorOptions(other.Creator);
        }

        public bool EqualsCreatorOptions(PatternHandlerCreatorFromOptions other)
        {
            return Creator.EqualsBase(other);
        }

        internal void ConnectToParent(PatternCollection parent)
        {
            // The callback reads Prefix on each call, and every stream it returns comes from the
            // parent collection, which decides the file name, mode and sharing.
            Handler = Creator.CreatePatternHandlerBase(new FileCreator(suffix => parent.CreateFileStream(Prefix + suffix)));
        }
    }
}
