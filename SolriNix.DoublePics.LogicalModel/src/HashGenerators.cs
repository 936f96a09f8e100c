/*
 * Discovers hash generator implementations through MEF composition and keeps them in one lazily
 * created holder shared by all callers, with case-insensitive lookup by acronym. The first read of
 * the generator list or of a lookup composes the default assemblies, unless Initialize has already
 * supplied others. FillInMissingGenerators matches every discovered generator with a HashSource
 * row in the context. It gives unmasked and newly created rows the next free power-of-two bit mask
 * and switches on MD5 plus any requested acronyms. It never calls SaveChanges, so the caller must
 * persist the changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;
using SolriNix.Common;
using SolriNix.Common.Hashing;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.DoublePics.LogicalModel
{
    /// <summary>
    ///     A static container for all currently available <see cref="IHashGenerator" /> implementations.
    /// </summary>
    public static class HashGenerators
    {
        [ItemNotNull]
        [NotNull]
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Stays null until Initialize runs, and each public member reaches it through
        /// EnsureStaticInformation. Initialize replaces it as a whole rather than merging
        /// generators into it.
        /// </summary>
        private static StaticInformation staticInformation;

        /// <summary>
        ///     Gets the available hash generators.
        /// </summary>
        [NotNull]
        [ItemNotNull]
        public static ICollection<IHashGenerator> AllHashGenerators
        {
            get
            {
                EnsureStaticInformation();
                return staticInformation.HashGenerators;
            }
        }

        /// <summary>
        ///     Gets the <see cref="IHashGenerator" /> with the specified <paramref name="acronym" /> or
        ///     <see langword="null" /> if no such hash generator exists.
        /// </summary>
        /// <param name="acronym">The hash generator acronym.</param>
        [CanBeNull]
        public static IHashGenerator GetHashGenerator([NotNull] string acronym)
        {
            EnsureStaticInformation();
            return staticInformation[acronym];
        }

        /// <summary>
        ///     Ensures that each available <see cref="IHashGenerator" /> has a corresponding database entity and creates
        ///     a dictionary that associates the generator with its database entity.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="forcedEnabledAcronyms">A list of generator acronyms that should be activated.</param>
        [NotNull]
        public static Dictionary<IHashGenerator, HashSource> FillInMissingGenerators([NotNull] DoublePicsEntities context, [NotNull] params string[] forcedEnabledAcronyms)
        {
            // Casting to long? makes Max over an empty table return null instead of throwing, and
            // the ?? 0 then makes the first mask handed out equal 1.
            long maxBitMask = context.HashSources.Max(hs => (long?) hs.BitMask) ?? 0;

            // Create bit mask
            long GetNextBitMask()
            {
                // Each call doubles the running maximum. With a stored maximum of 4, successive
                // calls return 8, then 16. With no masks at all, the first call returns 1.
                return maxBitMask = maxBitMask == 0 ? 1 : maxBitMask << 1;
            }

            // Fill in missing bit masks
            foreach (var hashSource in context.HashSources.Where(hs => hs.BitMask == 0))
            {
                // Rows stored with a zero mask get fresh bits above the current maximum before any
                // new generator rows are created.
                hashSource.BitMask = GetNextBitMask();
            }

            // Those generators that should be enabled by default
            var enabledAcronyms = new HashSet<string>(forcedEnabledAcronyms, StringComparer.OrdinalIgnoreCase) {"MD5"};

            var result = new Dictionary<IHashGenerator, HashSource>(AllHashGenerators.Count);
            foreach (var hashGenerator in AllHashGenerators)
            {
                var acronym = hashGenerator.Acronym;

                var hashSource = StoreQueries.FindHashSource(context, acronym);

                // No row exists for this acronym yet. The new row starts inactive and takes the
                // next unused bit.
                if (hashSource == null)
                {
                    logger.Debug("adding HashSource '{0}'", acronym);
                    hashSource = context.HashSources.Create();
                    hashSource.Acronym = acronym;
                    hashSource.Active = false;
                    hashSource.Bits = (short) hashGenerator.Bits;
                    hashSource.BitMask = GetNextBitMask();
                    context.HashSources.Add(hashSource);
                }

                // A row that still carries the placeholder acronym "?" is renamed to the
                // generator's acronym.
                if (hashSource.Acronym == "?")
                {
                    hashSource.Acronym = acronym;
                }

                // This only ever turns Active on. Rows for generators outside the set keep
                // whatever state is stored for them.
                if (enabledAcronyms.Contains(acronym) && !hashSource.Active)
                {
                    hashSource.Active = true;
                }

                // The result holds one entry per discovered generator, keyed by the generator
                // instance itself.
                result[hashGenerator] = hashSource;
            }

            return result;
        }

        /// <summary>
        ///     Initializes the class by disregarding the hard-coded values and using the passed <paramref name="assemblies" />
        ///     to load <see cref="IHashGenerator" /> components from.
        /// </summary>
        /// <param name="assemblies">The assemblies.</param>
        public static void Initialize(params Assembly[] assemblies)
        {
            // Each assembly gets its own catalog. Catalog and container are disposed after
            // composition, while the imported generators stay referenced by the holder's array.
            using (var catalog = new AggregateCatalog(assemblies.Select(assembly => new AssemblyCatalog(assembly))))
            using (var container = new CompositionContainer(catalog))
            {
                var staticInformation = new StaticInformation();
                container.ComposeParts(staticInformation);
                // The shared field is assigned only after ComposeParts returns, so a composition
                // that throws leaves the previous holder in place.
                HashGenerators.staticInformation = staticInformation;
            }
        }

        private static void EnsureStaticInformation()
        {
            if (staticInformation == null)
            {
                // By default, composition scans this assembly, the assembly that declares
                // IHashGenerator and the assembly containing WhirlpoolGenerator.
                Initialize(Assembly.GetExecutingAssembly(), typeof(IHashGenerator).Assembly, typeof(SolriNix.DoublePics.Core.Hashing.WhirlpoolGenerator).Assembly);
            }
        }

        /// <summary>
        /// MEF fills HashGenerators through ImportMany with every exported IHashGenerator it finds
        /// in the composed assemblies.
        /// </summary>
        private sealed class StaticInformation
        {
            private Dictionary<string, IHashGenerator> hashGenDict;
            private IHashGenerator[] hashGenerators;

            [ImportMany]
            [CanBeNull]
            [ItemNotNull]
            public IHashGenerator[] HashGenerators
            {
                get
                {
                    return hashGenerators;
                }

                set
                {
                    hashGenerators = value;
                    // Setting the array rebuilds the acronym lookup. ToDictionary throws if two
                    // generators share an acronym that differs only in case. A null array leaves
                    // the lookup null, and the indexer then returns null for every acronym.
                    hashGenDict = value?.ToDictionary(hg => hg.Acronym, StringComparer.OrdinalIgnoreCase);
                }
            }

            /// <summary>
            ///     Gets the associated hash generator or <see langword="null" />.
            /// </summary>
            /// <param name="acronym">The acronym.</param>
            /// <returns>
            ///     A reference to an <see cref="IHashGenerator" /> object or <see langword="null" />.
            /// </returns>
            [CanBeNull]
            public IHashGenerator this[[NotNull] string acronym] => hashGenDict != null && hashGenDict.TryGetValue(acronym, out var generator) ? generator : null;
        }
    }
}
