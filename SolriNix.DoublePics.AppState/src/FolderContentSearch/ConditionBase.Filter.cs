/*
 * The filter side of ConditionBase: BuildFilter takes the condition's expression over the entities
 * and a file (DoBuildFilter2, which by default widens the file-only DoBuildFilter) and inverts it
 * when Negate is set. The static builders shared by the numeric, date and orientation conditions
 * turn a value and a mode into a predicate over the file, for one value per file or for a
 * sequence of values, of which any may match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SolriNix.DoublePics.StoreModel;
using SolriNix.Public.DoublePics.REST.Types;
using LinqKit;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
    public abstract partial class ConditionBase
    {
        internal Expression<Func<DoublePicsEntities, File, bool>> BuildFilter()
        {
            var filter = DoBuildFilter2();
            if (filter == null || !Negate)
                return filter;
            return Expression.Lambda<Func<DoublePicsEntities, File, bool>>(Expression.Not(filter.Body), filter.Parameters);
        }

        /// <summary>
        /// Widens DoBuildFilter by a context parameter that the expression does not use.
        /// </summary>
        protected virtual Expression<Func<DoublePicsEntities, File, bool>> DoBuildFilter2()
        {
            return WithContext(DoBuildFilter());
        }

        internal static Expression<Func<DoublePicsEntities, File, bool>> WithContext(Expression<Func<File, bool>> filter)
        {
            if (filter == null)
                return null;
            return Expression.Lambda<Func<DoublePicsEntities, File, bool>>(filter.Body,
                Expression.Parameter(typeof(DoublePicsEntities), "context"), filter.Parameters[0]);
        }

        /// <summary>
        /// Example: 1000 with GreaterThan over f =&gt; f.Size gives f =&gt; f.Size &gt; 1000.
        /// </summary>
        protected static Expression<Func<File, bool>> ExpressionBuilder(long value, NumericConditionMode mode, Expression<Func<File, long?>> valueExtractor)
        {
            Expression<Func<long?, bool>> test = NumericTest(value, mode);
            Expression<Func<File, bool>> result = f => test.Invoke(valueExtractor.Invoke(f));
            return result.Expand();
        }

        protected static Expression<Func<File, bool>> ExpressionBuilder(long value, NumericConditionMode mode, Expression<Func<File, IEnumerable<long?>>> valuesExtractor)
        {
            Expression<Func<long?, bool>> test = NumericTest(value, mode);
            Expression<Func<File, bool>> result = f => valuesExtractor.Invoke(f).Any(v => test.Invoke(v));
            return result.Expand();
        }

        /// <summary>
        /// value is the UTC start of the chosen day; the day ends at the following local midnight.
        /// </summary>
        protected static Expression<Func<File, bool>> ExpressionBuilder(DateTime value, DateConditionMode mode, Expression<Func<File, DateTime?>> valueExtractor)
        {
            Expression<Func<DateTime?, bool>> test = DateTest(value, mode);
            Expression<Func<File, bool>> result = f => test.Invoke(valueExtractor.Invoke(f));
            return result.Expand();
        }

        protected static Expression<Func<File, bool>> ExpressionBuilder(DateTime value, DateConditionMode mode, Expression<Func<File, IEnumerable<DateTime?>>> valuesExtractor)
        {
            Expression<Func<DateTime?, bool>> test = DateTest(value, mode);
            Expression<Func<File, bool>> result = f => valuesExtractor.Invoke(f).Any(v => test.Invoke(v));
            return result.Expand();
        }

        /// <summary>
        /// Files with an image of the given orientation; a missing orientation counts as the
        /// default one.
        /// </summary>
        protected static Expression<Func<File, bool>> BuildImageOrientationExpression(ImageOrientation orientation)
        {
            if (orientation == default(ImageOrientation))
                return f => f.Images.Any(i => i.Metadata == null || i.Metadata.OrientationField == null);
            ImageOrientation? wanted = orientation;
            return f => f.Images.Any(i => i.Metadata != null && i.Metadata.OrientationField == wanted);
        }

        private static Expression<Func<long?, bool>> NumericTest(long value, NumericConditionMode mode)
        {
            switch (mode)
            {
                case NumericConditionMode.Equals:
                    return v => v == value;
                case NumericConditionMode.Unequal:
                    return v => v != null && v != value;
                case NumericConditionMode.GreaterThan:
                    return v => v > value;
                case NumericConditionMode.LessThan:
                    return v => v < value;
                case NumericConditionMode.NotNull:
                    return v => v != null;
                case NumericConditionMode.IsNull:
                    return v => v == null;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode));
            }
        }

        private static Expression<Func<DateTime?, bool>> DateTest(DateTime day, DateConditionMode mode)
        {
            DateTime nextDay = day.ToLocalTime().AddDays(1).ToUniversalTime();
            switch (mode)
            {
                case DateConditionMode.OnThatDay:
                    return v => v >= day && v < nextDay;
                case DateConditionMode.ExcludeThatDay:
                    return v => v < day || v >= nextDay;
                case DateConditionMode.ThatDayOrNewer:
                    return v => v >= day;
                case DateConditionMode.BeforeThatDay:
                    return v => v < day;
                case DateConditionMode.NotNull:
                    return v => v != null;
                case DateConditionMode.IsNull:
                    return v => v == null;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode));
            }
        }
    }
}
