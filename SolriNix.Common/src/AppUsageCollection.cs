/*
 * Holds one uploaded usage package, with its header fields and a three-level tree of records:
 * sessions, then verb-and-version pairs, then single uses. CreateFromTrackLogItems builds the tree
 * from flat records and stamps each use with its age relative to one shared package time.
 * CreateFromStream reads a package back from a text (json) or binary (bson) file, chosen by file
 * extension. ExpandItems walks the tree in reverse to rebuild flat records, turning each age back
 * into an absolute UTC timestamp.
 */
namespace SolriNix.Common {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Bson;

    /// <summary>
    /// This corresponds to the *.coll files uploaded by applications.
    /// </summary>
    [CLSCompliant(false)]
    public class AppUsageCollection {
        /// <summary>
        /// The text extension is not a suffix of the binary one, so a name ending in ".coll" never
        /// matches the binary check in CreateFromStream.
        /// </summary>
        internal const string CollectionExtension = ".coll";
        internal const string BinaryCollectionExtension = ".collX";

        /// <summary>
        /// <see cref="TrackLogPackage.Suite"/>
        /// </summary>
        public string Suite { get; set; }

        /// <summary>
        /// <see cref="TrackLogPackage.App"/>
        /// </summary>
        public string App { get; set; }

        /// <summary>
        /// Filled from the collector's session id as eight uppercase hex digits, the same format
        /// used for each GroupedBySession.Session.
        /// </summary>
        public string CurrentSession { get; set; }

        /// <summary>
        /// <see cref="TrackLogPackage.Environment"/>
        /// </summary>
        public EnvironmentInfo Environment { get; set; }

        /// <summary>
        /// Gets or sets a guid that can be combined with <see cref="TrackLogPackage.PackageTime"/>
        /// to identify the package uniquely.
        /// </summary>
        /// <value>The personal id.</value>
        public Guid PersonalId { get; set; }

        /// <summary>
        /// Gets or sets the time the package was built, usually the moment the package
        /// was created.
        /// </summary>
        /// <value>The package time.</value>
        public DateTime PackageTime { get; set; }

        /// <summary>
        /// Gets or sets the items.
        /// </summary>
        /// <value>The items.</value>
        public GroupedBySession[] Items { get; set; }

        /// <summary>
        /// Reads a collection from the given file stream, either as json or,
        /// for the binary extension, as bson. The stream is left open.
        /// </summary>
        public static AppUsageCollection CreateFromStream(FileStream stream) {
            // Check extensions .coll vs .collX to determine if the stream is .json or .bson
            using (var reader = stream.Name.EndsWith(BinaryCollectionExtension, StringComparison.OrdinalIgnoreCase)
                ? (JsonReader)new BsonReader(stream) { CloseInput = false }
                : (JsonReader)new JsonTextReader(new StreamReader(stream)) { CloseInput = false }) {
                // Both readers have CloseInput off, so disposing the reader here does not close
                // the caller's stream.
                return new JsonSerializer().Deserialize<AppUsageCollection>(reader);
            }
        }

        /// <summary>
        /// Sorts the track log entries and builds <see cref="Items"/> accordingly. All entries are grouped
        /// by their sessions and then by the method name and version.
        /// </summary>
        /// <param name="items">The items.</param>
        /// <param name="personalId">The personal id.</param>
        /// <param name="includeEnvironment">if set to <c>true</c> then <see cref="Environment"/> is set to <c>EnvironmentInfo.CreateFromCurrentSystem()</c>.</param>
        internal static AppUsageCollection CreateFromTrackLogItems(IEnumerable<UsageTrackLogItem> items,
                                                                  Guid personalId,
                                                                  string suite,
                                                                  string app,
                                                                  bool includeEnvironment) {
            // Captured once so PackageTime and every Age share one reference point; ExpandItems
            // relies on this to rebuild the original timestamps.
            var now = DateTime.UtcNow;
            // The groupings are materialized with ToArray, so the package keeps no lazy query over
            // the input items; empty input gives an empty Items array.
            return new AppUsageCollection {
                Suite = suite,
                App = app,
                CurrentSession = AnonymousAppUsageCollector.SessionId.ToString("X8"),
                Environment = includeEnvironment ? EnvironmentInfo.CreateFromCurrentSystem() : null,
                PersonalId = personalId,
                PackageTime = now,
                Items = items
                // Grouping by session
                .GroupBy(tli => tli.SessionId)
                .Select(
                gSess => new GroupedBySession {
                    Session = gSess.Key.ToString("X8"),
                    // Grouping by verb and verion
                    Items = gSess
                    .GroupBy(tli => new { tli.Verb, tli.Version })
                    .Select(
                    gVerb => new GroupedByVerb {
                        Verb = gVerb.Key.Verb,
                        Version = gVerb.Key.Version,
                        Items = gVerb.Select(
                        tli => new UsageInfo {
                            RuNr = tli.PerSessionRunningNr,
                            Age = (now - tli.TimeStampUtc).Ticks,
                            Data = tli.Data
                        }).ToArray()
                    }).ToArray()
                }).ToArray()
            };
        }

        /// <summary>
        /// The session id is written with "X8", so a session of 255 becomes "000000FF", which
        /// ExpandItems parses back as a hexadecimal UInt32.
        /// </summary>
        public class GroupedBySession {
            /// <summary>
            /// Gets or sets the session id in hexadecimal representation with 8 digits.
            /// </summary>
            /// <value>The session.</value>
            public string Session { get; set; }
            /// <summary>
            /// Gets or sets an array grouped by verb and version.
            /// </summary>
            /// <value>The items.</value>
            public GroupedByVerb[] Items { get; set; }
        }

        /// <summary>
        /// Verb and version are grouped through an anonymous type, which compares by value, so one
        /// verb used in versions 1 and 2 yields two separate groups.
        /// </summary>
        public class GroupedByVerb {
            /// <summary>
            /// Gets or sets the method name.
            /// </summary>
            /// <value>The verb.</value>
            public string Verb { get; set; }
            /// <summary>
            /// Gets or sets the version.
            /// </summary>
            /// <value>The version.</value>
            public int Version { get; set; }
            /// <summary>
            /// Gets or sets the usage informations.
            /// </summary>
            /// <value>The items.</value>
            public UsageInfo[] Items { get; set; }
        }

        /// <summary>
        /// Age is stored in ticks, 10,000,000 per second: with the package built at 10:00:05 and a
        /// use at 10:00:00, Age is 50,000,000.
        /// </summary>
        public class UsageInfo {
            /// <summary>
            /// The per session running number, also <see cref="UsageTrackLogItem.PerSessionRunningNr"/>.
            /// </summary>
            public int RuNr { get; set; }
            /// <summary>
            /// Age in ticks. The difference between
            /// <see cref="AppUsageCollection.PackageTime"/>
            /// and the UTC usage age, i.e. <c>pt - u.uiutc</c>.
            /// </summary>
            public long Age { get; set; }
            /// <summary>
            /// Additional data. May be formatted in json,
            /// but the format is not specified.
            /// </summary>
            public string Data { get; set; }
        }

        /// <summary>
        /// Useful during functional tests, this method can be used to restore the
        /// orignal chronological order of a package's track log entries.
        /// </summary>
        /// <returns>An unsorted enumeration.</returns>
        public IEnumerable<UsageTrackLogItem> ExpandItems() {
            // PackageTime is converted to UTC when the deserializer gave a local value, and marked
            // as UTC otherwise, so the rebuilt timestamps are UTC.
            var pt = this.PackageTime.Kind == DateTimeKind.Local
                ? this.PackageTime.ToUniversalTime()
                : DateTime.SpecifyKind(this.PackageTime, DateTimeKind.Utc);
            foreach (var sess in this.Items) {
                // Parsing the hex text back to the numeric session id throws FormatException for
                // non-hex text and OverflowException for values beyond eight hex digits.
                var sNr = UInt32.Parse(sess.Session, System.Globalization.NumberStyles.HexNumber);
                foreach (var verb in sess.Items) {
                    foreach (var usage in verb.Items) {
                        // Subtracting the age undoes the subtraction in CreateFromTrackLogItems:
                        // 10:00:05 minus 50,000,000 ticks gives back 10:00:00. Records come out
                        // grouped by session and verb, not in time order, so callers must sort
                        // them to restore the sequence.
                        yield return new UsageTrackLogItem(sNr, usage.RuNr, pt.AddTicks(-usage.Age),
                            verb.Verb, verb.Version, usage.Data);
                    }
                }
            }
        }
    }
}
