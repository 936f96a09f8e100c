/*
 * Filters files by a whole number that the user enters, with a unit multiplicator and a comparison
 * mode. The condition compares and describes the product of the number and the multiplicator, the
 * effective value, while the number and the unit are stored apart so the user's chosen unit
 * survives a save and restore. Minimum and Maximum are bounds that internal code may narrow, and
 * HasMinimumOrMaximum reports whether anything narrowed them.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Xml.Linq;
using SolriNix.Common;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Types;
using F = SolriNix.DoublePics.StoreModel.File;

namespace SolriNix.DoublePics.AppState.FolderContentSearch {
public class NumericCondition : ConditionBase {
    private static readonly PropCache<NumericCondition, long> ValueProp =
        Prop<NumericCondition, long>(() => nc => nc.Value);

    /// <summary>
    /// EffectiveValue has no setter, so its change notice is raised by hand whenever Value or
    /// Multiplicator changes.
    /// </summary>
    private static readonly PropCache<NumericCondition> EffectiveValueProp =
        Prop<NumericCondition, long>(() => nc => nc.EffectiveValue);

    private readonly Func<long, NumericConditionMode, Expression<Func<F, bool>>> expressionBuilder;

    private NumericConditionMode mode;
    private long value;
    private NumericMultiplicator multiplicator;

    public NumericCondition(FolderContentSearchWithConditions parent, Enum key,
        Func<long, NumericConditionMode, Expression<Func<F, bool>>> expressionBuilder) : base(parent, key) {
        this.expressionBuilder = expressionBuilder;
        // Minimum keeps its default of 0 and Maximum starts at long.MaxValue, so a new condition
        // reports no bounds until a caller sets them.
        Maximum = long.MaxValue;
        Multiplicator = NumericMultiplicator.One;
    }

    public NumericCondition(FolderContentSearchWithConditions parent, Enum key,
        Expression<Func<F, IEnumerable<long?>>> valuesExtractor) : this(parent, key,
        (value, conditionMode) => ExpressionBuilder(value, conditionMode, valuesExtractor)) { }

    public NumericCondition(FolderContentSearchWithConditions parent, Enum key,
        Expression<Func<F, long?>> valueExtractor) : this(parent, key,
        (value, conditionMode) => ExpressionBuilder(value, conditionMode, valueExtractor)) { }

    public long Minimum { get; internal set; }

    public long Maximum { get; internal set; }

    public NumericConditionMode Mode {
        get => mode;
        set => ChangePropertyWithReload(this, ref mode, value, nc => nc.Mode);
    }

    public long Value
    {
        get => value;
        set {
            // The extra notice fires only when the value really changed.
            if (ChangePropertyWithReload(this, ref this.value, value, ValueProp))
                this.OnPropertyChanged(EffectiveValueProp);
        }
    }

    public NumericMultiplicator Multiplicator
    {
        get => multiplicator;
        set {
            if (ChangePropertyWithReload(this, ref multiplicator, value, nc => nc.Multiplicator))
                this.OnPropertyChanged(EffectiveValueProp);
        }
    }

    /// <summary>
    /// The enum is cast to its numeric value. For example, Value 3 with a multiplicator whose
    /// numeric value is 1000 gives 3000, and with One the value is unchanged.
    /// </summary>
    public long EffectiveValue => Value * (long)Multiplicator;

    /// <summary>
    /// This is true as soon as either bound differs from its starting value.
    /// </summary>
    public bool HasMinimumOrMaximum => Minimum > 0L || Maximum < long.MaxValue;

    public override string Describe(ref bool handledNegate)
        => $"{Key} {Operator()} {EffectiveValue:n0}";

    protected internal override void CaptureState(XElement storage) {
        storage.Add(
            new XElement("value"
                , new XAttribute("mode", Mode)
                , new XAttribute("multiplicator", Multiplicator)
                , Value));
    }

    protected internal override void ApplyCapturedState(XElement storage) {
        var value = storage.Element("value");
        if (Enum.TryParse(value.Attribute("mode").Value, out NumericConditionMode m))
            Mode = m;
        // An attribute that does not parse leaves the current mode or multiplicator unchanged.
        if (Enum.TryParse(value.Attribute("multiplicator").Value, out NumericMultiplicator n))
            Multiplicator = n;
        Value = (long)value; // Must be done Last because this one invokes parameterized query
    }

    protected override Expression<Func<F, bool>> DoBuildFilter()
        => expressionBuilder(EffectiveValue, Mode);

    private char Operator() {
        switch (Mode) {
        case NumericConditionMode.Equals:
            return '=';

        case NumericConditionMode.Unequal:
            return '≠';

        case NumericConditionMode.GreaterThan:
            return '>';

        case NumericConditionMode.LessThan:
            return '<';

        case NumericConditionMode.NotNull:
            // The null-check modes show a checkbox symbol in place of a comparison.
            return '☑';

        case NumericConditionMode.IsNull:
            return '☐';

        default:
            throw new ArgumentOutOfRangeException();
        }
    }
}
}
