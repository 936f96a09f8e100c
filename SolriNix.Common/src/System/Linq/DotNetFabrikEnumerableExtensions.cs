/*
 * Adds extension methods for sequences, queries, dictionaries, streams and Random, and almost all
 * of them are lazy iterators that do nothing until enumerated and run again on every enumeration.
 * Range compression is layered: every CompressToRanges overload adapts its selector and successor
 * rule, and the general ones sort through Queryable.OrderBy, before reaching
 * CompressPreorderedToRanges, which does the single grouping pass. AsAsyncPreloaded pairs the
 * caller's enumeration with a background task: an AsyncFeeder fills a BlockingCollection while the
 * caller drains it, and the finally blocks cancel the feeder, wait for it and dispose what is
 * left. Union, Contains, Distinct and CreateComparer share FuncBasedEqualityComparer, and
 * GetRecursive relies on TryMoveNext to catch failures while enumerating child sequences. No
 * static state is shared between calls; only CachingEnumerable instances keep state across
 * calls.
 */
#pragma warning disable 1591 // internal use, not documented yet
#define NET_OFFICIAL
namespace System.Linq
{
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq.Expressions;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using SolriNix.Basal;
    using SolriNix.Common;
    using SolriNix.Public.Basics;
    using JetBrains.Annotations;

    public static class DotNetFabrikEnumerableExtensions
    {
        /// <summary>
        /// Returns true when next directly follows current, so both belong to one range; the
        /// CompressToRanges overloads that take it wrap it into the three-argument form.
        /// </summary>
        public delegate bool DirectSuccessorCheck<in T>(T current, T next);



        /// <summary>
        /// Receives the value that closed the open range so far, the raw next item (not its value)
        /// and the results gathered for the open range, so the decision may depend on the group
        /// contents; currentGroup is null when no result selector is used.
        /// </summary>
        public delegate bool DirectSuccessorCheck<in TKey, in TInput, TOutput>(TKey current, TInput next, List<TOutput> currentGroup);

        /// <summary>
        /// GetRecursive calls this when enumerating an item's children throws; setting handled to
        /// true keeps the children read before the failure and continues, while false makes
        /// GetRecursive throw.
        /// </summary>
        public delegate void ExceptionHandler<in T>(T item, Exception ex, out bool handled);

        /// <summary>
        /// WithSeparators calls this with the items on both sides of the gap; previous is
        /// default(T) for a leading separator and next is default(T) for a trailing one.
        /// </summary>
        public delegate T SeparatorProvider<T>(T previous, T next);

        #region thirdparty impressions

        /// <summary>
        /// Attached to the overloads that build FuncBasedEqualityComparer without a hash generator;
        /// that comparer hashes every non-null item to 0, so hash-based operators must call the
        /// predicate against every item already stored.
        /// </summary>
        private const string ObsoleteWarning = "Try to use the overload with hashGenerator parameter because the default one here always returns \"0 " +
                                               "and no one can guarantee this to be side-effect free in the whole future.";

        /// <summary>
        /// Combines the lists <paramref name="first" /> und <paramref name="second" />, <para />
        /// ordered by <paramref name="comparer" /> (i.e. a sorted C(onditional)R(andom)A(ccess)List). <para />
        /// Both input lists must be sorted by the accress order predicate.<para />
        /// if <paramref name="comparer" /> is null. Then Comparer{T}.Default is used
        /// </summary>
        public static IEnumerable<T> MergeSorted<T>(this IEnumerable<T> first, IEnumerable<T> second, IComparer<T> comparer = null)
        {
            // A null comparer falls back to Comparer<T>.Default, whose Compare method group is
            // handed to the delegate overload that does the actual merge.
            IComparer<T> c = comparer ?? Comparer<T>.Default;
            return first.MergeSorted(second, c.Compare);
        }

        #endregion

        /// <summary>
        /// Hashes the stream from its current position to its end in 16384-byte blocks and returns
        /// null instead of throwing when cancelled. For seekable streams the finally block restores
        /// the starting position, so the caller can read the same bytes again; a non-seekable
        /// stream is left consumed.
        /// </summary>
        public static byte[] ComputeHash(this HashAlgorithm algo, Stream input, CancellationToken cancellationToken)
        {
            // Position is read only when CanSeek, because Stream.Position throws on non-seekable
            // streams; null here means the position is not restored.
            long? streamPos = input.CanSeek ? input.Position : (long?)null;

            try
            {
                // Resets any state left in a reused algorithm instance, including from an earlier
                // call that was cancelled halfway.
                algo.Initialize();
                var fileBuffer = new byte[16384];
                int currentBufferCount;
                do
                {
                    // Checked before every read, so after a cancel request at most the block
                    // already read is processed; the algorithm keeps partial state until the next
                    // Initialize.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return null;
                    }
                    // Read returning 0 marks the end of the stream; that empty read is still
                    // passed to TransformBlock, which adds nothing, and then ends the loop.
                    currentBufferCount = input.Read(fileBuffer, 0, fileBuffer.Length);
                    algo.TransformBlock(fileBuffer, 0, currentBufferCount, null, 0);
                } while (currentBufferCount > 0);
                // All data has already gone through TransformBlock, so the final block is empty;
                // Hash is only valid after this call.
                algo.TransformFinalBlock(fileBuffer, 0, 0);
                return algo.Hash;
            }
            finally
            {
                // always reset stream position
                if (streamPos.HasValue)
                {
                    // Runs for a normal return, for a cancelled null return and when Read or the
                    // algorithm throws.
                    input.Position = streamPos.Value;
                }
            }
        }

        // http://stackoverflow.com/questions/2611264/a-sorted-merge-extension-method-for-linq
        public static IEnumerable<T> MergeSorted<T>(this IEnumerable<T> first, IEnumerable<T> second, Func<T, T, int> comparer)
        {
            // Move this into the method body to make it lazy
            using (IEnumerator<T> firstIterator = first.GetEnumerator())
            using (IEnumerator<T> secondIterator = second.GetEnumerator())
            {
                // Initial move
                bool firstMore = firstIterator.MoveNext();
                // Each head is read once into the enumerator's Current and compared there, so the
                // merge needs O(1) memory. Example: first = [1, 4], second = [2, 3] yields 1, 2,
                // 3, then the tail loop yields 4.
                bool secondMore = secondIterator.MoveNext();
                while (firstMore && secondMore)
                {
                    // Strict less-than sends ties to second, so among equal keys the items from
                    // second come out first. Unsorted input gives an interleaving, not an error.
                    if (comparer(firstIterator.Current, secondIterator.Current) < 0)
                    {
                        yield return firstIterator.Current;
                        firstMore = firstIterator.MoveNext();
                    }
                    else
                    {
                        yield return secondIterator.Current;
                        secondMore = secondIterator.MoveNext();
                    }
                }
                // We know at most one of these will actually enter its loop
                while (firstMore)
                {
                    // After the loop above at least one side is exhausted, so only the remaining
                    // tail is copied, without further comparisons.
                    yield return firstIterator.Current;
                    firstMore = firstIterator.MoveNext();
                }
                while (secondMore)
                {
                    yield return secondIterator.Current;
                    secondMore = secondIterator.MoveNext();
                }
            }
        }

        public static IEnumerable<T> AsCancellable<T>(this IEnumerable<T> source, CancellationToken cancellationToken)
        {
            // The callback is null, so the 1024 interval is never used; only the cancellation
            // check applies.
            return source.AsCancellable(cancellationToken, 1024, null);
        }

        /// <summary>
        /// Passes items through until the token is set and then ends the sequence quietly instead
        /// of throwing. The token is read before each item is handed out, so an item already pulled
        /// from source when the cancel arrives is dropped.
        /// </summary>
        public static IEnumerable<T> AsCancellable<T>(this IEnumerable<T> source, CancellationToken cancellationToken, int callbackMod, Action<int> callback)
        {
            // Iterator code runs on the first MoveNext, so this checks the token when enumeration
            // begins, not when AsCancellable is called.
            if (cancellationToken.IsCancellationRequested)
            {
                yield break;
            }
            int numberOfEmittedResults = 0;
            foreach (T item in source)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    yield break;
                }
                if (callback != null)
                {
                    // Post-increment compares the old count and passes the new one. With
                    // callbackMod 1024 the callback fires before items 1, 1025, 2049 and receives
                    // 1, 1025, 2049. A callbackMod of 0 with a callback throws
                    // DivideByZeroException on the first item.
                    if (numberOfEmittedResults++ % callbackMod == 0)
                    {
                        callback(numberOfEmittedResults);
                    }
                }
                yield return item;
            }
        }

        /// <summary>
        /// Same chunking without cancellation.
        /// </summary>
        public static IEnumerable<List<T>> ToChunks<T>(this IEnumerable<T> source, int chunkSize, TimeSpan? chunkTimeout = null)
        {
            return source.ToChunks(chunkSize, CancellationToken.None, chunkTimeout);
        }

        /// <summary>
        /// Groups items into new lists of up to chunkSize; callers may keep each list because it is
        /// never reused. No timer is involved: a timed-out chunk is emitted only when the next item
        /// arrives or the source ends, so a stalled source holds back a partial chunk.
        /// </summary>
        public static IEnumerable<List<T>> ToChunks<T>(this IEnumerable<T> source, int chunkSize, CancellationToken cancellationToken, TimeSpan? chunkTimeout = null)
        {
            List<T> currentChunk = null;
            // Without a timeout the stopwatch stays null and only size and cancellation end a
            // chunk.
            Stopwatch chunkTimeoutWatch = (chunkTimeout == null) ? null : Stopwatch.StartNew();
            foreach (T item in source)
            {
                // The timeout applies only to a chunk that already holds items. Example: chunkSize
                // 3, timeout 1 s, items a and b at 0 s and c at 2 s; at c the elapsed time is over
                // 1 s, so [a, b] is emitted and c starts a new chunk.
                if ((chunkTimeoutWatch != null) && (currentChunk != null))
                {
                    if (chunkTimeoutWatch.Elapsed >= chunkTimeout)
                    {
                        yield return currentChunk;
                        currentChunk = null;
                        // lets start the clock with after receiving the first "new" item after timout elapsed...
                    }
                }

                if (currentChunk == null)
                {
                    // Capacity is reserved up front; a chunkSize of 0 gives one-item chunks,
                    // because the count check below is met after every Add, and a negative one
                    // throws ArgumentOutOfRangeException here.
                    currentChunk = new List<T>(chunkSize);
                    if (chunkTimeoutWatch != null)
                    {
                        // Restarting on a chunk's first item makes the timeout measure the age of
                        // that chunk's oldest item.
                        chunkTimeoutWatch.Restart();
                    }
                }

                currentChunk.Add(item);

                if (currentChunk.Count >= chunkSize)
                {
                    yield return currentChunk;
                    currentChunk = null;
                }

                // The item just read is already in a chunk, so after cancellation the partial
                // chunk is still emitted below, and no exception is raised.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
            }

            // Emits the incomplete last chunk; an empty source yields no chunks at all.
            if (currentChunk != null)
            {
                yield return currentChunk;
            }
        }

        public static LinkedList<T> ToLinkedList<T>(this IEnumerable<T> source)
        {
            return new LinkedList<T>(source);
        }

        [NotNull]
        public static IEnumerable<KeyValuePair<int, T>> WithListIndex<T>([NotNull] this IList<T> list)
        {
            // Reads Count and the indexer on every step, with no version check, so changes to the
            // list during enumeration shift the pairs that appear instead of throwing.
            for (int i = 0; i < list.Count; i++)
            {
                yield return new KeyValuePair<int, T>(i, list[i]);
            }
        }

        [NotNull]
        public static Dictionary<T, int> ToDictionary<T>([NotNull] this IEnumerable<IGroupCount<T>> groups)
        {
            // Enumerable.ToDictionary throws ArgumentException on a duplicate key.
            return groups.ToDictionary(g => g.Key, g => g.Count);
        }

        [NotNull]
        public static Dictionary<TKey, TValue> ToDictionary<TKey, TValue>([NotNull] this IEnumerable<Tuple<TKey, TValue>> tuples)
        {
            // As above, a repeated Item1 throws ArgumentException.
            return tuples.ToDictionary(t => t.Item1, t => t.Item2);
        }

        [NotNull]
        public static IDictionary<TKey, TValue> ToDictionary<TKey, TValue>([NotNull] this IEnumerable<KeyValuePair<TKey, TValue>> keyValuePairs, [CanBeNull] IEqualityComparer<TKey> comparer = null)
        {
            // If the input already is an IDictionary, that same instance is returned and comparer
            // is ignored, so writes to the result reach the source; otherwise a new Dictionary is
            // built and a duplicate key throws.
            return (keyValuePairs as IDictionary<TKey, TValue>) ?? keyValuePairs.ToDictionary(t => t.Key, t => t.Value, comparer);
        }

        [NotNull]
        public static IEnumerable<T> ReplaceItem<T>([NotNull] this IEnumerable<T> source, T oldItem, T newItem, [CanBeNull] IEqualityComparer<T> comparer = null)
        {
            if (comparer == null)
            {
                comparer = EqualityComparer<T>.Default;
            }
            // Lazy and applied to every element, so all equal occurrences are replaced, not only
            // the first.
            return source.Select(item => comparer.Equals(item, oldItem) ? newItem : item);
        }

        public static T GetRandom<T>(this IList<T> source, Random random)
        {
            // random.Next(Count) gives 0 to Count - 1; for an empty list it returns 0 and the
            // indexer throws.
            return source[random.Next(source.Count)];
        }

        public static char NextChar(this Random random, string sourceString)
        {
            if (string.IsNullOrEmpty(sourceString))
            {
                throw new ArgumentException("Must not be empty!", "sourceString");
            }
            // Each character position is equally likely, so characters that appear more often in
            // sourceString are picked more often.
            return sourceString[random.Next(sourceString.Length)];
        }

        /// <summary>
        /// Builds charCount characters in which no character repeats its direct neighbour, drawing
        /// again whenever the draw equals the last one. At least three distinct characters are
        /// required, so "aab" is rejected; with "abc", after an 'a' only 'b' or 'c' can follow.
        /// </summary>
        public static string GetRandomString(this Random random, string sourceString, int charCount)
        {
            if ((sourceString == null) || (sourceString.Distinct().Count() < 3))
            {
                throw new ArgumentException("Must contain at least 3 distinct chars!");
            }

            var sb = new StringBuilder(charCount);

            char last = '\uFFFF';
            for (int i = 0; i < charCount; i++)
            {
                char c;
                do
                {
                    c = random.NextChar(sourceString);
                }
                while (c == last);
                sb.Append(c);
                last = c;
            }
            return sb.ToString();
        }

        public static IEnumerable<int> GetShuffledRange(this Random random, int start, int count)
        {
            // Sorts by random keys; OrderBy is deferred, so each enumeration draws new keys and
            // gives a different order, and items with equal keys keep their original relative
            // order.
            return Enumerable.Range(start, count).OrderBy(x => random.Next());
        }

        /// <summary>
        /// Counts items but stops at maxValueOfInterrest, so callers can test for "at least n"
        /// without reading everything. Example: a limit of 3 on a 10-item sequence returns 3 after
        /// three MoveNext calls; a limit of 0 or less is never met, so the whole sequence is
        /// counted.
        /// </summary>
        public static int Count([InstantHandle] this IEnumerable source, int maxValueOfInterrest)
        {
            int res = 0;
            // The non-generic IEnumerator does not implement IDisposable, so disposal is left to
            // DisposableHelpers in the finally block.
            IEnumerator enumerator = source.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    if (++res == maxValueOfInterrest)
                    {
                        return res;
                    }
                }
            }
            finally
            {
                // Runs on the early return too, so a generic enumerator behind the non-generic one
                // is still handed to the helper.
                DisposableHelpers.DisposeIfDisposableAndSetNull(ref enumerator);
            }
            return res;
        }

        [Obsolete("stattdessen LazyForEach<T> verwenden (wegen Namens/Funktions-Konflikte in LinqKit oder .NET4)", true)]
        public static IEnumerable<T> ForEach<T>(this IEnumerable<T> source, Action<T> codePerItem)
        {
            // Marked obsolete as an error, so calls fail to compile; the body only forwards to
            // LazyForEach.
            return source.LazyForEach(codePerItem);
        }

        /// <summary>
        /// Trusts the ordering already given, calling the single-pass method directly without
        /// sorting again; values become their own ranges with null groups, object only fills the
        /// unused result type. Example: 1, 2, 3, 5, 6, 9 gives 1-3, 5-6, 9-9.
        /// </summary>
        public static IEnumerable<RangeInfo<int>> CompressToRanges(this IOrderedEnumerable<int> source, int maxRangeChunkSize = 0)
        {
            // cannot be called with explicit ev. better DirectSuccessorCheck parameter due to it's invariance and the generic type inference of C#
            return source.CompressPreorderedToRanges<int, int, object>(v => v, null, (current, next, group) => (next == (current + 1)), maxRangeChunkSize);
        }

        /// <summary>
        /// Same as the int overload, with the +1 successor rule applied to long values.
        /// </summary>
        public static IEnumerable<RangeInfo<long>> CompressToRanges(this IOrderedEnumerable<long> source, int maxRangeChunkSize = 0)
        {
            // cannot be called with explicit ev. better DirectSuccessorCheck parameter due to it's invariance and the generic type inference of C#
            return source.CompressPreorderedToRanges<long, long, object>(v => v, null, (current, next, group) => (next == (current + 1)), maxRangeChunkSize);
        }

        /// <summary>
        /// Uses each value as its own range key and as the group item; unlike the
        /// IOrderedEnumerable overloads it goes through the sorting overload, so the input is
        /// sorted again.
        /// </summary>
        public static IEnumerable<RangeInfo<T>> CompressToRanges<T>(this IEnumerable<T> source, DirectSuccessorCheck<T> successorCheck, int maxRangeChunkSize = 0)
            where T : struct, IComparable
        {
            return source.CompressToRanges(item => item, successorCheck, maxRangeChunkSize);
        }

        /// <summary>
        /// Keeps the original items in each range's group while ranges are formed over the
        /// projected value.
        /// </summary>
        public static IEnumerable<RangeInfo<TRange, TItems>> CompressToRanges<TRange, TItems>(this IEnumerable<TItems> source, Expression<Func<TItems, TRange>> valueSelector, DirectSuccessorCheck<TRange> successorCheck, int maxRangeChunkSize = 0)
            where TRange : struct, IComparable
        {
            return source.CompressToRanges(valueSelector, successorCheck, item => item, maxRangeChunkSize);
        }

        /// <summary>
        /// Projects each item to an int and joins values that differ by exactly one.
        /// </summary>
        public static IEnumerable<RangeInfo<int, TItems>> CompressToRanges<TItems>(this IEnumerable<TItems> source, Expression<Func<TItems, int>> valueSelector, int maxRangeChunkSize = 0)
        {
            return source.CompressToRanges(valueSelector, (current, next) => (next == (current + 1)), item => item, maxRangeChunkSize);
        }

        /// <summary>
        /// The expression stays uncompiled for the next overload, which needs it for OrderBy, while
        /// the compiled copy feeds the two-argument check; the adapter ignores the group argument.
        /// </summary>
        public static IEnumerable<RangeInfo<TRange, TResult>> CompressToRanges<TRange, TItems, TResult>(this IEnumerable<TItems> source, Expression<Func<TItems, TRange>> valueSelector, DirectSuccessorCheck<TRange> successorCheck, Func<TItems, TResult> resultSelector, int maxRangeChunkSize = 0)
            where TRange : struct, IComparable
        {
            Func<TItems, TRange> compiledValueSelector = valueSelector.Compile();
            return source.CompressToRanges(valueSelector, resultSelector, (TRange current, TItems next, List<TResult> group) => successorCheck(current, compiledValueSelector(next)), maxRangeChunkSize);
        }

        /// <summary>
        /// Sorts with Queryable.OrderBy so a query provider gets the expression tree it can
        /// translate; for in-memory data AsQueryable wraps the source and the ordering runs as
        /// ordinary LINQ.
        /// </summary>
        public static IEnumerable<RangeInfo<TRange, TResult>> CompressToRanges<TRange, TItems, TResult>(this IEnumerable<TItems> source, Expression<Func<TItems, TRange>> valueSelector, Func<TItems, TResult> resultSelector, DirectSuccessorCheck<TRange, TItems, TResult> successorCheck, int maxRangeChunkSize = 0)
            where TRange : struct, IComparable
        {
            // cast it as queryable, in case the actually orderBy is part of an IQueryable,
            // that needs special treatment (like LinqToSql.Table<T>)
            // otherwise we an object cast exception ...
            // e.g cast to Table<Foo> failed
            IQueryable<TItems> queryable = source.AsQueryable();
            // working around the problem oredering the source at two levels
            // this has two advantages:
            // 1. only the original given primary key will be sent to the query translator, so this create no problems.
            // 2. According to the Linq to SQL magic this must work due to chaching and lazy evaluation
            IOrderedQueryable<TItems> sorted = queryable.OrderBy(valueSelector);
            // Compiled once here, so the grouping pass does not rebuild a delegate per item.
            Func<TItems, TRange> compiledValueSelector = valueSelector.Compile();
            return sorted.CompressPreorderedToRanges(compiledValueSelector, resultSelector, successorCheck, maxRangeChunkSize);
        }

        /// <summary>
        /// Groups an already sorted sequence in one pass, keeping the first and latest value of the
        /// open range, the results gathered for it and its item count. An item joins the open range
        /// when its value equals the previous value or successorCheck accepts it, and the range is
        /// below maxRangeChunkSize; otherwise the open range is yielded and a new one starts at
        /// this item. Unsorted input splits into more ranges instead of failing.
        /// </summary>
        public static IEnumerable<RangeInfo<TRange, TResult>> CompressPreorderedToRanges<TRange, TItems, TResult>(this IEnumerable<TItems> sorted, Func<TItems, TRange> valueSelector, Func<TItems, TResult> resultSelector, DirectSuccessorCheck<TRange, TItems, TResult> successorCheck, int maxRangeChunkSize = 0)
            where TRange : struct, IComparable
        {
            // Only read after the first item has set start, so its default value never reaches a
            // result.
            TRange current = default(TRange); // GOTCHA VS 2010: VS.Options: Extensions: ReSharper, ReSharper Options: Code Inspection: Settings: default(TRange): \"Could be simplified (to let the compiler infer the type param) \" not perfect for C#4: Metadata Problem
            // Null until the first item, which lets the loop tell the first item apart without a
            // separate flag.
            Nullable<TRange> start = null;
            TItems lastItem = default(TItems);
            // Without a resultSelector no lists are allocated and every range carries a null
            // group.
            List<TResult> currentGroup = resultSelector == null ? null : new List<TResult>();
            int currentChunkSize = 0;
            foreach (TItems item in sorted)
            {
                lastItem = item;

                TRange next = valueSelector(lastItem);
                if (start == null)
                {
                    start = next;
                }
                else
                {
                    // Duplicates also count toward the chunk limit. Example: maxRangeChunkSize 2
                    // and values 1, 2, 3: 1 opens the range, 2 joins and makes the count 2, 3
                    // meets the limit, so 1-2 is yielded and 3 opens the next range. A limit of 0
                    // or less means no limit.
                    if (!(((next.CompareTo(current) == 0) || successorCheck(current, lastItem, currentGroup)) && ((maxRangeChunkSize <= 0) || (currentChunkSize != maxRangeChunkSize))))
                    {
                        // An empty group is passed as null, so a range whose results were all null
                        // carries no list.
                        yield return RangeInfo.Create(start.Value, current, (currentGroup == null || currentGroup.Count > 0) ? currentGroup : null);

                        currentGroup = resultSelector == null ? null : new List<TResult>();
                        currentChunkSize = 0;
                        start = next;
                    }
                }
                // Updated after the split decision, so the next item is always compared with the
                // item directly before it.
                current = next;

                currentChunkSize++;

                if (resultSelector != null)
                {
                    TResult itemForGroup = resultSelector(lastItem); // wanted: "generics patent"-Oberförster! Hey Microsoft! Sehen Sie nicht, dass ich den TResult für die Gruppe extrahiere?
                    // Null results are left out of the group; for a non-nullable value type
                    // TResult this comparison is always true, so every result is kept.
                    if (itemForGroup != null)
                    {
                        currentGroup.Add(itemForGroup);
                    }
                }
            }

            // An empty input yields nothing; otherwise the still open last range is emitted here.
            if (start != null)
            {
                // we want to yield the last range
                yield return RangeInfo.Create(start.Value, current, (currentGroup == null || currentGroup.Count > 0) ? currentGroup : null);
            }
        }

        public static IEnumerable<int> DecompressRanges(this IEnumerable<RangeInfo<int>> ranges)
        {
            // Expands each inclusive range into Stop - Start + 1 values, e.g. 5-7 gives 5, 6, 7; a
            // range with Stop below Start makes Enumerable.Range throw ArgumentOutOfRangeException
            // while the result is enumerated.
            return ranges.SelectMany(r => Enumerable.Range(r.Start, (r.Stop - r.Start + 1)), (r, i) => i);
        }

        public static IEnumerable<long> DecompressRanges(this IEnumerable<RangeInfo<long>> ranges)
        {
            // Uses the local long Range because Enumerable.Range only takes int; here a range with
            // Stop below Start yields nothing.
            return ranges.SelectMany(r => Range(r.Start, (r.Stop - r.Start + 1)), (r, i) => i);
        }

        /// <summary>
        /// Yields count values starting at start, e.g. (5, 3) gives 5, 6, 7; a count of zero or
        /// less yields nothing.
        /// </summary>
        public static IEnumerable<long> Range(long start, long count)
        {
            long end = start + count;
            for (long i = start; i < end; i++)
            {
                yield return i;
            }
        }

        [CanBeNull]
        public static IEnumerable<RangeInfo<int>> GetMissing(this IEnumerable<RangeInfo<int>> ranges)
        {
            // Yields the gap between each pair of neighbouring ranges, from the previous Stop + 1
            // to the current Start - 1; ranges 1-3 and 7-9 give 4-6. Ranges must be sorted, and
            // touching ranges such as 1-3 and 4-5 give 4-3, with Start above Stop.
            RangeInfo<int> last = null;
            foreach (RangeInfo<int> current in ranges)
            {
                if (last != null)
                {
                    yield return RangeInfo.Create(last.Stop + 1, current.Start - 1);
                }
                last = current;
            }
        }

        [CanBeNull]
        public static IEnumerable<RangeInfo<long>> GetMissing(this IEnumerable<RangeInfo<long>> ranges) // copy/paste: I do not remember C# generics or extension method constraints ...
        {
            // Same gap logic as the int overload, applied to long ranges.
            RangeInfo<long> last = null;
            foreach (RangeInfo<long> current in ranges)
            {
                if (last != null)
                {
                    yield return RangeInfo.Create(last.Stop + 1, current.Start - 1);
                }
                last = current;
            }
        }

        public static IEnumerable<T> WithSeparators<T>(this IEnumerable<T> source, T separator, bool leadingSeparator = false, bool trailingSeparator = false)
        {
            // The same separator instance is inserted into every gap.
            return source.WithSeparators((previous, next) => separator, leadingSeparator, trailingSeparator);
        }

        public static IEnumerable<T> WithSeparators<T>(this IEnumerable<T> source, Func<T> separatorProvider, bool leadingSeparator = false, bool trailingSeparator = false)
        {
            // The Func is called once per gap, so each gap may get a fresh separator object.
            return source.WithSeparators((previous, next) => separatorProvider(), leadingSeparator, trailingSeparator);
        }

        /// <summary>
        /// Inserts a separator between items and optionally before the first and after the last
        /// item. Example: a, b, c with both flags gives S a S b S c S, with the provider called as
        /// (default, a), (a, b), (b, c), (c, default). An empty source yields nothing, not even a
        /// leading or trailing separator.
        /// </summary>
        public static IEnumerable<T> WithSeparators<T>(this IEnumerable<T> source, SeparatorProvider<T> separatorProvider, bool leadingSeparator = false, bool trailingSeparator = false)
        {
            using (IEnumerator<T> enumerator = source.GetEnumerator())
            {
                T last = default(T); // was "object", T shows the actual expected type in dump, not null
                // This flag, not a null test, marks the first item, so null items and value types
                // are handled alike.
                bool first = true;

                while (enumerator.MoveNext())
                {
                    var current = enumerator.Current;
                    // do not use "last == null", because NRE will be thrown, when T null is a valid contect or Is a struct
                    if (!first)
                    {
                        yield return separatorProvider(last, current);
                    }
                    else
                    {
                        first = false;
                        if (leadingSeparator)
                        {
                            // No earlier item exists, so the leading separator receives default(T)
                            // as previous.
                            yield return separatorProvider(last, current);
                        }
                    }
                    yield return current;
                    last = current;
                    current = default(T);
                }
                // The !first test keeps an empty source from producing a lone trailing separator.
                if (trailingSeparator && !first)                // not really perfect for nullable T: mit struct nullable string? x = null; nullable ist struct; string null ist gültig, dann würde der Delegate aber gleich ausgeführt beim Aufruf von WithSeparators, selbst wenn er sonst evtl. erst nach n Schritten gebraucht würde (wenn sich der null-string versteckt)
                {
                    yield return separatorProvider(last, default(T));
                }
            }
        }

        public static IEnumerable<T> WhereNot<T>(this IEnumerable<T> source, Predicate<T> predicate)
        {
            // Evaluated lazily; the predicate is called once per item during enumeration.
            return source.Where(arg => (!predicate(arg)));
        }

        public static void Add<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TValue wrapper)
            where TKey : class
            where TValue : IGenericObjectWrapper<TKey>
        {
            // The wrapper's DataObj becomes the key, so the wrapper is always stored under the
            // object it wraps.
            dictionary.Add(wrapper.DataObj, wrapper);
        }

        public static IEnumerable<TValue> YieldAllMatches<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<TKey> keySource)
        {
            // Forwards with the roles swapped, so the keys are enumerated and looked up in
            // dictionary.
            return keySource.YieldAllMatches(dictionary);
        }

        public static IEnumerable<TValue> YieldAllMatches<TKey, TValue>(this IEnumerable<TKey> source, IDictionary<TKey, TValue> dictionary)
        {
            // Results follow the key order; missing keys are skipped silently and a repeated key
            // yields its value each time.
            foreach (TKey key in source)
            {
                TValue value;
                if (dictionary.TryGetValue(key, out value))
                {
                    yield return value;
                }
            }
        }

        public static IEnumerable<KeyValuePair<TKey, TValue>> YieldAllMatchingEntries<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<TKey> keySource)
        {
            // Like YieldAllMatches, but each hit is returned with its key, so callers can tell
            // which keys matched.
            foreach (TKey key in keySource)
            {
                TValue value;
                if (dictionary.TryGetValue(key, out value))
                {
                    yield return new KeyValuePair<TKey, TValue>(key, value);
                }
            }
        }

        public static IEnumerable<T> NonNull<T>(this IEnumerable<T> source) where T : class
        {
            return source.Where(x => x != null);
        }

        public static IEnumerable<T?> NonNull<T>(this IEnumerable<T?> source) where T : struct
        {
            return source.Where(x => x.HasValue);
        }

        /// <summary>
        /// When the receiver's static type is IList&lt;T&gt;, this overload is chosen over
        /// Enumerable.Skip and reads by index from skip onward; a skip past Count yields nothing,
        /// and a negative skip makes the first index access fail.
        /// </summary>
        public static IEnumerable<T> Skip<T>(this IList<T> source, int skip)
        {
            for (int i = skip; i < source.Count; i++)
            {
                yield return source[i];
            }
        }

        /// <summary>
        /// Same index walk for arrays; a negative skip throws IndexOutOfRangeException on the first
        /// element read.
        /// </summary>
        public static IEnumerable<T> Skip<T>(this T[] source, int skip)
        {
            for (int i = skip; i < source.Length; i++)
            {
                yield return source[i];
            }
        }

        /// <summary>
        /// Adapts a predicate and a hash function to IEqualityComparer&lt;T&gt;. Hash-based
        /// operators compare hashes first and call the predicate only on a hash match, so items the
        /// predicate calls equal must get equal hashes.
        /// </summary>
        private sealed class FuncBasedEqualityComparer<T> : IEqualityComparer<T>
        {
            private readonly Func<T, T, bool> boolComparer;
            private readonly Func<T, int> hashGenerator;

            public FuncBasedEqualityComparer(Func<T, T, bool> boolComparer, Func<T, int> hashGenerator)
            {
                this.boolComparer = boolComparer;
                this.hashGenerator = hashGenerator;
            }

            /// <summary>
            /// A constant 0 hash agrees with any predicate, at the cost of every lookup being
            /// compared against all stored items.
            /// </summary>
            public FuncBasedEqualityComparer(Func<T, T, bool> boolComparer)
                : this(boolComparer, x => 0)
            {
            }

            public bool Equals(T x, T y)
            {
                return this.boolComparer(x, y);
            }

            public int GetHashCode(T obj)
            {
                // Nulls get hash 0 without calling hashGenerator, but Equals still passes nulls to
                // the predicate, so the predicate must accept them.
                if (obj == null)
                {
                    return 0;
                }
                return this.hashGenerator(obj); // c# 4.0, delegate-object differences
            }
        }

        [Obsolete(ObsoleteWarning, false)]
        public static IEnumerable<T> Union<T>(this IEnumerable<T> source, IEnumerable<T> second, Func<T, T, bool> comparer)
        {
            // Enumerable.Union is lazy and keeps the first occurrence of each equal item, with the
            // items of source before those of second.
            return source.Union(second, new FuncBasedEqualityComparer<T>(comparer));
        }

        public static IEnumerable<T> Union<T>(this IEnumerable<T> source, IEnumerable<T> second, Func<T, T, bool> comparer, Func<T, int> hashGenerator)
        {
            // Uses the caller's hash, so the items are spread over buckets and the predicate runs
            // only on hash matches.
            return source.Union(second, new FuncBasedEqualityComparer<T>(comparer, hashGenerator));
        }

        [Obsolete(ObsoleteWarning, false)]
        public static bool Contains<T>(this IEnumerable<T> source, T value, Func<T, T, bool> comparer)
        {
            // Stops at the first item the predicate matches with value.
            return source.Contains(value, new FuncBasedEqualityComparer<T>(comparer));
        }

        public static bool Contains<T>(this IEnumerable<T> source, T value, Func<T, T, bool> comparer, Func<T, int> hashGenerator)
        {
            return source.Contains(value, new FuncBasedEqualityComparer<T>(comparer, hashGenerator));
        }

        [Obsolete(ObsoleteWarning, false)]
        public static IEnumerable<T> Distinct<T>(this IEnumerable<T> source, Func<T, T, bool> comparer)
        {
            return source.Distinct(new FuncBasedEqualityComparer<T>(comparer));
        }

        public static IEnumerable<T> Distinct<T>(this IEnumerable<T> source, Func<T, T, bool> comparer, Func<T, int> hashGenerator)
        {
            // Keeps the first of each group of equal items in source order.
            return source.Distinct(new FuncBasedEqualityComparer<T>(comparer, hashGenerator));
        }

        /// <summary>
        /// source is only there to let the compiler infer T, including anonymous types, and is
        /// never enumerated.
        /// </summary>
        public static IEqualityComparer<T> CreateComparer<T>(this IEnumerable<T> source, Func<T, T, bool> boolComparer, Func<T, int> hashGenerator)
        {
            return new FuncBasedEqualityComparer<T>(boolComparer, hashGenerator);
        }

        [Obsolete(ObsoleteWarning, false)]
        public static IEqualityComparer<T> CreateComparer<T>(this IEnumerable<T> source, Func<T, T, bool> boolComparer)
        {
            // Builds the constant-zero-hash comparer; source again only fixes T.
            return new FuncBasedEqualityComparer<T>(boolComparer);
        }

        [Obsolete("sollte sich mit .NET4 (Kovarianz) erledigt haben", true)]
        public static IEnumerable<TBase> SafeDownCast<T, TBase>(this IEnumerable<T> source) where T : TBase
        {
            // Yields each item typed as TBase; the where constraint makes the conversion implicit.
            foreach (T item in source)
            {
                yield return item;
            }
        }

        [Obsolete("sollte sich mit .NET4 (Kovarianz) erledigt haben", true)]
        public static IEnumerable<TBase> SafeDownCast<T, TBase>(this IEnumerable<T> source, [CanBeNull] IEnumerable<TBase> targetSample) where T : TBase
        {
            // targetSample is only used to infer TBase and is never read.
            foreach (T item in source)
            {
                yield return item;
            }
        }

        /// <summary>
        /// Runs the action on each item as it is pulled and before it is handed out, so nothing
        /// runs until enumeration, it runs again on every enumeration, and stopping early skips the
        /// remaining items.
        /// </summary>
        public static IEnumerable<T> LazyForEach<T>(
            this IEnumerable<T> source,
            Action<T> codePerItem)
        {
            using (IEnumerator<T> enumer = source.GetEnumerator())
            {
                while (enumer.MoveNext())
                {
                    T item = enumer.Current;
                    codePerItem(item);
                    yield return item;
                }
            }
        }

        public static IEnumerable<T> GetRecursive<T>(this T source, Func<T, IEnumerable<T>> subSelector, bool immediateLevelEnterMode, ExceptionHandler<T> subEnumeratorExceptionHandler = null)
        {
            // Wraps the single root in an array so the root itself is the first item yielded.
            return new[] { source }.GetRecursive(subSelector, immediateLevelEnterMode, subEnumeratorExceptionHandler: subEnumeratorExceptionHandler);
        }

        /// <summary>
        /// Walks a tree with a linked list as the work list: each item's children are inserted,
        /// then the item is yielded and removed. With immediateLevelEnterMode true the children go
        /// directly after their parent (depth-first); with false they go to the end
        /// (breadth-first). Example: R with children A (child A1) and B gives R, A, A1, B in the
        /// first mode and R, A, B, A1 in the second. Items already visited are not tracked, so
        /// subSelector must never lead back to an ancestor, or the walk does not end.
        /// </summary>
        public static IEnumerable<T> GetRecursive<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> subSelector, bool immediateLevelEnterMode = false, ExceptionHandler<T> subEnumeratorExceptionHandler = null)
        {
            // Copies all roots when enumeration starts, so the source is read once and in full.
            var candidates = new LinkedList<T>(source);

            try
            {
                for (LinkedListNode<T> currentCandidate = candidates.First; currentCandidate != null; )
                {
                    // A null result means the item has no children; subSelector runs before the
                    // item is yielded.
                    IEnumerable<T> currentSubElements = subSelector(currentCandidate.Value);
                    if (currentSubElements != null)
                    {
                        // Tracks the last child inserted, so siblings keep their order directly
                        // after the parent.
                        LinkedListNode<T> currentNode = currentCandidate;
                        Exception caughtEx;
                        using (var enumer = currentSubElements.GetEnumerator())
                        {
                            // TryMoveNext turns a throwing MoveNext into false, so the children
                            // read before the failure stay queued.
                            while (enumer.TryMoveNext(out caughtEx))
                            {
                                if (immediateLevelEnterMode)
                                {
                                    currentNode = candidates.AddAfter(currentNode, enumer.Current);
                                }
                                else
                                {
                                    candidates.AddLast(enumer.Current);
                                }
                            }
                            if (caughtEx != null)
                            {
                                bool handled;
                                if (subEnumeratorExceptionHandler != null)
                                {
                                    subEnumeratorExceptionHandler(currentCandidate.Value, caughtEx, out handled);
                                }
                                else
                                {
                                    handled = false;
                                }
                                if (!handled)
                                {
                                    // The original exception is kept as the inner exception;
                                    // pending items are still released by the finally below.
                                    throw new Exception("Iterator-MoveNext failed and was not handled by subEnumeratorExceptionHandler!", caughtEx);
                                }
                            }
                        }
                    }
                    // The parent is yielded only after its children are queued, so subSelector has
                    // already run on an item before the consumer sees it.
                    yield return currentCandidate.Value;
                    var nextCandidate = currentCandidate.Next;
                    // Removing the visited node keeps the list holding only pending items, and
                    // Next is read first because a removed node has no Next.
                    candidates.Remove(currentCandidate);
                    currentCandidate = nextCandidate;
                }
            }
            finally
            {
                // Runs when the consumer stops early, releasing the pending items at once.
                candidates.Clear();
            }
        }

        /// <summary>
        /// Groups runs of consecutive items with equal keys, unlike GroupBy, so a key can appear in
        /// several groups. Example: keys A, A, B, A give (A: items 1 and 2), (B: item 3), (A: item
        /// 4). Keys are compared with EqualityComparer&lt;TKey&gt;.Default.
        /// </summary>
        public static IEnumerable<ListBasedGrouping<TKey, TCol>> GroupBySequentialOccurrence<TCol, TKey>(this IEnumerable<TCol> source, Func<TCol, TKey> keySelector)
        {
            var keyComparer = EqualityComparer<TKey>.Default;
            TCol last;
            TKey lastKey = default(TKey);
            LinkedList<TCol> currentGroup = null;
            foreach (var s in source)
            {
                last = s;
                TKey currentKey = keySelector(last);
                // A null currentGroup forces the first item into a new group even if its key
                // equals default(TKey).
                if ((currentGroup != null) && keyComparer.Equals(currentKey, lastKey))
                {
                    // same
                }
                else
                {
                    // nicht dasselbe
                    if ((currentGroup != null) && (currentGroup.Count > 0))
                    {
                        yield return new ListBasedGrouping<TKey, TCol>(lastKey, currentGroup);
                    }
                    // The key of the run's first item names the whole group.
                    lastKey = currentKey;
                    currentGroup = new LinkedList<TCol>();
                }
                currentGroup.AddLast(last);
                last = default(TCol);
                currentKey = default(TKey);
            }
            // Emits the last run; an empty source yields no groups.
            if ((currentGroup != null) && (currentGroup.Count > 0))
            {
                yield return new ListBasedGrouping<TKey, TCol>(lastKey, currentGroup);
            }
        }

        /// <summary>
        /// Skips items that equal the item returned before.
        /// </summary>
        /// <param name="source">The source.</param>
        public static IEnumerable<T> SkipRepeatingItems<T>(this IEnumerable<T> source) where T : IEquatable<T>
        {
            // Removes only consecutive repeats, comparing each item with the last one emitted; 1,
            // 1, 2, 1 gives 1, 2, 1. For a reference type T, a null item after the first position
            // throws NullReferenceException, since Equals is called on it.
            bool first = true;
            T last = default(T);
            foreach (T item in source)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    if (item.Equals(last))
                    {
                        continue;
                    }
                }
                last = item;
                yield return item;
            }
        }

        /// <summary>
        /// Moves the item.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TSort"></typeparam>
        /// <param name="items">The items.</param>
        /// <param name="currentItem">The current item.</param>
        /// <param name="valueSelector">The value selector.</param>
        /// <param name="valueWriter">The value setter.</param>
        /// <param name="valueIncrementor">The value incrementor.</param>
        /// <remarks>
        /// best used for db-entities
        /// </remarks>
        public static void MoveItem<T, TSort>([NotNull] this IEnumerable<T> items, [NotNull] T currentItem, Func<T, TSort> valueSelector, Action<T, TSort> valueWriter, Func<TSort, TSort> valueIncrementor)
            where T : class
            where TSort : IEquatable<TSort>
        {
            // Swaps the sort value of currentItem with that of the item whose value equals
            // valueIncrementor(current value). Example: current value 3 with an increment of +1:
            // the item at 4 gets 3 and currentItem gets 4; an incrementor of -1 moves the item the
            // other way.
            if (currentItem == null)
            {
                throw new ArgumentNullException("currentItem");
            }
            TSort currentSort = valueSelector(currentItem);
            TSort newSort = valueIncrementor(currentSort);

            // Single scans all items and throws InvalidOperationException if none or more than one
            // has the target value, before anything is written; null entries are skipped.
            T nextItem = items.Single(i => (i != null) && valueSelector(i).Equals(newSort));

            valueWriter(nextItem, currentSort);
            valueWriter(currentItem, newSort);
        }

        [NotNull]
        public static List<T> CreateNewListBySample<T>([CanBeNull] this T sample)
        {
            // sample is not read; it only lets the compiler infer T, for example for anonymous
            // types.
            return new List<T>();
        }

        [NotNull]
        public static List<T> CreateNewListBySample<T>(this T sample, bool includeSample)
        {
            // With includeSample the new list starts with the sample as its only item.
            return includeSample ? new List<T> { sample } : new List<T>();
        }

        public static TSample CastBySample<TSample>(this object source, TSample sample)
        {
            // sample only fixes TSample; a mismatched object throws InvalidCastException.
            return (TSample)source;
        }

        public static int JustExecute<T>([InstantHandle] this IQueryable<T> source)
        {
            // A default CancellationToken can never be cancelled, so the query always runs to its
            // end.
            return source.JustExecute(new CancellationToken());
        }

        public static int JustExecute<T>(this IQueryable<T> source, CancellationToken cancelToken)
        {
            // The null callback short-circuits the modulo test below, so the 0 interval never
            // divides.
            return JustExecute(source, cancelToken, 0, null);
        }

        /// <summary>
        /// Runs the query to the end, discarding the items and returning their number. The callback
        /// fires before each count step, so with callbackMod 100 it receives 0, 100, 200; unlike
        /// AsCancellable, it receives the count before the increment. On cancellation the current
        /// item is already counted, and no exception is raised.
        /// </summary>
        public static int JustExecute<T>(this IQueryable<T> source, CancellationToken cancelToken, int callbackMod, Action<int> callback)
        {
            int result = 0;
            using (IEnumerator<T> enumerator = source.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    if (callback != null && (result % callbackMod == 0))
                    {
                        callback(result);
                    }
                    result++;

                    if (cancelToken.IsCancellationRequested)
                    {
                        break;
                    }
                }
            }
            return result;
        }

        public static IEnumerable<T> GetSelected<T>(this IEnumerable<IGenericSelectableObject<T>> source)
        {
            // Reads Selected when enumerated, so later selection changes show up in the next
            // enumeration.
            return source.Where(x => x.Selected).Select(x => x.Data);
        }

        public static IEnumerable<T> GetAllMembers<T>(this IEnumerable<IGenericSelectableObject<T>> source)
        {
            return source.Select(x => x.Data);
        }

        [CanBeNull]
        public static IEnumerable<T> EmptyIfNull<T>([CanBeNull] this IEnumerable<T> source)
        {
            // Lets callers enumerate a possibly null sequence without a separate null check.
            return source ?? Enumerable.Empty<T>();
        }

        [CanBeNull]
        public static T[] EmptyIfNull<T>([CanBeNull] this T[] source)
        {
            // Creates a new empty array on every null call.
            return source ?? new T[0];
        }

        public static T DefaultPseudoMember<T>(this IEnumerable<T> source)
        {
            // Never enumerates source; it only yields a typed default(T) for inference with
            // anonymous element types.
            return default(T);
        }

        public static IEnumerable<T> OrderBySelf<T>([NotNull] this IEnumerable<T> source)
        {
            // Identity key with the default comparer; items without a usable comparer throw once
            // sorting runs.
            return source.OrderBy(Func.PassThrough<T>);
        }

        [NotNull]
        public static IQueryable<T> OrderBySelf<T>([NotNull] this IQueryable<T> source)
        {
            // Written as a lambda so it becomes an expression tree a query provider can translate;
            // a method group such as Func.PassThrough cannot be converted to an Expression.
            return source.OrderBy(x => x);
        }

        [NotNull]
        public static IQueryable<GroupCount<TKey>> OrderByKey<TKey>([NotNull] this IQueryable<GroupCount<TKey>> source)
        {
            return source.OrderBy(g => g.Key);
        }

        [NotNull]
        public static IQueryable<GroupCount<TKey>> OrderByCount<TKey>([NotNull] this IQueryable<GroupCount<TKey>> source)
        {
            return source.OrderBy(g => g.Count);
        }

        [NotNull]
        public static IEnumerable<IGrouping<TKey, TElement>> OrderByGroupKey<TKey, TElement>([NotNull] this IEnumerable<IGrouping<TKey, TElement>> source)
        {
            return source.OrderBy(g => g.Key);
        }

        [NotNull]
        public static IQueryable<IGrouping<TKey, TElement>> OrderByGroupKey<TKey, TElement>([NotNull] this IQueryable<IGrouping<TKey, TElement>> source)
        {
            return source.OrderBy(g => g.Key);
        }

        [NotNull]
        public static IEnumerable<T> SelectMany<T>([NotNull] this IEnumerable<IEnumerable<T>> source)
        {
            return source.SelectMany(g => g);
        }

        /// <summary>
        /// The first complete enumeration fills the cache; later ones read the stored array instead
        /// of the source.
        /// </summary>
        public static IEnumerable<T> CacheOnFirstUse<T>([NotNull] this IEnumerable<T> source)
        {
            return new CachingEnumerable<T, LinkedList<T>>(source);
        }

        public static IEnumerable<T> ConcatItem<T>(this IEnumerable<T> source, T item, bool skipNullItem = true)
        {
            // With skipNullItem the source itself is returned for a null item; for a non-nullable
            // value type item == null is false, so the item is always appended.
            if (skipNullItem && item == null)
            {
                return source;
            }
            return source.Concat(Enumerable.Repeat(item, 1));
        }

        public static IEnumerable<T> AsAsyncPreloaded<T>(this IEnumerable<T> source)
        {
            // Uses the identity converter and no bounding check, so the feeder may run ahead
            // without limit.
            return source.AsAsyncPreloaded<T, T>(SameTypeConverter<T>);
        }

        public static IEnumerable<TOut> AsAsyncPreloaded<TIn, TOut>(this IEnumerable<TIn> source, Func<TIn, TOut> converter)
        {
            return source.AsAsyncPreloaded(converter, null);
        }

        /// <summary>
        /// Converts on the feeder task and bounds the queue as the maxAhead overload does: the
        /// feeder waits while boundedCapacity items are queued, and a capacity below 1 throws
        /// ArgumentOutOfRangeException when enumeration starts.
        /// </summary>
        public static IEnumerable<TOut> AsAsyncPreloaded<TIn, TOut>(this IEnumerable<TIn> source, Func<TIn, TOut> converter, int boundedCapacity)
        {
            return source.Select(converter).AsAsyncPreloaded(boundedCapacity);
        }

        /// <summary>
        /// Here the bound comes from the BlockingCollection itself: once maxAhead items are
        /// waiting, the feeder's Add blocks until the consumer takes one. A maxAhead below 1 throws
        /// ArgumentOutOfRangeException from the BlockingCollection constructor when enumeration
        /// starts.
        /// </summary>
        public static IEnumerable<T> AsAsyncPreloaded<T>(this IEnumerable<T> source, int maxAhead)
        {
            var queue = new BlockingCollection<T>(maxAhead);
            try
            {
                var cancelToken = new CancellationTokenSource();

                // Each enumeration starts its own feeder task and queue, so the source is read
                // again per enumeration.
                Task task = Task.Factory.StartNew(new AsyncFeeder<T, T>(source, queue, SameTypeConverter, null, cancelToken.Token).FillQueue, cancelToken.Token);

                try
                {
                    bool isDrained = false;
                    try
                    {
                        // Ends when the feeder has called CompleteAdding and the queue is empty;
                        // the token also lets cancellation end the wait.
                        foreach (var item in queue.GetConsumingEnumerable(cancelToken.Token))
                        {
                            yield return item;
                        }
                        // Set only after all items were consumed; any other way out of the loop,
                        // such as an early break or an exception, cancels the feeder below.
                        isDrained = true;
                    }
                    finally
                    {
                        if (!isDrained)
                        {
                            // Cancelling releases a feeder blocked in Add, since that Add takes
                            // the same token.
                            cancelToken.Cancel();
                        }
                        // The feeder must be finished before the leftover items are read and the
                        // queue is disposed; exceptions thrown in the feeder surface here.
                        task.Wait();
                        foreach (var item in queue)
                        {
                            // A foreach variable cannot be passed by ref, so each leftover item is
                            // copied into a local before going to DisposableHelpers.
                            T leftover = item;
                            DisposableHelpers.DisposeIfDisposableAndSetNull(ref leftover);
                        }
                    }
                }
                finally
                {
                    task.Dispose();
                }
            }
            finally
            {
                // Disposed last, after the feeder has stopped writing into it.
                queue.Dispose();
            }
        }

        /// <summary>
        /// Turns absolute values into differences from the previous value, the first one taken from
        /// startValue. Example: 10, 13, 20 with start 0 gives 10, 3, 7, or 3, 7 when skipFirst is
        /// set.
        /// </summary>
        public static IEnumerable<int> AbsoluteToRelative(this IEnumerable<int> source, int startValue, bool skipFirst)
        {
            int last = startValue;
            bool first = true;
            foreach (int i in source)
            {
                if (!(first && skipFirst))
                {
                    yield return i - last;
                }

                last = i;
                first = false;
            }
        }

        /// <summary>
        /// Running sum of the relative values starting from startValue, which itself is not
        /// emitted. Example: start 100 with deltas 5 and -2 gives (105, a), (103, b). A decimal sum
        /// out of range throws OverflowException.
        /// </summary>
        public static IEnumerable<KeyValuePair<decimal, T>> RelativeToAbsolute<T>(this IEnumerable<T> source, decimal startValue, Func<T, decimal> relativeValueSelector)
        {
            decimal currentValue = startValue;
            foreach (var item in source)
            {
                currentValue += relativeValueSelector(item);
                yield return new KeyValuePair<decimal, T>(currentValue, item);
            }
        }

        /// <summary>
        /// The same running sum in int, paired with the item that added each step.
        /// </summary>
        public static IEnumerable<KeyValuePair<int, T>> RelativeToAbsolute<T>(this IEnumerable<T> source, int startValue, Func<T, int> relativeValueSelector)
        {
            int currentValue = startValue;
            foreach (T item in source)
            {
                currentValue += relativeValueSelector(item);
                yield return new KeyValuePair<int, T>(currentValue, item);
            }
        }

        public static IEnumerable<LinkedListNode<T>> GetAllNodes<T>(this LinkedList<T> source)
        {
            // Yields nodes rather than values so callers can edit around them; removing the node
            // just yielded ends the walk, since a detached node's Next is null.
            for (LinkedListNode<T> current = source.First; current != null; current = current.Next)
            {
                yield return current;
            }
        }

        /// <summary>
        /// Cuts the sequence into arrays of tupleMemberCount items; a short last array is padded
        /// with default(T), so 5 items with 2 give [a, b], [c, d], [e, default]. As an iterator,
        /// the argument check throws only on the first MoveNext.
        /// </summary>
        public static IEnumerable<T[]> ZipToTuples<T>(this IEnumerable<T> source, int tupleMemberCount)
        {
            if (tupleMemberCount < 1)
            {
                throw new ArgumentException("must be >0", "tupleMemberCount");
            }
            using (IEnumerator<T> enumerator = source.GetEnumerator())
            {
                T[] current = null;
                int membersPosition = 0;

                while (enumerator.MoveNext())
                {
                    var newMember = enumerator.Current;
                    if (current == null)
                    {
                        current = new T[tupleMemberCount];
                    }
                    current[membersPosition++] = newMember;
                    if (membersPosition >= tupleMemberCount)
                    {
                        yield return current;
                        current = null;
                        membersPosition = 0;
                    }
                }
                if (current != null)
                {
                    yield return current;
                }
            }
        }

        public static IEnumerable<KeyValuePair<T, T>> ZipToKeyValues<T>(this IEnumerable<T> source)
        {
            // For an odd number of items the last pair gets default(T) as its value.
            return source.ZipToTuples(2).Select(tuple => new KeyValuePair<T, T>(tuple[0], tuple[1]));
        }

        #region queryable related

        public static IQueryable<GroupCount<TKey>> GetGroupCount<TSource, TKey>(this IQueryable<TSource> source, Expression<Func<TSource, TKey>> keySelector)
        {
            // GroupBy followed by Count stays an expression, so a query provider can run it as one
            // grouped count query.
            return source.GroupBy(keySelector).Select(g => new GroupCount<TKey> { Key = g.Key, Count = g.Count() });
        }

        public static IQueryable<GroupCount<TKey>> GetGroupCount<TSource, TKey>(this IQueryable<IGrouping<TKey, TSource>> source)
        {
            // Counts groups that were already formed, still as a translatable projection.
            return source.Select(g => new GroupCount<TKey> { Key = g.Key, Count = g.Count() });
        }

        public static IEnumerable<GroupCount<TKey>> GetGroupCount<TSource, TKey>(this IEnumerable<IGrouping<TKey, TSource>> source)
        {
            // In-memory version; Count() enumerates each group.
            return source.Select(g => new GroupCount<TKey> { Key = g.Key, Count = g.Count() });
        }

        #endregion
        #region class-hierarchy related

        /// <summary>
        /// Uses the runtime types of the non-null items, not the static T; a null source or one
        /// holding only nulls gives object.
        /// </summary>
        public static Type GetCommonBaseClass<T>([CanBeNull, InstantHandle] this IEnumerable<T> source)
        {
            return source == null ? typeof(object) : GetCommonBaseClass(source.Where(x => x != null).Select(x => x.GetType()));
        }

        [NotNull]
        public static Type GetCommonBaseClass(params Type[] types)
        {
            // The cast chooses the IEnumerable<Type> overload instead of calling this one again.
            return GetCommonBaseClass((IEnumerable<Type>)types);
        }

        [NotNull]
        public static Type GetCommonBaseClass([CanBeNull, InstantHandle] IEnumerable<Type> types)
        {
            if (types == null)
            {
                return typeof(object);
            }
            // Copied to an array so a lazy types sequence is enumerated only once.
            Type[] array = types.ToArray();
            if (array.Length == 0)
            {
                return typeof(object);
            }
            // Starts from the first type and for each further type moves current up its BaseType
            // chain until it accepts that type. Example: Derived1 and Derived2, both deriving from
            // Base, give Base; when a later type is already a base of current, current jumps to it
            // directly.
            Type current = array[0];
            for (int i = 1; i < array.Length; i++)
            {
                if (array[i].IsAssignableFrom(current))
                {
                    current = array[i];
                    continue;
                }
                while (!current.IsAssignableFrom(array[i]))
                {
                    current = current.BaseType;
                }
            }
            return current;
        }

        #endregion

        /// <summary>
        /// Turns a throwing MoveNext into false plus the exception, so the end of the sequence and
        /// a failure differ only in whether exception is null; GetRecursive uses this to continue
        /// after a handled failure.
        /// </summary>
        public static bool TryMoveNext<T>(this IEnumerator<T> enumerator, [CanBeNull] out Exception exception)
        {
            bool result;
            try
            {
                result = enumerator.MoveNext();
                exception = null;
            }
            catch (Exception ex)
            {
                result = false;
                exception = ex;
            }
            return result;
        }

        #region unwrapping

        private static class Unwrapper<T> where T : class
        {
            /// <summary>
            /// A static method on a generic class can be passed to Select as a method group, so
            /// UnWrap does not need a lambda.
            /// </summary>
            public static T Unwrap([NotNull] IGenericObjectWrapper<T> wrapped)
            {
                return wrapped.DataObj;
            }
        }

        public static IEnumerable<T> UnWrap<T>([NotNull] this IEnumerable<IGenericObjectWrapper<T>> source) where T : class
        {
            return source.Select(Unwrapper<T>.Unwrap);
        }

        #endregion

        #region exotic enumerator extensions

        /// <summary>
        /// Identity converter for the AsAsyncPreloaded overloads that do not change item types.
        /// </summary>
        private static T SameTypeConverter<T>(T input)
        {
            return input;
        }

        /// <summary>
        /// Asynchronoulsy converts <paramref name="source" />-items-stream to lazily-retrievable async-MediaStream.
        /// </summary>
        /// <typeparam name="TIn">The type of the in.</typeparam>
        /// <typeparam name="TOut">The type of the out.</typeparam>
        /// <param name="source">The source.</param>
        /// <param name="converter">The converter.</param>
        /// <param name="boundingCheck">The bounding check.</param>
        [NotNull]
        public static IEnumerable<TOut> AsAsyncPreloaded<TIn, TOut>(
            [NotNull] this IEnumerable<TIn> source,
            [NotNull] Func<TIn, TOut> converter,
            [CanBeNull] IBoundingCheck<TIn, TOut> boundingCheck)
        {
            // The queue is unbounded, so only boundingCheck limits the feeder: an item it rejects
            // is skipped and never queued, not held back. The cleanup below works as in the
            // maxAhead overload: cancel on an early exit, wait for the feeder, pass on leftovers,
            // then dispose.
            var queue = new BlockingCollection<TOut>();
            try
            {
                var cancelToken = new CancellationTokenSource();

                Task task = Task.Factory.StartNew(new AsyncFeeder<TIn, TOut>(source, queue, converter, boundingCheck, cancelToken.Token).FillQueue, cancelToken.Token);

                try
                {
                    bool isDrained = false;
                    try
                    {
                        // No token is passed here, so the loop ends only when the feeder calls
                        // CompleteAdding.
                        foreach (var item in queue.GetConsumingEnumerable())
                        {
                            if (boundingCheck != null)
                            {
                                boundingCheck.NotifyRemoved(item);
                            }
                            yield return item;
                        }
                        // Set only after the whole queue was drained; an early exit leaves it
                        // false and cancels the feeder.
                        isDrained = true;
                    }
                    finally
                    {
                        if (!isDrained)
                        {
                            cancelToken.Cancel();
                        }
                        // Waits for the feeder before the leftovers are read and the queue is
                        // disposed; feeder exceptions are rethrown here.
                        task.Wait();
                        foreach (TOut item in queue)
                        {
                            TOut leftover = item;
                            DisposableHelpers.DisposeIfDisposableAndSetNull(ref leftover);
                        }
                    }
                }
                finally
                {
                    // The task is disposed only after Wait has returned.
                    task.Dispose();
                }
            }
            finally
            {
                queue.Dispose();
            }
        }

        /// <summary>
        /// Holds everything the background task needs, so FillQueue can be started as a
        /// parameterless method on the task.
        /// </summary>
        private sealed class AsyncFeeder<TIn, TOut>
        {
            private readonly IEnumerable<TIn> source;
            private readonly BlockingCollection<TOut> queue;
            private readonly Func<TIn, TOut> converter;
            private readonly IBoundingCheck<TIn, TOut> boundingCheck;
            private readonly CancellationToken cancelToken;

            public AsyncFeeder(
                [NotNull] IEnumerable<TIn> source,
                [NotNull] BlockingCollection<TOut> queue,
                [NotNull] Func<TIn, TOut> converter,
                [CanBeNull] IBoundingCheck<TIn, TOut> boundingCheck,
                CancellationToken cancelToken)
            {
                this.source = source;
                this.queue = queue;
                this.converter = converter;
                this.boundingCheck = boundingCheck;
                this.cancelToken = cancelToken;
            }

            /// <summary>
            /// Runs on the worker task: it enumerates the source, converts each accepted item and
            /// adds it to the queue, so the source and the converter run on that thread, not the
            /// consumer's. Cancellation is checked before each item, and Add takes the token so a
            /// blocked Add on a bounded queue is released. CompleteAdding in finally ends the
            /// consumer's loop in every case, including when the source or the converter throws.
            /// </summary>
            public void FillQueue()
            {
                try
                {
                    foreach (var item in this.source)
                    {
                        if (this.cancelToken.IsCancellationRequested)
                        {
                            break;
                        }
                        // Without a bounding check every item is converted and queued; a rejected
                        // item is dropped, not retried.
                        if ((this.boundingCheck == null) || this.boundingCheck.CanAdd(item))
                        {
                            TOut converted = this.converter(item);
                            if (this.boundingCheck != null)
                            {
                                this.boundingCheck.NotifyAdded(converted);
                            }
                            this.queue.Add(converted, this.cancelToken);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    this.queue.CompleteAdding();
                }
                finally
                {
                    this.queue.CompleteAdding();
                }
            }
        }

        /// <summary>
        /// The first enumeration that runs to its end stores all items in an array, and later
        /// enumerations read that array. Enumerations started before that each read the source
        /// again, and one abandoned early caches nothing.
        /// </summary>
        private sealed class CachingEnumerable<T, TCol> : IEnumerable<T> where TCol : ICollection<T>, new()
        {
            private IEnumerable<T> source;
            private IEnumerable<T> cache;

            public CachingEnumerable(IEnumerable<T> source)
            {
                this.source = source;
            }

            public IEnumerator<T> GetEnumerator()
            {
                if (this.cache != null)
                {
                    // Once cached, the source is no longer touched.
                    return this.cache.GetEnumerator();
                }
                return this.IterateAndCache().GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }

            private IEnumerable<T> IterateAndCache()
            {
                // TCol collects the items of this pass; it becomes the cache only if the pass
                // completes.
                var result = new TCol();
                bool cacheOnThisEnumeration = false;
                try
                {
                    using (IEnumerator<T> iterator = this.source.GetEnumerator())
                    {
                        while (iterator.MoveNext())
                        {
                            T current = iterator.Current;
                            // The item is handed out before it is stored; the store only matters
                            // if the enumeration goes on to the end.
                            yield return current;
                            result.Add(current);
                        }
                    }
                    // Reached only after MoveNext has returned false, never on an early break.
                    cacheOnThisEnumeration = true;
                }
                finally
                {
                    if (cacheOnThisEnumeration)
                    {
                        // Copied into an array so later enumerations share one fixed snapshot;
                        // clearing source drops the reference to it.
                        this.cache = result.ToArray();
                        this.source = null;
                    }
                }
            }
        }

        #endregion
    }
}
#pragma warning restore
