/*
 * Hands out unused slot numbers for images and thumbnails and takes freed ones back. A background
 * task started in the constructor reads the used image and thumbnail slot numbers in sorted order.
 * It merges them into used ranges, turns the gaps into free ranges and feeds those through a
 * blocking collection, and the caller side expands them into single numbers on demand. Slots are
 * grouped into pages of 4096, each page belonging to one kind, and numbers that land on the other
 * kind's page are parked in that kind's cache. A page whose every slot has been given back becomes
 * an empty page that either kind can claim.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolriNix.Common;
using SolriNix.Public.Basics;
using SolriNix.Public.Basics.Helpers;
using SolriNix.Public.Basics.Helpers.Extensions;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using JetBrains.Annotations;
using NLog;
using SolriNix.EF.Tools46;

namespace SolriNix.DoublePics.LogicalModel.ScanProcess
{
  /// <remarks>Also known as <i>Gap-List(SlotDistribution.Tracker_Test2.allocator)</i></remarks>
  public sealed class FreeSlotNumberProvider : IDisposable
  {
    /// <summary>
    /// Page size: slot 8195 lies on page 8195 / 4096 = 2, which spans slots 8192..12287.
    /// </summary>
    private const int SlotsPerPage = 4096;
    /// <summary>
    /// Upper end of the open final free range; that range is left out of the reusable-slot count.
    /// </summary>
    private const long HighestSlotNumber = long.MaxValue - 1;
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    private readonly object syncObject = new object();
    /// <summary>
    /// Free numbers known to lie on image pages; the smallest is handed out first.
    /// </summary>
    [NotNull] private readonly SortedSet<long> imageSlotCache = new SortedSet<long>();
    [NotNull] private readonly SortedSet<long> thumbSlotCache = new SortedSet<long>();
    /// <summary>
    /// Pages owned by each kind. The background scan fills these as used slots stream past, and
    /// allocation claims pages too, hence the extra locks on these sets.
    /// </summary>
    [NotNull] private readonly HashSet<int> imagePages = new HashSet<int>();
    [NotNull] private readonly HashSet<int> thumbPages = new HashSet<int>();
    /// <summary>
    /// Pages whose every slot was given back; whichever kind runs out of cached slots claims the
    /// lowest one first.
    /// </summary>
    [NotNull] private readonly SortedSet<int> emptyPages = new SortedSet<int>();
    /// <summary>
    /// Lazy stream of single free numbers from the background search; each MoveNext may block until
    /// the next range arrives.
    /// </summary>
    [NotNull] private IEnumerator<long> freeSlotProvider;
    [NotNull] private CancellationTokenSource freeSlotSearchCancellation = new CancellationTokenSource();

    public FreeSlotNumberProvider([NotNull] DoublePicsDbConnection connection)
    {
      freeSlotProvider = SetupFreeSlotNumbersProvider(connection);
    }

    public void Dispose()
    {
      // Cancelling first lets the background search stop at its next per-range check.
      freeSlotSearchCancellation.Cancel();
      imageSlotCache.Clear();
      thumbSlotCache.Clear();
      imagePages.Clear();
      thumbPages.Clear();
      DisposableHelpers.DisposeAndSetNull(ref freeSlotProvider);
      DisposableHelpers.DisposeAndSetNull(ref freeSlotSearchCancellation);
    }

    public long GetNextFreeSlot(SlotNumberSource usage)
    {
      lock (syncObject)
      {
        switch (usage)
        {
          case SlotNumberSource.Image:
            // The two kinds pass their own and the other kind's cache and pages in swapped order,
            // so one routine serves both.
            return GetNextFreeSlot(imageSlotCache, imagePages, thumbSlotCache, thumbPages, SlotNumberSource.Image);
          case SlotNumberSource.Thumb:
            return GetNextFreeSlot(thumbSlotCache, thumbPages, imageSlotCache, imagePages, SlotNumberSource.Thumb);
          default:
            throw new ArgumentOutOfRangeException(nameof(usage));
        }
      }
    }

    public void GiveBackFreeSlot(long slotNumber)
    {
      GiveBackFreeSlots(Enumerable.Repeat(slotNumber, 1));
    }

    public void GiveBackFreeSlots(IEnumerable<long> slotNumbers)
    {
      lock (syncObject)
      {
        lock (imagePages)
        {
          lock (thumbPages)
          {
            foreach (long slotNumber in slotNumbers)
            {
              // A returned number is kept only if its page currently belongs to a kind; numbers on
              // any other page are dropped.
              int pageNumber = PageNumberFromSlot(slotNumber);

              if (imagePages.Contains(pageNumber))
                imageSlotCache.Add(slotNumber);
              else if (thumbPages.Contains(pageNumber))
                thumbSlotCache.Add(slotNumber);
            }

            // A slot number must never be free for both kinds at once; this is checked after every
            // give-back.
            if (imageSlotCache.Overlaps(thumbSlotCache))
              throw new Exception("imageSlotCache and thumbSlotCache share slotnumbers!");

            // A page whose 4096 slots are all cached is wholly unused: it leaves both kind sets,
            // its numbers leave the caches, and it becomes an empty page.
            foreach (var grp in imageSlotCache.Concat(thumbSlotCache).GroupBy(PageNumberFromSlot).Where(g => g.Count() == SlotsPerPage))
            {
              emptyPages.Add(grp.Key);
              imagePages.Remove(grp.Key);
              thumbPages.Remove(grp.Key);

              imageSlotCache.ExceptWith(grp);
              thumbSlotCache.ExceptWith(grp);

              logger.Debug("page #{0} is now empty=unused", grp.Key);
            }
          }
        }
      }
    }

    [NotNull]
    private static IEnumerable<RangeInfo<long>> UsedSlotNumberRangesIterator([NotNull] IEnumerable<long> imageSlots, [NotNull] IEnumerable<long> thumbSlots, CancellationToken cancellationToken)
    {
      // Both inputs must be sorted ascending; merging keeps the order that range compression
      // needs.
      return imageSlots
        .MergeSorted(thumbSlots)
        .AsCancellable(cancellationToken)
        .CompressPreorderedToRanges<long, long, object>(x => x, null, OnDirectSuccessorCheck, 32768);
    }

    private static bool OnDirectSuccessorCheck(long current, long next, [NotNull] List<object> grp)
    {
      // Consecutive numbers share a range: 7 followed by 8 extends it, while 7 followed by 9
      // starts a new one.
      return next == current + 1;
    }

    [NotNull]
    private static IEnumerable<RangeInfo<long>> EnumerateFreeSlotRanges([NotNull] IEnumerable<RangeInfo<long>> usedSlotNumberRanges)
    {
      // Free ranges are the gaps between used ranges: used [3..5] and [9..9] yield [0..2], [6..8]
      // and finally [10..HighestSlotNumber].
      RangeInfo<long> last = null;

      foreach (var current in usedSlotNumberRanges)
      {
        if (last == null)
        {
          // first item...
          if (current.Start > 0)
            yield return RangeInfo.Create(0, current.Start - 1);
        }
        else
        {
          var prev = last.Stop + 1;
          if (current.Start > prev)
            yield return RangeInfo.Create(prev, current.Start - 1);
        }

        last = current;
      }

      // With no used slots at all, the only free range is [0..HighestSlotNumber], so the sequence
      // never ends empty.
      long finalStart = last == null ? 0 : last.Stop + 1;
      yield return RangeInfo.Create(finalStart, HighestSlotNumber);
    }

    private static int PageNumberFromSlot(long slotNumber)
    {
      return (int) (slotNumber / SlotsPerPage);
    }

    /// <returns>[start..stop]</returns>
    private static RangeInfo<long> GetPageRange(int pageNumber)
    {
      // BigMul returns a long product, so the start of a high page is not computed in int
      // arithmetic.
      long start = Math.BigMul(pageNumber, SlotsPerPage);
      return RangeInfo.Create(start, start + SlotsPerPage - 1);
    }

    [NotNull]
    private static IEnumerable<long> TrackPages([NotNull] IEnumerable<long> input, [NotNull] HashSet<int> tracker, SlotNumberSource kind)
    {
      // The input is sorted, so a page's slots arrive in one run; remembering the last page avoids
      // locking the tracker for every slot.
      int lastPage = -1;
      return input.LazyForEach(slot =>
      {
        int page = PageNumberFromSlot(slot);
        if (page == lastPage)
          return;

        lock (tracker)
          tracker.Add(page);
        var range = GetPageRange(page);
        logger.Debug("existing page #{0} [{2}..{3}] is for {1}s", page, kind, range.Start, range.Stop);
        lastPage = page;
      });
    }

    private long GetNextFreeSlot(
      [NotNull] SortedSet<long> ownCache, [NotNull] HashSet<int> ownPages,
      [NotNull] SortedSet<long> otherCache, [NotNull] HashSet<int> otherPages,
      SlotNumberSource kind)
    {
      // Sources are tried in order: the own cache, then the lowest empty page claimed whole, then
      // the background free stream.
      if (ownCache.Count == 0)
      {
        // if we're out of pages, first try to peek an empty one
        if (emptyPages.Count > 0)
        {
          var page = emptyPages.Min;
          var range = GetPageRange(page);

          lock (ownPages)
          {
            emptyPages.Remove(page);
            ownPages.Add(page);
          }
          // The whole page goes into the cache, so the next 4096 requests of this kind are served
          // from it.
          ownCache.UnionWith(range.Decompress());
          logger.Debug("cached empty page #{0} [{2}..{3}] is now of type {1}", page, kind, range.Start, range.Stop);
        }
      }

      if (ownCache.Count > 0)
      {
        var result = ownCache.Min;
        ownCache.Remove(result);
        return result;
      }

      // Loops until a number on a suitable page turns up; rejected numbers are not lost but cached
      // for the other kind.
      while (true)
      {
        var slotNumber = GetNextFreeSlotInternal();
        int pageNumber = PageNumberFromSlot(slotNumber);
        bool slotIsUsedByOtherList;
        lock (otherPages)
          slotIsUsedByOtherList = otherPages.Contains(pageNumber);

        lock (ownPages)
        {
          if (ownPages.Contains(pageNumber))
          {
            // An image request accepts any number on an image page; a thumbnail request accepts
            // one on a thumbnail page only if that page is not also recorded for images.
            if (kind == SlotNumberSource.Image || !slotIsUsedByOtherList) // kind == SlotNumberSource.Thumb
              return slotNumber;
          }
          else if (!slotIsUsedByOtherList)
          {
            // A page owned by neither kind is claimed by the requesting kind together with its
            // first slot.
            ownPages.Add(pageNumber);
            logger.Debug("page #{0} is now of kind {1}", pageNumber, kind);

            return slotNumber;
          }
        }

        // For example, a thumbnail request that draws a number on an image page parks it in the
        // image cache.
        otherCache.Add(slotNumber);
      }
    }

    private long GetNextFreeSlotInternal()
    {
      // May block while waiting for the background task; a stored background error surfaces here
      // when the next range is consumed.
      if (!freeSlotProvider.MoveNext())
        // will never be called, but without if the compiler complains
        throw new InvalidDataException("There are no more available slots (just impossible)!");

      return freeSlotProvider.Current;
    }

    [NotNull]
    private IEnumerator<long> SetupFreeSlotNumbersProvider(DoublePicsDbConnection connection)
    {
      // The search runs on its own thread, so it uses a cloned connection and its own context,
      // which is disposed when the search ends.
      var connectionClone = connection.CloneForUseInOtherThread();
      var freeSlotRanges = new BlockingCollection<RangeInfo<long>>();
      Exception error = null;

      var cancelToken = freeSlotSearchCancellation.Token;
      Task.Factory.StartNew(() =>
      {
        using (var client = new DoublePicsEntities(connectionClone, true))
        {
          // Both queries are ordered, which TrackPages and the merge rely on.
          var imageSlots = client.ImageSlots.Select(PrimaryKeys.ImageSlot).OrderBySelf();
          var thumbSlots = client.ImageMetadata.Where(md => md.ThumbSlotNumber != null).Select(md => md.ThumbSlotNumber.Value).OrderBySelf();

          var usedSlotNumberRanges = UsedSlotNumberRangesIterator(
            TrackPages(imageSlots, imagePages, SlotNumberSource.Image),
            TrackPages(thumbSlots, thumbPages, SlotNumberSource.Thumb),
            cancelToken
            );

          long cnt = 0;
          try
          {
            foreach (var range in EnumerateFreeSlotRanges(usedSlotNumberRanges.LazyForEach(range => logger.Trace("slots #{0}..{1} are in use", range.Start, range.Stop))))
            {
              logger.Trace("slots #{0}..{1} are free to use", range.Start, range.Stop);

              // The open final range would dominate the count, so only gaps below it count as
              // reusable.
              if (range.Stop < HighestSlotNumber) // skip last range here
                cnt += range.Count();

              // Checked once per free range; cancelling stops the feed, and the collection is
              // still completed in finally.
              if (cancelToken.IsCancellationRequested)
              {
                logger.Debug("cancelled adding slot-usage to BlockingCollection");
                break;
              }
              freeSlotRanges.Add(range);
            }
          }
          catch (Exception ex)
          {
            // Kept for the consumer thread so the failure is reported instead of ending silently
            // with the task.
            error = ex;
          }
          finally
          {
            // Always called, even after an error or cancellation, so the consuming enumerator can
            // finish instead of waiting forever.
            freeSlotRanges.CompleteAdding();
            logger.Debug("search for free slots done; found {0:n0} reusable free slots.", cnt);
          }
        }
      }, TaskCreationOptions.LongRunning);

      return freeSlotRanges.GetConsumingEnumerable()
        .Concat(Enumerable.Range(0, 1).SelectMany(_ =>
        {
          // Checked once the collection is completed, so a failure after the last range is
          // passed on as well.
          if (error != null)
            throw new Exception("Error in async usedSlotNumberRangesIterator!", error);
          return Enumerable.Empty<RangeInfo<long>>();
        }))
        .LazyForEach(range =>
      {
        logger.Debug("got free slot numbers #{0}..{1} for decompressing", range.Start, range.Stop);
        // Checked for each consumed range, which passes the background failure on to callers of
        // GetNextFreeSlot.
        if (error != null)
          throw new Exception("Error in async usedSlotNumberRangesIterator!", error);
      })
        .DecompressRanges()
        .GetEnumerator();
    }
  }
}
