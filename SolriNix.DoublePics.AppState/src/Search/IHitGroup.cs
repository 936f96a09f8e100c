/*
 * A numbered group of search hits; each hit carries its scope, its file information and its stored
 * file record.
 */
using System.Collections.Generic;
using SolriNix.DoublePics.StoreModel;
using LinqKit;

namespace SolriNix.DoublePics.AppState.Search
{
   public interface IHitGroup
   {
      int GroupNumber { get; }

      IReadOnlyList<IHitItem> Items { get; }
      int ItemsCount { get; }
   }
   public interface IHitItem
   {
      Public.DoublePics.REST.Types.HitScope Scope { get; }
      FileInformationBase FileInfo { get; }
      File File { get; }
   }
}
