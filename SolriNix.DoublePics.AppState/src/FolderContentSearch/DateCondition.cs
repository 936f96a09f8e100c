/*
 * Filters files by a date that the user picks by day, with a mode such as on that day, before it,
 * from it on, or null checks. The day is turned into a UTC timestamp at local midnight, and that
 * timestamp is used both in the text description and in the filter expression. The state is saved
 * as XML with the mode as an attribute and the bare date as content, and it is restored in the
 * same shape. Each property change goes through ChangePropertyWithReload.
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
public class DateCondition : ConditionBase {
    private static readonly PropCache<DateCondition, DateTime> ValueProp =
        Prop<DateCondition, DateTime>(() => nc => nc.Value);

    private readonly Func<DateTime, DateConditionMode, Expression<Func<F, bool>>> expressionBuilder;

    private DateConditionMode mode;
    private DateTime value;

    public DateCondition(FolderContentSearchWithConditions parent, Enum key,
        Func<DateTime, DateConditionMode, Expression<Func<F, bool>>> expressionBuilder) : base(parent, key) {
        this.expressionBuilder = expressionBuilder;
        // A new condition starts on the current local day.
        Value = DateTime.Today;
    }

    public DateCondition(FolderContentSearchWithConditions parent, Enum key,
        Expression<Func<F, IEnumerable<DateTime?>>> valuesExtractor) : this(parent, key,
        (value, conditionMode) => ExpressionBuilder(value, conditionMode, valuesExtractor)) { }

    public DateCondition(FolderContentSearchWithConditions parent, Enum key,
        Expression<Func<F, DateTime?>> valueExtractor) : this(parent, key,
        (value, conditionMode) => ExpressionBuilder(value, conditionMode, valueExtractor)) { }

    public DateConditionMode Mode {
        get => mode;
        set => ChangePropertyWithReload(this, ref mode, value, nc => nc.Mode);
    }

    public DateTime Value {
        get => value;
        set => ChangePropertyWithReload(this, ref this.value, value, ValueProp);
    }

    /// <summary>
    /// Drops the time of day, treats the date as local midnight and converts it to UTC. For
    /// example, in a UTC+2 zone midnight becomes 22:00 UTC on the previous calendar day.
    /// </summary>
    private DateTime EffectiveValue => DateTime.SpecifyKind(Value.Date, DateTimeKind.Local).ToUniversalTime();

    public override string Describe(ref bool handledNegate) {
        var day = EffectiveValue;
        // The next day starts at the following local midnight in UTC, so the selected day is the
        // half-open range from day up to, but not including, nextDay.
        var nextDay = DateTime.SpecifyKind(Value.Date.AddDays(1), DateTimeKind.Local).ToUniversalTime();
        return $"{Key} {Operator(mode, day, nextDay)}";
    }

    protected internal override void CaptureState(XElement storage) {
        // The date is saved with Unspecified kind, so the XML holds only the calendar day and no
        // offset, and ApplyCapturedState reads it back the same way.
        storage.Add(
            new XElement("value",
                new XAttribute("mode", Mode),
                DateTime.SpecifyKind(Value.Date, DateTimeKind.Unspecified)));
    }

    protected internal override void ApplyCapturedState(XElement storage) {
        var value = storage.Element("value");
        // A mode that does not parse leaves the current mode as it is.
        if (Enum.TryParse(value.Attribute("mode").Value, out DateConditionMode m))
            Mode = m;
        Value = (DateTime)value; // Must be done Last because this one invokes parameterized query
    }

    protected override Expression<Func<F, bool>> DoBuildFilter()
        => expressionBuilder(EffectiveValue, Mode);

    private static string Operator(DateConditionMode mode, DateTime day, DateTime nextDay) {
        switch (mode) {
        case DateConditionMode.OnThatDay:
            return $">= {day:u} AND < {nextDay:u}";

        case DateConditionMode.ExcludeThatDay:
            return $"< {day:u} OR >= {nextDay:u}";

        case DateConditionMode.ThatDayOrNewer:
            return $">= {day:u}";

        case DateConditionMode.BeforeThatDay:
            return $"< {day:u}";

        case DateConditionMode.NotNull:
            // The null-check modes show a checkbox symbol in place of a comparison. Any other
            // unknown mode throws.
            return "☑";

        case DateConditionMode.IsNull:
            return "☐";

        default:
            throw new ArgumentOutOfRangeException(nameof(mode));
        }
    }
}
}
