/*
 * Freezes a search when it is built. The non-null filter expressions and a text description are
 * taken from the search parts once, so later edits to those parts do not change this object. It
 * serves as an IFileFilterProvider whose filter is built per database context through
 * BuildFileFilter, and it ignores folder tree snapshot changes.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.Preparation;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
   /// <summary>
   ///    A light-weight version of the search-engine preserving the settings to allow further searching without these
   ///    settings being changed afterwards!
   /// </summary>
   public sealed partial class SearchCapture : IFileFilterProvider
   {
      private readonly IFolderStatProvider                                                          root;
      private readonly Expression<Func<DoublePicsEntities, File, bool>>[]                           filters;

      internal SearchCapture( FolderContentSearchCollection searchParts, IFolderStatProvider root )
      {
         this.root = root;
         // Null expressions are dropped, so IsFiltered is true only when at least one real filter
         // exists.
         filters = searchParts.SelectMany( fcs => fcs.EnumerateFilterExpressions() ).NonNull().ToArray();

         StringBuilder sb = new StringBuilder();
         foreach( IFolderContentSearch part in searchParts )
            part.Describe( sb );
         // Each part appends its own text, and trailing line breaks are trimmed.
         Description = sb.ToString().TrimEnd( '\r', '\n' );
      }


      /// <summary>
      /// Recursion is not offered when the root covers the entire database.
      /// </summary>
      public bool SupportsRecursive => !root.IsEntireDb;

      public bool IsFiltered => filters.Length != 0;

      public string Description { get; }
      public string FullPath => root.FullPathString;

      public Func<DoublePicsEntities, Expression<Func<File, bool>>> GetFileFilter( bool recursive )
      {
         return context => BuildFileFilter( context, recursive );
      }

      IFileFilterProvider IFileFilterProvider.HandleFolderTreeSnapshotChange( FolderTreeSnapshot newSnapShot )
      {
         return this;
      }

      public override string ToString()
      {
         return Description;
      }
   }
}
