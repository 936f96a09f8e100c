/*
 * Contract for one part of a folder content search. It yields filter expressions over the entities
 * and a file, writes a description, and stores or restores its settings in XML.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;
using System.Xml.Linq;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
   public interface IFolderContentSearch : IDisposable
   {
      FolderTreeController Owner { get; }

      IEnumerable<Expression<Func<DoublePicsEntities,File, bool>>> EnumerateFilterExpressions();

      void Reset();

      void Disconnect();

      void Describe( StringBuilder sb );

      void CaptureState( XElement storage );

      void ApplyCapturedState( XElement storage );
   }
}
