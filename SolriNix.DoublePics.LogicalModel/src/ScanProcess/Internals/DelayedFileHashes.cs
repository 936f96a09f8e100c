/*
 * Reconciles the hash links of a File with a dictionary of freshly computed hashes keyed by hash
 * source. Links whose source is missing or null in the dictionary are dropped, and unchanged
 * values are left alone. A changed value is replaced by a shared Hash row that is found or created
 * by source and value, and the old hash becomes its parent unless it is already an ancestor within
 * three levels. The result counts the changes made, and LastChecked is touched only when that
 * count is non-zero.
 */
namespace SolriNix.DoublePics.LogicalModel.ScanProcess.Internals
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using SolriNix.DoublePics.StoreModel;

    using JetBrains.Annotations;

    using LinqKit;

    /// <summary>
    /// Contains the new computed hash values for a given <see cref="File"/>.
    /// Should only produce DB updates when hash values had changed.
    /// </summary>
    internal sealed class DelayedFileHashes : DelayedFileChangeItem
    {
        /// <summary>
        /// A dictionary that tells which hash values have been computed for the file.
        /// The dictionary is keyed with <see cref="HashSource"/> objects.
        /// </summary>
        private readonly Dictionary<HashSource, HashValueStorage> hashes;

        /// <summary>
        /// Initializes a new instance of the <see cref="DelayedFileHashes"/> class. 
        /// The class represents a collection of <see cref="Hash"/> updates to be applied for a <see cref="File"/>.
        /// This covers both assignment of newly computed hash values as well as updates for the caching structures.
        /// </summary>
        /// <param name="file">
        /// The file statistics.
        /// Cannot be null.
        /// </param>
        /// <param name="hashes">
        /// The set of computed hashes.
        /// as well as the <see cref="File.LastChecked"/> field. Must not be a null reference.
        /// </param>
        public DelayedFileHashes(ScanFileStatistics file, [NotNull] Dictionary<HashSource, HashValueStorage> hashes)
                : base(file, Kind.FileHashes)
        {
            if (hashes == null)
            {
                throw new ArgumentNullException("hashes");
            }
            this.hashes = hashes;
        }

        /// <inheritdoc />
        public override int HandleFile(DoublePicsEntities context, File file)
        {
            // Only load the hashes now. Otherwise the lazy-load might be initiated by someone else and make the
            // process take up to +100% time.
            context.Entry(file).Collection(StoreModel.File.HashesExpression).LoadIfNotLoaded();

            int operationsCount = 0;
            HashValueStorage currentHash;

            // First query
            foreach (var entry in file.Hashes.ToArray())
            {
                // A stored link goes when the new set has no entry for its source or the entry has
                // no current value, and each removal counts as one operation.
                if (!this.hashes.TryGetValue(entry.Source, out currentHash) || currentHash.CurrentHash == null)
                {
                    file.Hashes.Remove(entry);
                    operationsCount++;
                }
            }

            // Second query
            foreach (var pair in this.hashes)
            {
                var hashSource = pair.Key;

                // Only assign the hash now to allow nulls here
                var hashSourceId = hashSource.HashId;
                var newValue = pair.Value.CurrentHash;

                if (newValue == null)
                {
                    continue;
                }

                // Lazy-load and find the previous assignment
                var existingAssignment = file.Hashes.SingleOrDefault(h => h.SourceId == hashSourceId);
                if (existingAssignment != null)
                {
                    // Element-by-element comparison, so an equal value leaves this source
                    // untouched and uncounted.
                    if (existingAssignment.Value.SequenceEqual(newValue))
                    {
                        continue;
                    }

                    file.Hashes.Remove(existingAssignment);
                    operationsCount++;
                }

                // Now find the new assigned value in the DB by asking for hashes with the given
                // specifications.
                bool created;
                // Hash rows are shared between files: an existing row with the same source and
                // value is reused, and created tells whether a new one had to be made.
                var assignment = Hash.FindOrCreate(context, hashSourceId, newValue, out created);

                // No need to check for adding duplicates.
                // We have just removed it (adding/removing another one can negate effects).
                if (existingAssignment != null)
                {
                    // Add the new assigned one as parent only if we can guarantee it's not related.
                    // That means it has just been created or we run a comparison operation at two
                    // levels only.
                    if ((!created
                            && !(assignment.Parents.Contains(existingAssignment)
                                || ThreeLevelCheck(context, assignment.Id, existingAssignment.Id))) ||
                        created)
                    {
                        assignment.Parents.Add(existingAssignment);
                        operationsCount++;
                    }
                }

                file.Hashes.Add(assignment);
                operationsCount++;
            }

            // The extra increment counts the LastChecked assignment itself, so a file with no hash
            // changes is not touched at all.
            if (operationsCount > 0)
            {
                file.LastChecked = this.ItemCreationUtc;
                operationsCount++;
            }

            return operationsCount;
        }

        /// <summary>
        /// Returns true when checkHashId is a parent, grandparent or great-grandparent of
        /// rootHashId, evaluated as one database query. For example, with A whose parent is B,
        /// whose parent is C, whose parent is D, checking A against D is true, while a fourth-level
        /// ancestor is not found.
        /// </summary>
        private static bool ThreeLevelCheck(DoublePicsEntities context, long rootHashId, long checkHashId)
        {
            return context.Hashes.Where(h => h.Id == rootHashId)
                .SelectMany(h => h.Parents, (h, p1) => new { h, p1 })
                .Where(h => h.p1.Id == checkHashId || h.p1.Parents.Any(p2 => p2.Id == checkHashId)
                        || h.p1.Parents.SelectMany(p2 => p2.Parents).Any(p3 => p3.Id == checkHashId))
                .Select(h => h.p1)
                .Any();
        }
    }
}
