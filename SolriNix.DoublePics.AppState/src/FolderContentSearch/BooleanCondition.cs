/*
 * Models an on/off search condition that turns a stored true/false into a filter expression over
 * StoreModel.File. Each constructor reduces its input to one builder function from a bool to an
 * expression. DoBuildFilter calls that builder with the current Value. Value is saved to and
 * restored from a "value" child element, and setting it restarts the search through the base
 * class.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Xml.Linq;
using LinqKit;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
    public partial class BooleanCondition : ConditionBase
    {
        /// <summary>
        /// Maps the chosen Value to the filter expression. It is fixed at construction and called
        /// again on each DoBuildFilter.
        /// </summary>
        private readonly Func<bool, Expression<Func<StoreModel.File, bool>>> expressionBuilder;
        private bool value;

        public BooleanCondition(FolderContentSearchWithConditions parent, Enum key,
                                Func<bool, Expression<Func<StoreModel.File, bool>>> expressionBuilder) : base(parent,
                                                                                                               key
                                                                                                              )
        {
            this.expressionBuilder = expressionBuilder;
            // Goes through the setter. The field starts false, so this counts as a change and
            // notifies. It also restarts the search while the condition is enabled, but only if
            // Parent.Owner is not null.
            Value = true;
        }

        /// <summary>
        /// Wraps a single-bool extractor. True yields the extractor itself, and false yields its
        /// negation.
        /// </summary>
        public BooleanCondition(FolderContentSearchWithConditions parent, Enum key,
                                Expression<Func<StoreModel.File, bool>> valueExtractor) : this(parent, key,
                                                                                               value =>
                                                                                                   ExpressionBuilder(value,
                                                                                                        valueExtractor
                                                                                                       )
                                                                                              )
        {
        }

        /// <summary>
        /// Wraps an extractor that yields many bools per file, passing it to the ExpressionBuilder
        /// overload that accepts a collection.
        /// </summary>
        public BooleanCondition(FolderContentSearchWithConditions parent, Enum key,
                                Expression<Func<StoreModel.File, IEnumerable<bool>>> valuesExtractor) : this(parent,
                                                                                                              key,
                                                                                                              value =>
                                                                                                                  ExpressionBuilder(value,
                                                                                                                       valuesExtractor
                                                                                                                      )
                                                                                                             )
        {
        }

        public bool Value
        {
            get { return value; }
            set { ChangePropertyWithReload(this, ref this.value, value, bc => bc.Value); }
        }

        public override string Describe(ref bool handledNegate) => $"{Key} {Value}";

        /// <summary>
        /// For example, with value false and extractor f =&gt; f.IsX, this returns LinqKit's Not of
        /// that expression, which matches files where IsX is false.
        /// </summary>
        static Expression<Func<StoreModel.File, bool>> ExpressionBuilder(bool value, Expression<Func<StoreModel.File, bool>> valueExtractor)
        {
            if (!value)
                return PredicateBuilder.Not(valueExtractor);
            return valueExtractor;
        }

        protected internal override void CaptureState(XElement storage)
        {
            storage.Add(new XElement("value", Value));
        }

        protected internal override void ApplyCapturedState(XElement storage)
        {
            // The explicit bool cast throws when the "value" element is absent or is not a valid
            // boolean.
            Value = (bool)storage.Element("value");
        }

        protected override Expression<Func<StoreModel.File, bool>> DoBuildFilter() => expressionBuilder(Value);
    }
}
