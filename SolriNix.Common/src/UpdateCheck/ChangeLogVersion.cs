/*
 * Holds one release of a change log (its version string, channel, release date, download address,
 * translated teaser and footer, and a list of detail items) and converts it to and from serialized
 * parts. When loading, the internal constructor is built from a release part and the teaser,
 * detail and footer parts for that release are then fed in through the Integrate overloads. When
 * saving, CreateSerializationParts yields the release part first, then the teaser, the sorted
 * details and the footer, all tagged with the same running number. A '|' in the version string
 * divides it into two halves for display, and it is removed before the string is parsed as a
 * Version.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

using SolriNix.Common.Internal;
using SolriNix.Public.Basics;

namespace SolriNix.Common.UpdateCheck
{
    public class ChangeLogVersion : PureNotifyPropertyChangedBase
    {
        /// <summary>
        /// Divides a version string into two halves in GetSplittedVersion, and is removed entirely
        /// in GetVersion.
        /// </summary>
        public const char VersionSeparator = '|';

        public ChangeLogVersion()
        {
            // Details is created here, before anything else, so the Integrate overloads and the
            // serializer can always add to or enumerate it.
            Details = new ObservableCollection<ChangeLogDetail>();
            // A new entry built through the public constructor is marked as created for storage;
            // the internal constructor overwrites this state.
            ItemState = State.CreatedForStorage;
        }

        /// <summary>
        /// Used when reading parts back in: it copies the fields of the release part, and the
        /// caller supplies the state and the channel, which the release part does not carry.
        /// </summary>
        internal ChangeLogVersion(SerializationRelease data, State itemState, string specialChannel)
            : this()
        {
            VersionString = data.Version;
            SpecialChannel = specialChannel;
            ReleaseDate = data.ReleaseDate;
            DownloadUri = data.DownloadUri;
            ItemState = itemState;
        }

        public State ItemState { get; private set; }

        public string VersionString { get; set; }
        public string SpecialChannel { get; set; }
        public DateTime ReleaseDate { get; set; }
        public Uri DownloadUri { get; set; }

        private static readonly PropCache<ChangeLogVersion, TranslatedTexts> TeaserProp =
            Prop<ChangeLogVersion, TranslatedTexts>(() => clv => clv.Teaser);

        /// <summary>
        /// Starts as an empty set of texts, so a new entry can be serialized without ever assigning
        /// a teaser.
        /// </summary>
        private TranslatedTexts teaser = new TranslatedTexts();

        public TranslatedTexts Teaser
        {
            get { return teaser; }
            private set
            {
                this.ChangeAndNotify(ref teaser, value, TeaserProp, true);
            }
        }

        private static readonly PropCache<ChangeLogVersion, TranslatedTexts> FooterProp =
            Prop<ChangeLogVersion, TranslatedTexts>(() => clv => clv.Footer);

        private TranslatedTexts footer = new TranslatedTexts();

        public TranslatedTexts Footer
        {
            get { return footer; }
            private set
            {
                this.ChangeAndNotify(ref footer, value, FooterProp, true);
            }
        }

        public ObservableCollection<ChangeLogDetail> Details { get; private set; }

        public Tuple<string, string> SplittedVersion
        {
            get { return GetSplittedVersion(VersionString); }
        }

        /// <summary>
        /// Splits at the first separator only; for example "2.1|b" gives ("2.1", "b"), "2.1" gives
        /// ("2.1", ""), and null is treated as empty and gives ("", "").
        /// </summary>
        public static Tuple<string, string> GetSplittedVersion(string versionString)
        {
            string version = versionString ?? string.Empty;
            int versionSeperatorPosition = version.IndexOf(VersionSeparator);
            return Tuple.Create(
                versionSeperatorPosition < 0 ? version : version.Substring(0, versionSeperatorPosition),
                versionSeperatorPosition < 0 ? string.Empty : version.Substring(versionSeperatorPosition + 1));
        }

        public Version GetVersion()
        {
            return GetVersion(VersionString);
        }

        /// <summary>
        /// Returns null for a null or blank string. Otherwise every separator is removed and the
        /// rest is parsed by System.Version, so "1.2.|3" becomes 1.2.3, and a malformed remainder
        /// makes the Version constructor throw.
        /// </summary>
        internal static Version GetVersion(string versionString)
        {
            if (string.IsNullOrWhiteSpace(versionString))
            {
                return null;
            }
            else
            {
                return new Version(versionString.Replace(Convert.ToString(VersionSeparator), string.Empty));
            }
        }

        public bool IsUnreleased
        {
            get
            {
                // An entry counts as unreleased only when its date exactly equals the marker date
                // held by ChangeLog.
                return ReleaseDate == ChangeLog.UnreleasedDate;
            }
        }

        internal void Integrate(SerializationTeaser crumb, SynchronizationContext syncContext)
        {
            Teaser = crumb.Content;
        }

        internal void Integrate(SerializationFooter crumb, SynchronizationContext syncContext)
        {
            Footer = crumb.Content;
        }

        internal void Integrate(SerializationDetail crumb, SynchronizationContext syncContext)
        {
            ChangeLogDetail detail = new ChangeLogDetail(crumb);
            // The detail is built on the calling thread, and only the Add to the observable
            // collection is deferred.
            SendOrPostCallback func = _ => Details.Add(detail);

            // With a context, the Add is posted so that collection-change events are raised on
            // that context's thread; Post is asynchronous, so the detail may not be present yet
            // when this method returns. Without a context, the detail is added at once.
            if (syncContext != null)
            {
                syncContext.Post(func, null);
            }
            else
            {
                func(null);
            }
        }

        /// <summary>
        /// This is a lazy iterator, so nothing is yielded and no empty translation is stripped
        /// until the caller enumerates it. Every yielded part carries runningNr as its ID, and that
        /// is how the parts of one release are tied together.
        /// </summary>
        internal IEnumerable<SerializationPart> CreateSerializationParts(int runningNr, Func<string, int> editionOrder)
        {
            yield return new SerializationRelease
            {
                ID = runningNr,
                Version = VersionString,
                ReleaseDate = DateTime.SpecifyKind(ReleaseDate.Date, DateTimeKind.Unspecified),
                DownloadUri = DownloadUri
            };

            // Blank translations are removed from the live object, not from a copy, so enumerating
            // this method also changes the Teaser, the detail descriptions and the Footer.
            Teaser.RemoveEmptyEntries();
            if (Teaser.Count > 0)
            {
                yield return new SerializationTeaser { ID = runningNr, Content = Teaser };
            }

            // Sort order: by type; then featured items first, since false sorts before true; then
            // the edition rank from editionOrder, highest first; then the edition name,
            // descending; then the best-matching description text, ascending.
            var detailsOrdered = from d in Details
                                 orderby d.Type, !d.IsFeatured, editionOrder(d.MinimumEdition) descending, d.MinimumEdition descending, d.Description.BestMatch
                                 select d;

            foreach (var d in detailsOrdered)
            {
                d.Description.RemoveEmptyEntries();
                // A detail is written only if it still has at least one translation or a link;
                // otherwise it is skipped.
                if (d.Description.Count > 0 || d.Link != null)
                {
                    yield return new SerializationDetail
                    {
                        ID = runningNr,
                        Type = d.Type,
                        MinimumEdition = d.MinimumEdition.NullIfEmpty(true),
                        Description = d.Description,
                        Link = d.Link,
                        IsFeatured = d.IsFeatured
                    };
                }
            }

            Footer.RemoveEmptyEntries();
            if (Footer.Count > 0)
            {
                yield return new SerializationFooter { ID = runningNr, Content = Footer };
            }
        }

        public enum State
        {
            CreatedForStorage,
            NewerThanCurrent,
            CurrentVersion,
            NewerThanLastUsage,
            LastUsageVersion,
            JustChangelog,
            OlderThanLastUsage
        }
    }
}
