/*
 * Flags for a folder's categorization; the Browsable(false) flag names are hidden aliases of the
 * visible values 1 and 2.
 */
using System;
using System.ComponentModel;

namespace SolriNix.DoublePics.AppState
{
   [Flags]
   public enum FolderCategoryState
   {
      NothingToCategorize = 0,
      [Browsable( false )]
      FlagHasUncategorizedImages = 1,
      Uncategorized = 1,
      [Browsable( false )]
      FlagHasCategorizedImages = 2,
      Categorized = 2,
      /// <summary>
      /// 1 | 2 = 3: both uncategorized and categorized images are present.
      /// </summary>
      PartlyCategorized = Categorized | Uncategorized
   }

   public enum FileCategorySource
   {
      Inherited,
      Direct
   }
}
