/*
 * Loads the given slots with their files (and the files' folders) into the context, in the order
 * of the slot numbers given; with ignoreNonexisting, slots whose file is no longer on disk are left
 * out. Cancellation ends the loading early with what was loaded so far.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.AppState.Search
{
   public abstract partial class SearchBase
   {
      internal IList<ImageSlot> LoadImagesAndFiles(DoublePicsEntities context, IEnumerable<long> slots, CancellationToken cancelToken, bool ignoreNonexisting)
      {
         var slotNumbers = slots.Distinct().ToList();
         var loaded = context.ImageSlots
            .Include(sl => sl.File.ParentFolder)
            .Where(sl => slotNumbers.Contains(sl.SlotNumber))
            .ToDictionary(sl => sl.SlotNumber);

         var result = new List<ImageSlot>(loaded.Count);
         foreach (long slotNumber in slotNumbers)
         {
            if (cancelToken.IsCancellationRequested)
               break;
            if (!loaded.TryGetValue(slotNumber, out var slot))
               continue;
            if (ignoreNonexisting && !MediaManager.ToVfs(slot.File).Exists)
               continue;
            this.TrackMaterializedFile(slot.File, "LIAF");
            result.Add(slot);
         }
         return result;
      }
   }
}
