/*
 * Builders for text conditions: the mode decides how the file's text is compared with the value
 * (starts with, contains, ends with, equals); a file without text never matches. For several texts
 * per file any of them may match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SolriNix.DoublePics.StoreModel;
using LinqKit;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
   public partial class StringCondition
   {
      /// <summary>
      /// Both extractor and test are substituted into one lambda, and Expand inlines their Invoke
      /// calls, so the returned tree holds only the extractor's and the test's own expressions; the
      /// context parameter is not used here.
      /// </summary>
      private static Expression<Func<DoublePicsEntities, File, bool>> ExpressionBuilder( string value, StringConditionMode mode, Expression<Func<File, string>> valueExtractor )
      {
         Expression<Func<string, bool>> test = TextTest( value, mode );
         Expression<Func<DoublePicsEntities, File, bool>> result = ( context, f ) => test.Invoke( valueExtractor.Invoke( f ) );
         return result.Expand();
      }

      /// <summary>
      /// Same as the single-text builder, except that the extractor also receives the context, so
      /// the text can come from a context query.
      /// </summary>
      private static Expression<Func<DoublePicsEntities, File, bool>> ExpressionBuilder( string value, StringConditionMode mode, Expression<Func<DoublePicsEntities, File, string>> valueExtractor )
      {
         Expression<Func<string, bool>> test = TextTest( value, mode );
         Expression<Func<DoublePicsEntities, File, bool>> result = ( context, f ) => test.Invoke( valueExtractor.Invoke( context, f ) );
         return result.Expand();
      }

      /// <summary>
      /// Any makes one matching text enough: texts "x.jpg" and "cat.png" with Contains and "cat"
      /// match, while a file with no texts gives false.
      /// </summary>
      private static Expression<Func<DoublePicsEntities, File, bool>> ExpressionBuilder( string value, StringConditionMode mode, Expression<Func<File, IEnumerable<string>>> valuesExtractor )
      {
         Expression<Func<string, bool>> test = TextTest( value, mode );
         Expression<Func<DoublePicsEntities, File, bool>> result = ( context, f ) => valuesExtractor.Invoke( f ).Any( s => test.Invoke( s ) );
         return result.Expand();
      }

      /// <summary>
      /// The context-aware form of the several-texts builder, for extractors that read texts
      /// through the context.
      /// </summary>
      private static Expression<Func<DoublePicsEntities, File, bool>> ExpressionBuilder( string value, StringConditionMode mode, Expression<Func<DoublePicsEntities, File, IEnumerable<string>>> valuesExtractor )
      {
         Expression<Func<string, bool>> test = TextTest( value, mode );
         Expression<Func<DoublePicsEntities, File, bool>> result = ( context, f ) => valuesExtractor.Invoke( context, f ).Any( s => test.Invoke( s ) );
         return result.Expand();
      }

      /// <summary>
      /// Picks the comparison once, when the expression is built. For example, Contains with "cat"
      /// matches "bobcat" but not null.
      /// </summary>
      private static Expression<Func<string, bool>> TextTest( string value, StringConditionMode mode )
      {
         switch( mode )
         {
            case StringConditionMode.StartsWith:
               return s => s != null && s.StartsWith( value );
            case StringConditionMode.Contains:
               return s => s != null && s.Contains( value );
            case StringConditionMode.EndsWith:
               return s => s != null && s.EndsWith( value );
            // There is no null guard here, so a null text matches only when value is null too.
            case StringConditionMode.Equals:
               return s => s == value;
            default:
               // An unknown mode fails at build time, before any query runs.
               throw new ArgumentOutOfRangeException( nameof(mode) );
         }
      }
   }
}
