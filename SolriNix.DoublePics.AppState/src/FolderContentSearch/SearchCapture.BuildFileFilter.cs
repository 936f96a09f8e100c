/*
 * Turns the captured search into one predicate over files for a given context: the files below the
 * root (in the root folder only, or in its whole subtree when recursive) that pass every captured
 * filter.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using SolriNix.DoublePics.StoreModel;
using LinqKit;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
   public sealed partial class SearchCapture
   {
      internal Expression<Func<File, bool>> BuildFileFilter( DoublePicsEntities context, bool recursive )
      {
         Expression<Func<File, bool>> result;
         if( root.IsEntireDb )
            result = PredicateBuilder.True<File>();
         else
         {
            Expression<Func<Folder, bool>> folderFilter = root.GetFolderFilter( recursive );
            result = f => context.Folders.Where( folderFilter ).Any( fo => fo.FolderId == f.FolderId );
         }
         foreach( var filter in filters )
         {
            var current = filter;
            result = result.AndExtended( f => current.Invoke( context, f ) );
         }
         return result.Expand();
      }
   }
}
