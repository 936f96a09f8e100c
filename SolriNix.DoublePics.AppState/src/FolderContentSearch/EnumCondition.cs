/*
 * Models a search condition whose value is one member of an enum, turned into a file filter by a
 * builder supplied at construction. Initialize sets the value to the first entry of AllValues
 * without reloading. The value is saved as a "value" element and parsed back when restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using SolriNix.Common;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
    public abstract class EnumCondition<TEnum> : ConditionBase where TEnum : struct, IComparable, IFormattable
    {
        private readonly Func<TEnum, Expression<Func<StoreModel.File, bool>>> expressionBuilder;
        private TEnum value;

        protected EnumCondition(FolderContentSearchWithConditions parent, Enum key, Func<TEnum, Expression<Func<StoreModel.File, bool>>> expressionBuilder)
            : base(parent, key)
        {
            this.expressionBuilder = expressionBuilder;
        }

        public TEnum Value
        {
            get { return value; }
            set { ChangePropertyWithReload(this, ref this.value, value, ec => ec.Value); }
        }

        /// <summary>
        /// Overridable, so a subclass can limit or reorder the choices. Initialize takes the first
        /// entry.
        /// </summary>
        public virtual IEnumerable<TEnum> AllValues => EnumExtensions.GetAllValues<TEnum>();

        public override string Describe(ref bool handledNegate) => $"{Key} {Value}";

        protected internal override void CaptureState(XElement storage)
        {
            storage.Add(new XElement("value", Value));
        }

        protected internal override void ApplyCapturedState(XElement storage)
        {
            TEnum theValue;
            // Text that cannot be parsed leaves Value unchanged. A missing element makes the Value
            // access throw.
            if (Enum.TryParse(storage.Element("value").Value, out theValue))
                Value = theValue;
        }

        protected internal override void Initialize()
        {
            // Writes the field directly, so no notification or search restart happens. This throws
            // if AllValues is empty.
            value = AllValues.First();
        }

        protected override Expression<Func<StoreModel.File, bool>> DoBuildFilter() => expressionBuilder(Value);
    }
}
