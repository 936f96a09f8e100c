/*
 * Reorders the scan so that images with the same checksum-derived Guid sit next to each other. For
 * each outer image it then returns only the run of repository slots that share that Guid.
 * OptimizeQueryOrder fills slotGuidDict and sorts by Guid. GetInnerLoop depends on that dictionary
 * and on both lists being in ascending Guid order, and it walks one cursor forward through the
 * repository list like a merge. NotifySearchCompleted drops the dictionary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.Results;
using SolriNix.DoublePics.CorePatterns;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.AppState.Search.Optimizers
{
    [DataContract(Namespace = "http://schemas.solrinix.example/doublepics")]
    [Export(typeof (IImageSearchQueryOptimizer))]
    public sealed class Md5PatternQueryOptimizer : PureNotifyPropertyChangedBase, IDefaultImageSearchQueryOptimizer<Md5Pattern>
    {
        /// <summary>
        /// Guid of the previous outer slot, used to skip later outer slots of the same Guid when
        /// scan and repository are one list.
        /// </summary>
        private Guid lastMd5;

        /// <summary>
        /// Maps a slot number to its Guid. It is keyed by the full slot number even when the Guid
        /// came from the thumbnail, so lookups by RepoSlotnumber still find it.
        /// </summary>
        private IDictionary<long, Guid> slotGuidDict;

        /// <summary>
        /// Merge cursor into the prepared repository array. It only moves forward, so outer slots
        /// must arrive in ascending Guid order.
        /// </summary>
        private int currentSkip;

        private bool useThumbnails;

        [DataMember]
        public bool UseThumbnails
        {
            get { return useThumbnails; }
            set { this.ChangeAndNotify(ref useThumbnails, value, x => x.UseThumbnails, true); }
        }

        #region IImageSearchQueryOptimizer Members

        public string DisplayName
        {
            get { return Message.OptimizeImagesSearchByMd5.Translate(); }
        }

        OptimizerRepoMode IImageSearchQueryOptimizer.RepoMode
        {
            get { return OptimizerRepoMode.Normal; }
        }

        public bool ScanAndRepoUseSameList { private get; set; }

        bool IImageSearchQueryOptimizer.ImagesCanOccurInMultipleGroups
        {
            get { return false; }
        }

        #endregion

        #region IHitsOnlyImageSearchQueryOptimizer Members

        public string ShortStringRepresentation
        {
            get { return (UseThumbnails ? Message.Md5PatternQueryOptimizer_UseThumb : Message.Md5PatternQueryOptimizer_UseFullImage).Translate(); }
        }

        #endregion

        #region IFileSearchFilter Members

        Expression<Func<SolriNix.DoublePics.StoreModel.File, bool>> IFileSearchFilter.BuildFileFilter()
        {
            return null;
        }

        #endregion

        #region IImageSearchFilter Members

        Expression<Func<ImageSlot, bool>> IImageSearchFilter.BuildImageFilter()
        {
            // With thumbnails, only slots that have a thumbnail are queried, which keeps
            // ThumbSlotNumber.Value in OptimizeQueryOrder from being null.
            return UseThumbnails ? sl => sl.Metadata.ThumbSlotNumber != null : (Expression<Func<ImageSlot, bool>>) null;
        }

        IEnumerable<TinySlotInfo> IImageSearchQueryOptimizer.OptimizeQueryOrder(IQueryable<ImageSlot> input, bool isRepoScope, IPatternHandler patternHandler, CancellationToken cancelToken, Action<int> informativeProgressUpdater)
        {
            var handler = (Md5Pattern) patternHandler;
            if (slotGuidDict == null) slotGuidDict = new Dictionary<long, Guid>();
            var ret = TinySlotInfo.Transform(input, TinySlotInfoWithThumbSlotNumber.TransformExpression, cancelToken, informativeProgressUpdater, !UseThumbnails);

            // Guids are fetched and cached as the result is enumerated. Equal Guids end up
            // adjacent, which GetInnerLoop relies on.
            var pre = from tsi in ret
                      let guid = GetAndTrackGuid(tsi.Slotnumber, UseThumbnails ? tsi.ThumbSlotNumber.Value : tsi.Slotnumber, handler)
                      orderby guid
                      select new
                      {
                          tsi,
                          guid
                      };

            return pre.Select(b => b.tsi);
        }

        IEnumerable<RepoLoopItem> IImageSearchQueryOptimizer.GetInnerLoop(TinySlotInfo slotOuter, RepoLoopItem[] preparedRepoSlots, int ctr)
        {
            long outerSlotnumber = slotOuter.Slotnumber;
            Guid outerMd5 = slotGuidDict[outerSlotnumber];
            // With a shared list, the whole run of this Guid was already returned for its first
            // member, so later members need no inner loop.
            if (ScanAndRepoUseSameList && outerMd5 == lastMd5) return null;

            int cmp;
            while ((cmp = currentSkip < preparedRepoSlots.Length ? slotGuidDict[preparedRepoSlots[currentSkip].RepoSlotnumber].CompareTo(outerMd5) : 1) < 0) currentSkip++;
            lastMd5 = outerMd5;
            if (cmp != 0) return null;

            // Lazy run of consecutive same-Guid items starting at the cursor. In the example above
            // it is the single B item.
            var ret = preparedRepoSlots.Skip(currentSkip).TakeWhile(rli => slotGuidDict[rli.RepoSlotnumber] == outerMd5);
            if (!ret.Any(rli => rli.RepoSlotnumber != outerSlotnumber)) //speed optimization. Avoid return if only our own slot found
            {
                return null;
            }
            return ret;
        }

        void IImageSearchQueryOptimizer.NotifySearchCompleted()
        {
            if (slotGuidDict == null) return;
            slotGuidDict.Clear();
            slotGuidDict = null;
        }

        bool IImageSearchQueryOptimizer.Supports(IPatternHandler patternHandler)
        {
            return patternHandler is Md5Pattern;
        }

        #endregion

        #region Helpers

        private sealed class TinySlotInfoWithThumbSlotNumber : TinySlotInfo
        {
            public long? ThumbSlotNumber { get; set; }

            public static readonly Expression<Func<ImageSlot, TinySlotInfo, TinySlotInfoWithThumbSlotNumber>> TransformExpression =
                (slot, tsi) => new TinySlotInfoWithThumbSlotNumber
                {
                    FileId = tsi.FileId,
                    ImageFileMd5 = tsi.ImageFileMd5,
                    Slotnumber = tsi.Slotnumber,
                    ThumbSlotNumber = slot.Metadata.ThumbSlotNumber
                };
        }

        /// <summary>
        /// Asks the handler, with slotToQuery, only when slotForDictKey is not cached, so each
        /// slot's Guid is fetched once per search.
        /// </summary>
        private Guid GetAndTrackGuid(long slotForDictKey, long slotToQuery, Md5Pattern handler)
        {
            Guid guid;
            if (!slotGuidDict.TryGetValue(slotForDictKey, out guid))
            {
                slotGuidDict.Add(slotForDictKey, guid = handler.GetAsGuid(slotToQuery));
            }
            return guid;
        }

        #endregion
    }
}
