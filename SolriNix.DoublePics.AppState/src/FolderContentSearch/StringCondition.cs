/*
 * Defines a text search condition for files. It turns the current Value and Mode into a filter
 * expression over the entities and a File, describes itself as text, and saves or restores Value
 * and Mode as XML. Every constructor ends in the first one, which stores a builder delegate. The
 * extractor-based constructors wrap a static ExpressionBuilder and turn a null value into an empty
 * string. When a suggestion query is given, the constructor starts it on the context accessor and
 * exposes the running task through DefaultValues, so suggestions arrive later. Changes to Mode and
 * Value go through ChangePropertyWithReload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Xml.Linq;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools46;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
   [SuppressMessage( "Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling" )]
   public partial class StringCondition : ConditionBase
   {
      /// <summary>
      /// Receives the value and mode at filter-build time and returns the filter expression; it is
      /// set once in the constructor.
      /// </summary>
      private readonly Func<string, StringConditionMode, Expression<Func<DoublePicsEntities, File, bool>>> expressionBuilder;

      private StringConditionMode mode;
      private string              value;

      [SuppressMessage( "Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods" )]
      public StringCondition( FolderContentSearchWithConditions parent,
         Enum key,
         Func<string, StringConditionMode, Expression<Func<DoublePicsEntities, File, bool>>> expressionBuilder,
         bool canEditText,
         Func<DoublePicsEntities, IQueryable<string>> defaultValuesRetriever )
         : base( parent, key )
      {
         this.expressionBuilder = expressionBuilder;
         CanEditText = canEditText;
         // A condition without editable text offers only Equals, which matches AllowedModes.
         if( !canEditText )
            mode = StringConditionMode.Equals;
         Task<List<GroupCountWithTotals<string>>> defaultValuesProvider;
         if( defaultValuesRetriever != null )
         {
            // The query runs asynchronously with an indicator, so the constructor returns before
            // the suggestions are loaded.
            defaultValuesProvider = Parent.Owner.AppState.ContextAccessor
               .ExecuteAgainstContextAsync( DbMessage.LoadingSearchPartDefaultValues2Fs.Translate2FS( Key ),
                  ( ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext context ) =>
                  {
                     // Counts each distinct string and orders the groups by the string; for
                     // example, a, b, a gives a:2 then b:1.
                     List<GroupCount<string>> groups =
                        defaultValuesRetriever( context.DB )
                           .GetGroupCount( s => s )
                           .OrderByKey().ToList();

                     // Sum of all group counts, 3 in the example above, which is passed to each
                     // item as its total.
                     int total = groups.Sum( gc => gc.Count );

                     IEnumerable<DefaultValueWithCount> groupsCounts =
                        groups.Select( grp => new DefaultValueWithCount( total )
                                        {
                                           Key = grp.Key,
                                           Count = grp.Count
                                        } );


                     // Sized to the group count because each group yields exactly one item.
                     var result = new List<GroupCountWithTotals<string>>( groups.Count );
                     result.AddRange( groupsCounts );
                     return result;
                  },
                  true, priority: DispatcherPriority.Normal );
            // Conditions with suggestions also start in Equals mode, even when their text is
            // editable.
            mode = StringConditionMode.Equals;
         }
         else
            defaultValuesProvider = Task.FromResult( (List<GroupCountWithTotals<string>>) null );

         // Without a retriever the task has already completed with a null list, not an empty one;
         // either way the monitor wraps the task.
         DefaultValues = defaultValuesProvider.CreateMonitor();
      }

      /// <summary>
      /// A null value becomes an empty string before ExpressionBuilder sees it; the three overloads
      /// below do the same.
      /// </summary>
      [SuppressMessage( "Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods" )]
      public StringCondition( FolderContentSearchWithConditions parent,
         Enum key,
         Expression<Func<File, string>> valueExtractor,
         bool canEditText = true,
         Func<DoublePicsEntities, IQueryable<string>> defaultValuesRetriever = null )
         : this( parent,
            key,
            ( value, conditionMode ) => ExpressionBuilder( value ?? string.Empty, conditionMode, valueExtractor ),
            canEditText,
            defaultValuesRetriever )
      { }

      [SuppressMessage( "Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods" )]
      public StringCondition( FolderContentSearchWithConditions parent,
         Enum key,
         Expression<Func<DoublePicsEntities, File, string>> valueExtractor,
         bool canEditText = true,
         Func<DoublePicsEntities, IQueryable<string>> defaultValuesRetriever = null )
         : this( parent,
            key,
            ( value, conditionMode ) => ExpressionBuilder( value ?? string.Empty, conditionMode, valueExtractor ),
            canEditText,
            defaultValuesRetriever )
      { }

      [SuppressMessage( "Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods" )]
      public StringCondition( FolderContentSearchWithConditions parent,
         Enum key,
         Expression<Func<File, IEnumerable<string>>> valuesExtractor,
         bool canEditText = true,
         Func<DoublePicsEntities, IQueryable<string>> defaultValuesRetriever = null )
         : this( parent,
            key,
            ( value, conditionMode ) => ExpressionBuilder( value ?? string.Empty, conditionMode, valuesExtractor ),
            canEditText,
            defaultValuesRetriever )
      { }

      [SuppressMessage( "Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods" )]
      public StringCondition( FolderContentSearchWithConditions parent,
         Enum key,
         Expression<Func<DoublePicsEntities, File, IEnumerable<string>>> valuesExtractor,
         bool canEditText = true,
         Func<DoublePicsEntities, IQueryable<string>> defaultValuesRetriever = null )
         : this( parent,
            key,
            ( value, conditionMode ) => ExpressionBuilder( value ?? string.Empty, conditionMode, valuesExtractor ),
            canEditText,
            defaultValuesRetriever )
      { }

      public bool CanEditText { get; }

      /// <summary>
      /// Editable conditions offer every StringConditionMode; otherwise only Equals is offered.
      /// </summary>
      public StringConditionMode[] AllowedModes
      {
         get
         {
            return CanEditText
               ? EnumExtensions.GetAllValues<StringConditionMode>()
               : new[] { StringConditionMode.Equals };
         }
      }

      public StringConditionMode Mode
      {
         get { return mode; }
         set { ChangePropertyWithReload( this, ref mode, value, nc => nc.Mode ); }
      }

      public string Value
      {
         get { return value; }
         set { ChangePropertyWithReload( this, ref this.value, value, nc => nc.Value ); }
      }

      public TaskMonitor<List<GroupCountWithTotals<string>>> DefaultValues { get; }

      /// <summary>
      /// Sets handledNegate so the caller knows the negation is already in the text. Example: key
      /// FileName, mode Contains, value abc and Negate set gives FileName NOT[Contains] 'abc'.
      /// </summary>
      public override string Describe( ref bool handledNegate )
      {
         handledNegate = true;
         return string.Format( Negate ? "{0} NOT[{1}] '{2}'" : "{0} {1} '{2}'", Key, Mode, Value );
      }

      /// <summary>
      /// Writes a value element whose mode attribute holds the enum name and whose text is Value,
      /// for example mode Contains with text abc.
      /// </summary>
      protected internal override void CaptureState( XElement storage )
      {
         Contract.Ensures( Mode == (StringConditionMode) Enum.Parse( typeof(StringConditionMode), storage.Element( "value" ).Attribute( "mode" ).Value ) );
         Contract.Ensures( Value == (string) storage.Element( "value" ) );

         storage.Add( new XElement( "value",
            new XAttribute( "mode", Mode ),
            Value ) );
      }


      /// <summary>
      /// Expects a value element with a mode attribute, as CaptureState writes it. If the mode does
      /// not parse, Mode stays unchanged but Value is still applied. Enum.TryParse also accepts
      /// numeric text. Both assignments go through the property setters.
      /// </summary>
      protected internal override void ApplyCapturedState( XElement storage )
      {
         XElement valueElement = storage.Element( "value" );
         StringConditionMode parsedMode;
         if( Enum.TryParse( valueElement.Attribute( "mode" ).Value, out parsedMode ) )
            Mode = parsedMode;
         Value = (string) valueElement;
      }

      /// <summary>
      /// Reads Value and Mode once and hands both to the stored builder.
      /// </summary>
      protected override Expression<Func<DoublePicsEntities, File, bool>> DoBuildFilter2()
      {
         return expressionBuilder( Value, Mode );
      }

      /// <summary>
      /// Carries the overall total into each suggestion; ToString returns the key, so a list shows
      /// the plain string.
      /// </summary>
      [SuppressMessage( "Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible" )]
      private sealed class DefaultValueWithCount : GroupCountWithTotals<string>
      {
         public DefaultValueWithCount( double total )
            : base( total ) { }

         public override string ToString()
         {
            return Key;
         }
      }
   }
}
