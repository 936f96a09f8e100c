/*
 * Loads a release history into an observable list of ChangeLogVersion entries and writes such a
 * list back out as XML. The public Load overloads build the feed location from application data.
 * They can put a newer special deployment channel ahead of the public feed. All of them funnel
 * into the private Load, which walks release parts and their detail parts in order. That loop
 * classifies each release against the running version and the last seen version, picks or switches
 * the load mode, and decides when to stop. Load may run only once per instance, because the mode
 * field doubles as the "already loaded" flag; failures end up in LoadException instead of being
 * thrown.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Linq;
using System.Linq;
using NLog;
using System.Net;
using System.Xml;
using System.Threading;
using System.Runtime.Serialization;
using SolriNix.Common.Net;
using SolriNix.Public.Basics;
using JetBrains.Annotations;


namespace SolriNix.Common.UpdateCheck
{
    public class ChangeLog : PureNotifyPropertyChangedBase
    {
        /// <summary>
        /// Base for relative resolution in GetUri; the trailing slash makes new Uri(base, name)
        /// append the file name instead of replacing the last path segment.
        /// </summary>
        public const string RepoUri = "http://static.vendor.example/VersionHistory/";

        private bool isLoading;
        private Exception loadException;
        private string currentAppVersionString;
        /// <summary>
        /// Uninitialized must stay zero because DidAnyLoading treats any other value as loaded;
        /// FirstUse and Full are aliases, not extra states.
        /// </summary>
        public enum Mode { Uninitialized = 0, Storage = 1, UpdateCheck = 2, LatestChangeLog = 3, FullChangelog = 4, FirstUse = LatestChangeLog, Full = FullChangelog }
        private Mode mode;
        private string[] editionOrder;

        /// <summary>
        /// Marks releases without a date; CreateXmlDocument sorts them after all released versions,
        /// and Load stops at the first one unless it runs in Storage mode.
        /// </summary>
        public static readonly DateTime UnreleasedDate = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Unspecified);


        private static readonly Logger logger = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Cached property descriptors for change notification; DidAnyLoading, HasException and
        /// CurrentAppVersionSplitted are computed, so their notifications are raised by hand when
        /// their source values change.
        /// </summary>
        private static readonly PropCache<ChangeLog, bool> IsLoadingProp = Prop<ChangeLog, bool>(() => ((ChangeLog cl) => cl.IsLoading));
        private static readonly PropCache<ChangeLog, bool> DidAnyLoadingProp = Prop<ChangeLog, bool>(() => ((ChangeLog cl) => cl.DidAnyLoading));
        private static readonly PropCache<ChangeLog, bool> HasExceptionProp = Prop<ChangeLog, bool>(() => ((ChangeLog cl) => cl.HasException));
        private static readonly PropCache<ChangeLog, string> CurrentAppVersionProp = Prop<ChangeLog, string>(() => ((ChangeLog cl) => cl.CurrentAppVersion));
        private static readonly PropCache<ChangeLog, string[]> EditionOrderProp = Prop<ChangeLog, string[]>(() => ((ChangeLog cl) => cl.EditionOrder));

        private static readonly PropCache<ChangeLog, Exception> LoadExceptionProp = Prop<ChangeLog, Exception>(() => ((ChangeLog cl) => cl.LoadException));

        private static readonly PropCache<ChangeLog, Mode> LoadModeProp = Prop<ChangeLog, Mode>(() => ((ChangeLog cl) => cl.LoadMode));
        /// <summary>
        /// Last seen version recorded when an update check turns into a LatestChangeLog load.
        /// </summary>
        private Version latestChangeLogOffset;
        private static readonly PropCache<ChangeLog, Version> LatestChangeLogOffsetProp = Prop<ChangeLog, Version>(() => ((ChangeLog cl) => cl.LatestChangeLogOffset));
        private static readonly PropCache<ChangeLog, Tuple<string, string>> CurrentAppVersionSplittedProp = Prop<ChangeLog, Tuple<string, string>>(() => ((ChangeLog cl) => cl.CurrentAppVersionSplitted));

        /// <summary>
        /// Input to Load, except UsedMode, which Load writes back so the caller can read the final
        /// mode even after a failure.
        /// </summary>
        public sealed class LoadOptions
        {
            public Version CurrentAppVersion { get; set; }
            public Version LastSeenChangeLogVersion { get; set; }
            public bool LoadEntireChangeLog { get; set; }
            public SynchronizationContext SyncContext { get; set; }
            public CancellationToken CancellationToken { get; set; }
            /// <summary>
            /// Applied to the web requests of both the public and the special channel.
            /// </summary>
            public Action<WebHeaderCollection> RequestHeaderCustomization { get; set; }

            public Mode UsedMode { get; internal set; }
        }

        /// <summary>
        /// Filled by Load, either directly or through the synchronization context, so with a
        /// context it can lag behind what Load has already produced.
        /// </summary>
        public ObservableCollection<ChangeLogVersion> Versions { get; } = new ObservableCollection<ChangeLogVersion>();

        public ChangeLog()
        {
            // Adding CreatedForStorage items by hand before any load switches the mode to Storage,
            // which makes DidAnyLoading true and makes a later Load fail with "Cannot load twice".
            this.Versions.CollectionChanged += (sender, args) =>
            {
                if (args.NewItems != null && (from clv in args.NewItems.OfType<ChangeLogVersion>() where clv.ItemState == ChangeLogVersion.State.CreatedForStorage select clv).Any() && !DidAnyLoading)
                {
                    LoadMode = Mode.Storage;
                }
            };
        }

        public string[] EditionOrder
        {
            get { return editionOrder; }
            set { this.ChangeAndNotify(ref editionOrder, value, EditionOrderProp); }
        }

        public Mode LoadMode
        {
            get
            {
                return mode;
            }
            private set
            {
                // DidAnyLoading is derived from mode, so its notification follows any real mode
                // change.
                if (this.ChangeAndNotify(ref mode, value, LoadModeProp))
                {
                    this.OnPropertyChanged(DidAnyLoadingProp);
                }
            }
        }

        public bool IsLoading
        {
            get { return isLoading; }
            private set { this.ChangeAndNotify(ref isLoading, value, IsLoadingProp); }
        }

        public bool DidAnyLoading
        {
            // True once Load has chosen a mode or storage items were added by hand.
            get { return mode != Mode.Uninitialized; }
        }

        public string CurrentAppVersion
        {
            get { return currentAppVersionString; }
            private set
            {
                // CurrentAppVersionSplitted is recomputed from this string on every read, so it is
                // notified together with it.
                if (this.ChangeAndNotify(ref currentAppVersionString, value, CurrentAppVersionProp))
                {
                    this.OnPropertyChanged(CurrentAppVersionSplittedProp);
                }
            }
        }

        public Version LatestChangeLogOffset
        {
            get { return latestChangeLogOffset; }
            private set { this.ChangeAndNotify(ref latestChangeLogOffset, value, LatestChangeLogOffsetProp); }
        }

        public Tuple<string /* major */, string /*  minor */> CurrentAppVersionSplitted
        {
            get { return ChangeLogVersion.GetSplittedVersion(CurrentAppVersion); }
        }

        public Exception LoadException
        {
            get { return loadException; }
            private set { this.ChangeAndNotify(ref loadException, value, LoadExceptionProp); }
        }

        /// <summary>
        /// Derived from LoadException; the notification is raised in Load's catch block.
        /// </summary>
        public bool HasException
        {
            get { return LoadException != null; }
        }

        /// <summary>
        /// Example: a deployment state of "Beta2" is trimmed to "Beta", so specialChannelUri is
        /// base/Beta/&lt;name&gt;.xml and the result is base/&lt;name&gt;.xml. An empty state falls
        /// back to RTM, and "RTM", "rtm3" or a state made only of digits all give a null special
        /// channel.
        /// </summary>
        public static Uri GetUri(IVersionHolderWithAppName app, [CanBeNull] out Uri specialChannelUri)
        {
            Uri resultUri = new Uri(RepoUri);

            string fileName = app.CombinedSuiteAndAppName + ".xml";

            string deploymentState = app.DeploymentState.NullIfEmpty(true) ?? "RTM";

            // Trailing digits are stripped so numbered builds of one channel share the same
            // subfolder.
            deploymentState = deploymentState.TrimEnd("0123456789".ToCharArray());

            var isRtm = "RTM".Equals(deploymentState, StringComparison.OrdinalIgnoreCase);

            if (!String.IsNullOrWhiteSpace(deploymentState) && !isRtm)
            {
                var subRepoUri = new Uri(resultUri, deploymentState + "/");
                specialChannelUri = new Uri(subRepoUri, fileName);
            }
            else
            {
                specialChannelUri = null;
            }

            return new Uri(resultUri, fileName);
        }

        public static string GetVersionWithSeparator(IVersionHolderWithAppName app)
        {
            var fullVersion = app.AssemblyFileVersion;
            var baseVersion = app.InformationalVersion;

            if (fullVersion.StartsWith(baseVersion))
            {
                var rest = fullVersion.Substring(baseVersion.Length);

                return baseVersion + "|" + rest;
            }
            else
            {
                return fullVersion;
            }
        }

        /// <summary>
        /// No current version is set, so Load picks Storage mode and keeps unreleased entries; the
        /// LoadEntireChangeLog flag does not change that here. Read errors land in LoadException of
        /// the returned object instead of being thrown.
        /// </summary>
        public static ChangeLog LoadFromFile(string filename)
        {
            var result = new ChangeLog();

            result.Load(filename, new LoadOptions { LoadEntireChangeLog = true });

            return result;
        }

        /// <summary>
        /// Lines end in LF and each element starts on its own line, with no leading indentation;
        /// the document is also returned to the caller.
        /// </summary>
        public XDocument WriteToFile(string filename)
        {
            XDocument doc = CreateXmlDocument();

            var xws = new XmlWriterSettings
            {
                NewLineChars = "\n",
                NewLineHandling = NewLineHandling.Replace,
                Indent = true,
                IndentChars = string.Empty
            };

            using (var xw = XmlWriter.Create(filename, xws))
            {
                doc.Save(xw);
            }

            return doc;
        }

        /// <summary>
        /// Maps each edition name to its position in EditionOrder, ignoring case; a null
        /// EditionOrder gives an empty map.
        /// </summary>
        public IDictionary<string, int> BuildEditionOrderDictionary()
        {
            return this.EditionOrder.EmptyIfNull().Select((edition, index) => { return new KeyValuePair<string, int>(edition, index); }).ToDictionary(StringComparer.OrdinalIgnoreCase);
        }

        public XDocument CreateXmlDocument()
        {
            XNamespace ns = "http://schemas.solrinix.de/updatecheck";

            XElement log = new XElement(ns + "log", new XAttribute(XNamespace.Xmlns + "i", "http://www.w3.org/2001/XMLSchema-instance"));

            // Written only when non-empty; TryLoadRootNodeAttributes reads it back by splitting on
            // commas and spaces.
            if (this.EditionOrder?.Length > 0)
            {
                log.Add(new XAttribute("editionOrder", String.Join(",", this.EditionOrder)));
            }

            var editions = this.BuildEditionOrderDictionary();

            // Rank handed to CreateSerializationParts. Example with EditionOrder ["Basic","Pro"]:
            // "pro" gives 1, a blank edition gives -1 and ranks ahead of all, and "Enterprise"
            // gives Int32.MaxValue and ranks last.
            Func<string, int> editionOrder = edition =>
            {
                int index;
                if (!string.IsNullOrWhiteSpace(edition))
                {
                    return editions.TryGetValue(edition, out index) ? index : Int32.MaxValue;
                }
                else
                {
                    return -1;
                }
            };

            var serializer = new DataContractSerializer(typeof(SerializationPart));

            // Pre-incremented inside the query, so versions get IDs 1, 2, 3 in their sorted order.
            // Load later requires every detail part to carry the ID of the release before it.
            int runningNr = 0;

            // Versions that are completely empty are dropped. False sorts before true, so released
            // versions come first with the highest version first and unreleased ones last. Load
            // depends on that order to stop early.
            var all =
                from clv in this.Versions.WhereNot(clv => String.IsNullOrWhiteSpace(clv.VersionString) && clv.DownloadUri == null && clv.IsUnreleased && clv.Teaser.Count == 0 && clv.Details.Count == 0)
                orderby (clv.ReleaseDate == ChangeLog.UnreleasedDate) ascending, clv.GetVersion() descending
                from part in clv.CreateSerializationParts(++runningNr, editionOrder)
                select part;

            using (var writer = log.CreateWriter()) // log.ToString etc. cannot be used since they don't preserve namespaces against the XNamespace.Xmlns
            {
                foreach (var part in all)
                {
                    serializer.WriteObject(writer, part);
                }
            }

            log = XElement.Parse(log.ToString(SaveOptions.OmitDuplicateNamespaces)); // otherwise there would be unnecessary namespace declarations on the child elements

            return new XDocument(log);
        }

        /// <summary>
        /// Sets CurrentAppVersion with the separator first, so the private Load's fallback, which
        /// fills it from options, is skipped. The configurator runs after the defaults and may
        /// override them; clearing CurrentAppVersion in options turns the load into Storage mode.
        /// The raw deployment state, digits included, becomes the channel name on special-channel
        /// entries.
        /// </summary>
        public void Load(IVersionHolderWithAppName app, Action<LoadOptions> optionsConfigurator = null)
        {
            CurrentAppVersion = GetVersionWithSeparator(app);

            var loadOptions = new LoadOptions
            {
                CurrentAppVersion = app.Version,
                RequestHeaderCustomization = whc => whc[HttpRequestHeader.UserAgent] = app.CombinedSuiteAndAppName + " [UpdateCheck] " + app.AssemblyFileVersion + (app.HasDebugCompilerSwitch ? " [DEBUG]" : string.Empty)
            };

            optionsConfigurator?.Invoke(loadOptions);

            Uri specialChannelUri;
            var uri = GetUri(app, out specialChannelUri);

            Load(uri, loadOptions, specialChannelUri, app.DeploymentState);
        }

        /// <summary>
        /// The argument checks throw directly instead of going to LoadException. Only the public
        /// feed gets the root attribute callback, so an editionOrder on the special channel's root
        /// is not read. Both part sequences are deferred, so the private Load's enumeration drives
        /// the reading inside its try block.
        /// </summary>
        public void Load([NotNull] Uri uri, [NotNull] LoadOptions options, Uri specialChannelUri = null, string specialChannelName = null)
        {
            if (uri == null)
                throw new ArgumentNullException("uri");

            if (options == null)
                throw new ArgumentNullException("options");

            var publicChannel = WebTools.LazyEnumerateItems<SerializationPart>(uri, TryLoadRootNodeAttributes, requestHeaderCustomization: options.RequestHeaderCustomization);

            IEnumerable<Tuple<SerializationPart, string>> parts;
            if (specialChannelUri != null)
            {
                logger.Debug("loading ChangeLog from uris: {0} + {1}", specialChannelUri, uri);

                var specialChannel = WebTools.LazyEnumerateItems<SerializationPart>(specialChannelUri, requestHeaderCustomization: options.RequestHeaderCustomization);

                parts = IncludeSpecialChannelIfNewer(publicChannel, specialChannel, specialChannelName);
            }
            else
            {
                logger.Debug("loading ChangeLog from uri: {0}", uri);

                parts = from part in publicChannel select Tuple.Create(part, (string)null);
            }

            Load(parts, options);
        }

        /// <summary>
        /// If the public feed is empty, the whole special channel is returned. Otherwise both
        /// feeds' first releases are compared by ReleaseDate. The special channel is emitted first,
        /// tagged with its name, only when its newest release is strictly newer, and the public
        /// feed follows untagged. Example: public newest dated in March and special newest in April
        /// gives all special parts, then all public parts; on equal dates the special channel is
        /// skipped.
        /// </summary>
        private static IEnumerable<Tuple<SerializationPart, string>> IncludeSpecialChannelIfNewer(IEnumerable<SerializationPart> publicChannel, IEnumerable<SerializationPart> specialChannel, string specialChannelName)
        {
            using (var publicEnumerator = publicChannel.GetEnumerator())
            {
                if (!publicEnumerator.MoveNext())
                {
                    using (var specialEnumerator = specialChannel.GetEnumerator())
                    {
                        while (specialEnumerator.MoveNext())
                        {
                            yield return Tuple.Create(specialEnumerator.Current, specialChannelName);
                        }
                    }

                    yield break;
                }

                var publicLatestRelease = (SerializationRelease)publicEnumerator.Current;


                using (var specialEnumerator = specialChannel.GetEnumerator())
                {
                    SerializationRelease otherChannelLatestRelease;
                    // Only this first read is guarded: any failure on it, such as an unreachable
                    // feed, counts as having no special channel, while failures further into
                    // either feed propagate to Load.
                    try
                    {
                        specialEnumerator.MoveNext();
                        otherChannelLatestRelease = (SerializationRelease)specialEnumerator.Current;
                    }
                    catch
                    {
                        otherChannelLatestRelease = null;
                    }

                    if (otherChannelLatestRelease != null && (publicLatestRelease == null || otherChannelLatestRelease.ReleaseDate > publicLatestRelease.ReleaseDate))
                    {
                        yield return Tuple.Create<SerializationPart, string>(otherChannelLatestRelease, specialChannelName);


                        while (specialEnumerator.MoveNext())
                        {
                            yield return Tuple.Create(specialEnumerator.Current, specialChannelName);
                        }
                    }
                }

                // A null first public item ends the sequence after any special parts.
                if (publicLatestRelease == null)
                {
                    yield break;
                }

                yield return Tuple.Create<SerializationPart, string>(publicLatestRelease, null);

                while(publicEnumerator.MoveNext())
                {
                    yield return Tuple.Create(publicEnumerator.Current, (string)null);
                }
            }
        }

        public void Load(string uri, LoadOptions options)
        {
            Load(new Uri(uri), options);
        }

        /// <summary>
        /// Reads a single feed with no special channel, with the root attributes taken from the
        /// reader.
        /// </summary>
        public void Load(XmlReader reader, LoadOptions options)
        {
            var parts = reader.LazyEnumerateItems<SerializationPart>(TryLoadRootNodeAttributes);

            Load(from part in parts select Tuple.Create(part, (string)null), options);
        }

        /// <summary>
        /// Expects each release part to be followed by its detail parts, with the newest release
        /// first, as CreateXmlDocument writes them.
        /// </summary>
        private void Load(IEnumerable<Tuple<SerializationPart, string>> serializationParts, LoadOptions options)
        {
            var currentVersion = options.CurrentAppVersion;
            var syncContext = options.SyncContext;

            try
            {
                // Thrown inside the try, so a second call does not throw to the caller: it sets
                // LoadException, and UsedMode reports the first load's mode.
                if (DidAnyLoading)
                {
                    throw new InvalidOperationException("Cannot load twice");
                }

                IsLoading = true;
                // No current version gives Storage; otherwise LoadEntireChangeLog gives
                // FullChangelog, or else UpdateCheck. The loop below may change UpdateCheck to
                // LatestChangeLog.
                LoadMode = currentVersion == null ? Mode.Storage : options.LoadEntireChangeLog ? Mode.FullChangelog : Mode.UpdateCheck;

                // Reset before enumeration starts, because the root attribute callback only runs
                // while the parts are being read, and its editionOrder must win.
                this.EditionOrder = new String[0];

                if (CurrentAppVersion.NullIfEmpty() == null && currentVersion != null)
                {
                    CurrentAppVersion = currentVersion.ToString();
                }

                // Counts entries handed to add, including ones only posted to the context;
                // Versions.Count could still lag, so the loop's decisions rely on this counter.
                int addedCount = 0;
                Action<ChangeLogVersion> add;
                if (syncContext != null)
                {
                    add = clv => { addedCount++; syncContext.Post(clv, this.Versions.Add); };
                }
                else
                {
                    add = clv => { addedCount++; this.Versions.Add(clv); };
                }

                // ID of the latest release; the detail parts that follow must carry the same ID.
                int currentVersionId = 0;
                ChangeLogVersion current = null;

                bool hadUntypedDetailButVersionIsCurrent = false;

                foreach (var x in serializationParts)
                {
                    var part = x.Item1;

                    // Cancellation stops quietly and keeps what was already added; no exception is
                    // recorded.
                    if (options.CancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    var release = part as SerializationRelease;
                    if (release != null)
                    {
                        currentVersionId = release.ID;

                        // Unreleased entries come last in the feed, so this ends every mode except
                        // Storage, which keeps them for a faithful copy.
                        if (release.ReleaseDate == ChangeLog.UnreleasedDate)
                        {
                            if (mode != Mode.Storage)
                            {
                                break;
                            }
                        }

                        ChangeLogVersion.State newState;

                        if (currentVersion != null)
                        {
                            var releaseVersion = ChangeLogVersion.GetVersion(release.Version);

                            var lastSeen = options.LastSeenChangeLogVersion;

                            // Position relative to the last seen version: none seen counts as
                            // older, equal gives CurrentVersion, greater gives NewerThanLastUsage,
                            // and anything else is older.
                            var crumbState = lastSeen == null ? ChangeLogVersion.State.OlderThanLastUsage : (releaseVersion == lastSeen ? ChangeLogVersion.State.CurrentVersion : (releaseVersion > lastSeen ? ChangeLogVersion.State.NewerThanLastUsage : ChangeLogVersion.State.OlderThanLastUsage));

                            // Releases newer than the running version are available updates and
                            // are always added.
                            if (releaseVersion > currentVersion)
                            {
                                newState = ChangeLogVersion.State.NewerThanCurrent;
                            }
                            else if (releaseVersion == currentVersion)
                            {
                                newState = ChangeLogVersion.State.CurrentVersion;

                                // The running version is newer than the last seen one and no
                                // update exists, so the load switches to showing what is new since
                                // then. Example: current 5.1, last seen 5.0, newest release 5.1
                                // gives LatestChangeLog with offset 5.0.
                                if (crumbState == ChangeLogVersion.State.NewerThanLastUsage && mode == Mode.UpdateCheck && addedCount == 0)
                                {
                                    LoadMode = Mode.LatestChangeLog;
                                    LatestChangeLogOffset = lastSeen;
                                }
                            }
                            else
                            {
                                // An update check that has already found updates, or has no last
                                // seen version, needs no older releases.
                                if (mode == Mode.UpdateCheck && (lastSeen == null || addedCount > 0))
                                {
                                    break;
                                }

                                newState = crumbState;

                                // Reached in UpdateCheck only with a last seen version and nothing
                                // added yet. Example: current 5.2 is missing from the feed, last
                                // seen is 5.0, and release 5.1 is met: the load switches to
                                // LatestChangeLog with offset 5.0 and keeps 5.1.
                                if (mode == Mode.UpdateCheck)
                                {
                                    if (newState != ChangeLogVersion.State.NewerThanLastUsage)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        LoadMode = Mode.LatestChangeLog;
                                        LatestChangeLogOffset = lastSeen;
                                    }
                                }

                                // Stops at the first release not newer than the last seen one, so
                                // the list holds just the releases since then; FullChangelog keeps
                                // going and tags older releases with their state.
                                if (mode == Mode.LatestChangeLog && newState != ChangeLogVersion.State.NewerThanLastUsage)
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            newState = ChangeLogVersion.State.CreatedForStorage;
                        }

                        var clv2create = new ChangeLogVersion(release, newState, x.Item2);
                        // Set even when the entry is held back, so later details still integrate
                        // into it and it can still be added below.
                        current = clv2create;

                        // In UpdateCheck the running version's own entry is held back; the detail
                        // scan below may add it.
                        if (mode != Mode.UpdateCheck || newState != ChangeLogVersion.State.CurrentVersion)
                        {
                            add(clv2create);
                        }
                    }
                    else
                    {
                        // A mismatch throws into the catch, ending the load with earlier entries
                        // kept.
                        if (part.ID != currentVersionId)
                        {
                            throw new Exception("ID mismatch. Current: " + part.ID + "; expected: " + currentVersionId);
                        }

                        if (current == null)
                        {
                            throw new NullReferenceException("Current version not set yet (data error).");
                        }

                        // Untyped Detail parts of the held-back current version set a flag. The
                        // first typed part ends the load without being integrated. Example:
                        // details Detail, Detail, Feature add the entry with both details and
                        // stop; a leading Feature stops without adding it.
                        if (mode == Mode.UpdateCheck && current.ItemState == ChangeLogVersion.State.CurrentVersion)
                        {
                            var crumb = part as SerializationDetail;

                            if (crumb != null)
                            {
                                if (crumb.Type == ChangeLogPartType.Detail)
                                {
                                    hadUntypedDetailButVersionIsCurrent = true;
                                }
                                else
                                {
                                    if (hadUntypedDetailButVersionIsCurrent)
                                    {
                                        // The very latest changelog entries were untyped DETAIL entries. We need to show them in the list,
                                        // since because of them the current version gets added.
                                        add(current);
                                    }

                                    break;
                                }
                            }
                        }

                        // Receives the context so changes to an entry already posted can follow
                        // the same path.
                        part.IntegrateInto(current, syncContext);
                    }
                }
            }
            catch (Exception exc)
            {
                // Every failure, including the guards above, is stored instead of rethrown;
                // Versions keeps whatever was added before it.
                this.LoadException = exc;
                this.OnPropertyChanged(HasExceptionProp);
            }
            finally
            {
                IsLoading = false;
                // Runs even after a failure or a break, so the caller always sees the final mode.
                options.UsedMode = this.mode; // needed at first level = public method caller
            }
        }

        /// <summary>
        /// Callback the feed readers invoke while reading; it acts only on the "log" start element.
        /// Example: "Basic, Pro" gives ["Basic","Pro"] because commas and spaces both split and
        /// empty pieces are dropped; a missing or blank attribute keeps the empty array Load set.
        /// </summary>
        private void TryLoadRootNodeAttributes(XmlReader reader)
        {
            if (reader.LocalName != "log" || reader.NodeType != XmlNodeType.Element)
            {
                return;
            }

            string editionOrder = reader.GetAttribute("editionOrder");
            if (!String.IsNullOrWhiteSpace(editionOrder))
            {
                this.EditionOrder = editionOrder.Split(", ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }

    /// <summary>
    /// Plain data for one detail line of a version. The public constructor starts with an empty
    /// Description, and the internal one copies the fields of a SerializationDetail.
    /// </summary>
    public class ChangeLogDetail
    {
        public ChangeLogDetail()
        {
            Description = new TranslatedTexts();
        }

        internal ChangeLogDetail(SerializationDetail crumb)
        {
            Type = crumb.Type;
            MinimumEdition = crumb.MinimumEdition;
            Description = crumb.Description;
            Link = crumb.Link;
            IsFeatured = crumb.IsFeatured;
        }

        public ChangeLogPartType Type { get; set; }

        public string MinimumEdition { get; set; }

        public bool IsFeatured { get; set; }

        /// <summary>
        /// Assigned only in the constructors; callers change its contents rather than replace it.
        /// </summary>
        public TranslatedTexts Description { get; }

        public Uri Link { get; set; }
    }
}
