/*
 * Query extensions over the entity context load long key lists in fixed-size chunks and restrict
 * or exclude entities by joining with the VirtualPurePrimaryKeys table. They also filter
 * categories and folder trees with expressions built elsewhere, look up the MD5 hash source, and
 * adjust usage counters. The filter methods only compose IQueryable expressions, so nothing runs
 * until the caller enumerates the result. The chunk readers, GetMd5HashId and DecreaseUsageCounter
 * run immediately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using SolriNix.EF.Tools;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.DoublePics.StoreModel.Helpers
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Chunk length is 10620 on a 64-bit process and 21240 on 32-bit, so a chunk of
        /// pointer-sized elements takes 84960 bytes, just under the 85000-byte large object heap
        /// threshold.
        /// </summary>
        private static readonly int optimalChunkSize = 84960 / IntPtr.Size;

        public static List<TKey> RetrieveAllIdsByOptimizedChunks<TEntity, TKey>(
            this IQueryable<TEntity> query,
            Expression<Func<TEntity, TKey>> keySelector)
        {
            return RetrieveAllIdsByOptimizedChunks(query, keySelector, CancellationToken.None);
        }

        public static List<TKey> RetrieveAllIdsByOptimizedChunks<TEntity, TKey>(
            this IQueryable<TEntity> query,
            Expression<Func<TEntity, TKey>> keySelector,
            CancellationToken cancellationToken)
        {
            // Projecting to the key first means only the key column is read from the database.
            IQueryable<TKey> idsQuery = query.Select(keySelector);
            return RetrieveAllByOptimizedChunks(idsQuery, cancellationToken);
        }

        /// <summary>
        ///     Enumerates input in chunks and combines them into one list.
        ///     <paramref name="cancellationToken" /> is passed to the chunk enumeration.
        /// </summary>
        public static List<T> RetrieveAllByOptimizedChunks<T>(this IEnumerable<T> query,
            CancellationToken cancellationToken)
        {
            LinkedList<List<T>> chunks = query.ToChunks(optimalChunkSize, cancellationToken).ToLinkedList();
            if (chunks.Count == 0)
            {
                return new List<T>(0);
            }

            // Capacity counts every chunk but the last as full: three chunks with 500 items in the
            // last give 2 * 10620 + 500 = 21740 on 64-bit, so AddRange never regrows the list.
            List<T> list = new List<T>((chunks.Count - 1) * optimalChunkSize + chunks.Last.Value.Count);
            foreach (List<T> chunk in chunks)
            {
                list.AddRange(chunk);
            }

            return list;
        }

        #region AND "filter by entity"

#region by VirtualPurePrimaryKey

        public static IQueryable<T> FilterByVirtualPurePrimaryKeys<T>(this IQueryable<T> input,
            DoublePicsEntities context, Expression<Func<T, long>> keySelector)
        {
            // An inner join, which keeps only entities whose key appears as an Id in
            // VirtualPurePrimaryKeys.
            return input.Join(context.VirtualPurePrimaryKeys, keySelector, vppk => vppk.Id, (t, vppk) => t);
        }

        public static IQueryable<Folder> FilterByVirtualPurePrimaryKeys(this IQueryable<Folder> input,
            DoublePicsEntities context)
        {
            return input.FilterByVirtualPurePrimaryKeys(context, PrimaryKeys.Folder);
        }

        public static IQueryable< File> FilterByVirtualPurePrimaryKeys(this IQueryable< File> input,
            DoublePicsEntities context)
        {
            return input.FilterByVirtualPurePrimaryKeys(context, PrimaryKeys.File);
        }


        public static IQueryable<ImageSlot> FilterByVirtualPurePrimaryKeys(
            this IQueryable<ImageSlot> input,
            DoublePicsEntities context)
        {
            return input.FilterByVirtualPurePrimaryKeys(context, PrimaryKeys.ImageSlot);
        }

        public static IQueryable<Hash> FilterByVirtualPurePrimaryKeys(this IQueryable<Hash> input,
            DoublePicsEntities context)
        {
            return input.FilterByVirtualPurePrimaryKeys(context, PrimaryKeys.Hash);
        }

        public static IQueryable<T> ExcludeVirtualPurePrimaryKeys<T>(
            this IQueryable<T> input, DoublePicsEntities context,
            Expression<Func<T, long>> keySelector)
        {
            // A left outer join followed by a null check, so only entities with no matching
            // VirtualPurePrimaryKeys row remain.
            return input.GroupJoin(context.VirtualPurePrimaryKeys, keySelector, vppk => vppk.Id,
                (t, vppks) => new {t, vppks})
                .SelectMany(x => x.vppks.DefaultIfEmpty(),
                    (x, vppk) => new {x.t, vppk})
                .Where(x => x.vppk == null)
                .Select(x => x.t);
        }

#endregion

#endregion

        public static IQueryable<ImageCategory> WhereIsEnabledAndTop(this IQueryable<ImageCategory> query)
        {
            return query.Where(ImageCategory.IsEnabledAndTopExpression);
        }

        /// <exception cref="ArgumentNullException" />
        public static IQueryable<Folder> FilterRecursiveSubfolders([NotNull] this IOrderedQueryable<Folder> query,
            [CanBeNull] Folder recursiveRoot)
        {
            // recursiveRoot may be null and is handed to the expression builder unchanged.
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }

            Expression<Func<Folder, bool>> filter = StoreQueries.BuildRecursiveChildrenExpression(recursiveRoot);

            return query.Where(filter);
        }

        public static long GetMd5HashId(this DoublePicsEntities context)
        {
            // Single throws when no hash source, or more than one, has the acronym MD5; the result
            // is that row's HashId.
            return context.HashSources
                .Where(hs => hs.Acronym == "MD5")
                .Select(hs => hs.HashId)
                .Single();
        }

        /// <summary>
        /// A lazy iterator: each counter rises only as its item is enumerated, so an unenumerated
        /// result changes nothing and enumerating twice counts twice.
        /// </summary>
        public static IEnumerable<T> IncreaseUsageCounter<T>(this IEnumerable<T> source, string debugReason)
            where T : IDetachable
        {
            foreach (T item in source)
            {
                item.ChangeUsageCounter(UsageChange.Increase, debugReason);
                yield return item;
            }
        }

        /// <summary>
        /// Runs at once over a materialized collection, as the counterpart for items whose counters
        /// were raised.
        /// </summary>
        public static void DecreaseUsageCounter<T>(this ICollection<T> source, string debugReason)
            where T : IDetachable
        {
            foreach (T item in source)
            {
                item.ChangeUsageCounter(UsageChange.Decrease, debugReason);
            }
        }
    }
}
