/*
 * Holds per-file summary figures for a deduplicated media store, and pairs each figure with an
 * expression tree that a LINQ provider can translate into a database query. Each figure also has
 * an instance property that exposes its computed value. The six boolean figures are packed into
 * the single InfoBits flag field, and each bool property reads its own bit through ReadFlag.
 * Counts and bit-mask sums sit in separate properties with private setters. HashHistoryState is
 * not stored; it is derived on every read from the two history bits.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using SolriNix.DoublePics.StoreModel;
using LinqKit;

namespace SolriNix.DoublePics.LogicalModel
{
   /// <summary>Statistic properties of individual <see cref="File"/></summary>
   public class FileStatistics
   {
      /// <summary>Translatable Frame count start</summary>
      public static readonly Expression<Func<File, int>> FrameCountExpression =
         file => file.Images.Count;

      /// <summary>Translatable Pattern error count start</summary>
      public static readonly Expression<Func<File, int>> PatternErrorsExpression =
         // ReSharper disable once ReturnValueOfPureMethodIsNotUsed
         file => file.Images.SelectMany(i => i.ImagePatternErrors).Count();

      /// <summary>Translatable Frame base slot index start</summary>
      public static readonly Expression<Func<File, int?>> BaseSlotIndexExpression =
         // ReSharper disable once ReturnValueOfPureMethodIsNotUsed
         file => file.Images.AsQueryable().Select(ImageSlot.IndexExpression).Where(idx => idx >= 0).Min();

      /// <summary>Translatable HashWithHashSetMatch start</summary>
      public static readonly Expression<Func<File, bool>> HasHashWithHashSetMatchExpression =
         file => file.Hashes.Any(h => h.HashSetEntries.Any());

      /// <summary>Translatable bit HashHistoryParents start</summary>
      public static readonly Expression<Func<File, bool>> HasHashHistoryParentsExpression =
         file => file.Hashes.Any(h => h.Parents.Any());

      /// <summary>Translatable bit HashHistoryChildren start</summary>
      public static readonly Expression<Func<File, bool>> HasHashHistoryChildrenExpression =
         file => file.Hashes.Any(h => h.Children.Any());

      /// <summary>Translatable bit HasDeletedFileHash start</summary>
      public static readonly Expression<Func<File, bool>> HasDeletedFileHashExpression =
         file => file.Hashes.Any(h => h.FileDeleted);

      /// <summary>Translatable bit HasCategories start</summary>
      public static readonly Expression<Func<File, bool>> HasCategoriesExpression =
         file => file.Categories.AsQueryable().Any(ImageCategory.IsEnabledAndTopExpression);

      /// <summary>Translatable bit HasContainer start</summary>
      public static readonly Expression<Func<File, bool>> HasContainerExpression =
         file => file.ContainerFileFolders.Any();

      /// <summary>Translatable sum of hash source bit masks</summary>
      public static readonly Expression<Func<File, long>> HashesExpression =
         file => (long?)file.Hashes.Select(h => h.Source).Sum(hs => hs.BitMask) ?? 0L;

      /// <summary>Translatable sum of hash source bit masks shared with other files of the same size</summary>
      public static readonly Expression<Func<File, long>> HashDupesExpression =
         file => (long?)file.Hashes
            .Where(h => h.Files.Any(f2 => f2.Size == file.Size && f2.FileId != file.FileId))
            .Select(h => h.Source)
            .Sum(hs => hs.BitMask) ?? 0L;

      /// <summary>
      /// Translatable projection of all figures of a file. Without additional hashes only the MD5
      /// hashes count for <see cref="Hashes"/> and <see cref="HashDupes"/>.
      /// </summary>
      public static Expression<Func<File, FileStatistics>> BuildExpression(bool additionalHashes)
      {
         Expression<Func<Hash, bool>> isCounted = h => additionalHashes || h.Source.Acronym == "MD5";
         Expression<Func<File, FileStatistics>> expression = file => new FileStatistics
         {
            FrameCount = FrameCountExpression.Invoke(file),
            PatternErrors = PatternErrorsExpression.Invoke(file),
            BaseSlotIndex = BaseSlotIndexExpression.Invoke(file),
            Hashes = (long?)file.Hashes.Where(h => isCounted.Invoke(h)).Select(h => h.Source).Sum(hs => hs.BitMask) ?? 0L,
            HashDupes = (long?)file.Hashes
               .Where(h => isCounted.Invoke(h) && h.Files.Any(f2 => f2.Size == file.Size && f2.FileId != file.FileId))
               .Select(h => h.Source)
               .Sum(hs => hs.BitMask) ?? 0L,
            InfoBits = (InfoBit)((HasHashWithHashSetMatchExpression.Invoke(file) ? (int)InfoBit.HasHashWithHashSetMatch : 0)
                                 | (HasHashHistoryParentsExpression.Invoke(file) ? (int)InfoBit.HasHashHistoryParents : 0)
                                 | (HasHashHistoryChildrenExpression.Invoke(file) ? (int)InfoBit.HasHashHistoryChildren : 0)
                                 | (HasDeletedFileHashExpression.Invoke(file) ? (int)InfoBit.HasDeletedFileHash : 0)
                                 | (HasCategoriesExpression.Invoke(file) ? (int)InfoBit.HasCategories : 0)
                                 | (HasContainerExpression.Invoke(file) ? (int)InfoBit.HasContainer : 0))
         };
         return expression.Expand();
      }

      /// <summary>Value of expression <see cref="BaseSlotIndexExpression"/></summary>
      public int? BaseSlotIndex
      {
         // Stays null when no image of the file has a slot index of zero or more, which matches
         // the nullable Min in BaseSlotIndexExpression.
         get;
         private set;
      }

      /// <summary>Value of expression <see cref="FrameCountExpression"/></summary>
      public int FrameCount
      {
         get;
         private set;
      }

      /// <summary>Value of expression <see cref="PatternErrorsExpression"/></summary>
      public int PatternErrors
      {
         get;
         private set;
      }

      /// <summary>Value of expression <see cref="HashesExpression"/></summary>
      public long Hashes
      {
         // Sum of the source BitMask over the file's hashes. The expression casts to long? and
         // falls back to 0, so a file with no hashes yields 0. For example, two hashes whose
         // sources have masks 1 and 4 give 5.
         get;
         private set;
      }

      /// <summary>Value of expression <see cref="HashDupesExpression"/></summary>
      public long HashDupes
      {
         // Like Hashes, but counts only hashes that are also linked to another file with the same
         // Size and a different FileId. For example, with masks 1 and 4 where only the 4-hash is
         // shared with an equal-size file, the value is 4.
         get;
         private set;
      }

      /// <summary>Translated bits</summary>
      public InfoBit InfoBits
      {
         // Carries all six flag bits at once; every bool flag property and ToString read from this
         // field.
         get;
         private set;
      }

      /// <summary>Value of expression <see cref="HashDupes"/> != 0</summary>
      public bool HasHashWithOtherFiles => HashDupes != 0;

      /// <summary>Value of expression <see cref="HasHashHistoryParents"/> and <see cref="HasHashHistoryChildren"/></summary>
      public HashHistoryState HashHistoryState
      {
         get
         {
            // Recomputed on each read from the two history bits in InfoBits, so it always agrees
            // with them.
            return CalcHashHistoryState(this.HasHashHistoryParents, this.HasHashHistoryChildren);
         }
      }

      /// <summary>Calculate <see cref="HashHistoryState"/> form additional information</summary>
      public static HashHistoryState CalcHashHistoryState(bool hasParents, bool hasChildren)
      {
         // The both-set case is tested first; otherwise a hash with parents and children would
         // stop at the parents branch and report Newest. Parents only gives Newest, children only
         // gives Oldest, and neither gives NoHistoryYet.
         return (hasParents && hasChildren)
            ? HashHistoryState.InTheMiddle
            : hasParents
               ? HashHistoryState.Newest
               : hasChildren
                  ? HashHistoryState.Oldest
                  : HashHistoryState.NoHistoryYet;
      }

      /// <summary>Value of expression <see cref="HasHashWithHashSetMatchExpression"/></summary>
      public bool HasHashWithHashSetMatch
      {
         get
         {
            // Bit 1 of InfoBits.
            return this.ReadFlag(InfoBit.HasHashWithHashSetMatch);
         }
      }

      /// <summary>Value of expression <see cref="HasHashHistoryParentsExpression"/></summary>
      public bool HasHashHistoryParents
      {
         get
         {
            // Bit 2 of InfoBits; it also feeds HashHistoryState.
            return this.ReadFlag(InfoBit.HasHashHistoryParents);
         }
      }

      /// <summary>Value of expression <see cref="HasHashHistoryChildrenExpression"/></summary>
      public bool HasHashHistoryChildren
      {
         get
         {
            // Bit 4 of InfoBits; it also feeds HashHistoryState.
            return this.ReadFlag(InfoBit.HasHashHistoryChildren);
         }
      }

      /// <summary>Value of expression <see cref="HasDeletedFileHashExpression"/></summary>
      public bool HasDeletedFileHash
      {
         get
         {
            // Bit 8 of InfoBits.
            return this.ReadFlag(InfoBit.HasDeletedFileHash);
         }
      }

      /// <summary>Value of expression <see cref="HasCategoriesExpression"/></summary>
      public bool HasCategories
      {
         get
         {
            // Bit 16 of InfoBits, which is set for enabled top categories only, per
            // HasCategoriesExpression.
            return this.ReadFlag(InfoBit.HasCategories);
         }
      }

      /// <summary>Value of expression <see cref="HasContainerExpression"/></summary>
      public bool HasContainer
      {
         get
         {
            // Bit 32 of InfoBits.
            return this.ReadFlag(InfoBit.HasContainer);
         }
      }

      /// <summary>Read bit value</summary>
      public bool ReadFlag(InfoBit flag)
      {
         // The test is true only when every bit of flag is set. For example, InfoBits 48 with
         // HasCategories (16) gives 48 & 16 = 16, so the result is true. Passing a combined mask
         // requires all of its bits. Passing None always yields true, because anything & 0 equals
         // 0.
         return (this.InfoBits & flag) == flag;
      }

      /// <summary>Default output format</summary>
      public override string ToString()
      {
         // Because the enum has [Flags], the value prints as its set flag names. For example, 6
         // prints as "HasHashHistoryParents, HasHashHistoryChildren", and 0 prints as "None".
         return $"{InfoBits}";
      }

      /// <summary>Flags</summary>
      [Flags]
      [SuppressMessage("NDepend.Rules", "NDepend.Rule.RulesOnEnums.DontUseFlagsAttributeOnMutableEnum:FlagsAttributeNotEncouragedIfAnICanFieldTypeCorrespondingToTheEnumCanBeModified",
       Justification = "Just object cannot be modified")]
      // ReSharper disable once InconsistentNaming
      public enum InfoBit
      {
         /// <summary>Nothing</summary>
         None = 0,

         /// <summary>A hash of the file has a <see cref="HashSetEntry"/></summary>
         HasHashWithHashSetMatch = 1,

         /// <summary>A hash of the file has parents</summary>
         HasHashHistoryParents = 2,

         /// <summary>A hash of the file has children</summary>
         HasHashHistoryChildren = 4,

         /// <summary>A hash of the file is marked as of a deleted file</summary>
         HasDeletedFileHash = 8,

         /// <summary>if any enabled top category</summary>
         HasCategories = 16,

         /// <summary>if any <see cref="ContainerFileFolder"/></summary>
         HasContainer = 32,
      }
   }
}
