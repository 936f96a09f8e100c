/*
 * ChangeAndNotify with the property named by a parameterless lambda over the object's own
 * property, as in "() => Name" inside a setter; the name is that of the accessed member.
 */
using System;
using System.Linq.Expressions;

namespace SolriNix.Common
{
    public static class ClosureNotifyExtensions
    {
        public static bool ChangeAndNotify<T>(this INotifyPropertyChangedEventHandlerAccess obj, ref T field, T value, Expression<Func<T>> property)
        {
            return obj.ChangeAndNotify(ref field, value, ((MemberExpression)property.Body).Member.Name);
        }
    }
}
