/*
 * Offers two reflection helpers. The first scans every assembly loaded in an app domain for
 * non-abstract types assignable to a given type, skipping any assembly whose types cannot be
 * loaded. The second wraps a property of a source object as a read/write accessor. The lambda
 * overload checks that the lambda is a direct property access, pulls out the PropertyInfo and
 * hands it to the PropertyInfo overload. That overload requires a readable and writable property,
 * picks up an optional Description attribute and wraps the getter and setter in closures.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using SolriNix.Public.Basics;
using JetBrains.Annotations;

namespace SolriNix.Common
{
    /// <summary>
    /// Little utilities regarding the reflection mechanism.
    /// </summary>
    public static class ReflectionTools
    {
        #region Public Methods

        /// <summary>
        /// Gets all types that implement the given <typeparamref name="T"/> in the <see cref="AppDomain.CurrentDomain"/>.
        /// </summary>
        /// <typeparam name="T">Any type.</typeparam>
        /// <returns>An enumeration of (non-interface and non-abstract) types.</returns>
        public static IEnumerable<Type> GetAllMatchingTypesInCurrentAppDomain<T>()
        {
            return AppDomain.CurrentDomain.GetAllMatchingTypesInAppDomain<T>();
        }

        /// <summary>
        /// Gets all types that implement the given <typeparamref name="T"/> in the appDomain.
        /// </summary>
        /// <typeparam name="T">Any type.</typeparam>
        /// <param name="appDomain">The <see cref="AppDomain"/>.</param>
        /// <returns>
        /// An enumeration of (non-interface and non-abstract) types.
        /// </returns>
        [NotNull]
        public static IEnumerable<Type> GetAllMatchingTypesInAppDomain<T>(this AppDomain appDomain)
        {
            var typeOfT = typeof(T);

            // The assembly list is taken when the method is called. Types are loaded and filtered
            // only when the result is enumerated, and again on every enumeration. The IsAbstract
            // test also drops interfaces, and T itself is included if it is concrete.
            return from asm in appDomain.GetAssemblies()
                   from t in TryGetTypes(asm)
                   where typeOfT.IsAssignableFrom(t) && !t.IsAbstract
                   select t;
        }

        /// <summary>
        /// Creates a property accessor wrapping source.
        /// </summary>
        /// <typeparam name="TSource">The source type.</typeparam>
        /// <typeparam name="TProp">The property type.</typeparam>
        /// <param name="propertyLambda">Like <c>() => MyProperty</c>.</param>
        /// <param name="source">The current source, which might be changed.</param>
        /// <returns>A new <see cref="IGenericValuePropertyWithName{T}"/> implementation wrapping the property on <paramref name="source"/>.</returns>
        public static IGenericValuePropertyWithName<TProp> CreatePropertyAccessor<TSource, TProp>(this TSource source, Expression<Func<TSource, TProp>> propertyLambda)
        {
            System.ComponentModel.DescriptionAttribute descAttrib;
            // The Description attribute is looked up here but then discarded.
            return CreatePropertyAccessor(source, propertyLambda, out descAttrib);
        }

        /// <summary>
        /// Creates a property accessor wrapping source.
        /// </summary>
        /// <typeparam name="TSource">The source type.</typeparam>
        /// <typeparam name="TProp">The property type.</typeparam>
        /// <param name="propertyLambda">Like <c>() => MyProperty</c>.</param>
        /// <param name="source">The current source, which might be changed.</param>
        /// <param name="descAttrib">The desc attribute of the property, if any.</param>
        /// <returns>A new <see cref="IGenericValuePropertyWithName{T}"/> implementation wrapping the property on <paramref name="source"/>.</returns>
        public static IGenericValuePropertyWithName<TProp> CreatePropertyAccessor<TSource, TProp>(this TSource source, Expression<Func<TSource, TProp>> propertyLambda, out System.ComponentModel.DescriptionAttribute descAttrib)
        {
            // The body must be a bare member access. If TProp differs from the property type, the
            // body is a conversion node and this cast throws an InvalidCastException.
            var me = (MemberExpression)propertyLambda.Body;

            // Rejects chained accesses such as x => x.A.B, whose target is the member x.A rather
            // than the lambda parameter.
            if (me.Expression != propertyLambda.Parameters.Single())
            {
                throw new ArgumentException("Only direct properties allowed!", "propertyLambda");
            }

            // A field access passes the checks above but fails this cast with an
            // InvalidCastException.
            return CreatePropertyAccessor<TProp>((PropertyInfo)me.Member, source, out descAttrib);
        }

        /// <summary>
        /// Creates a property accessor wrapping an object's property.
        /// </summary>
        /// <typeparam name="TProp">The property type.</typeparam>
        /// <param name="pi">The property info.</param>
        /// <param name="source">The current source, which might be changed.</param>
        /// <param name="descAttrib">The desc attribute of the property, if any.</param>
        /// <returns>A new <see cref="IGenericValuePropertyWithName{T}"/> implementation wrapping the property.</returns>
        public static IGenericValuePropertyWithName<TProp> CreatePropertyAccessor<TProp>(PropertyInfo pi, object source, out System.ComponentModel.DescriptionAttribute descAttrib)
        {
            // Wrapping requires both a getter and a setter, because the accessor supports both
            // reading and writing.
            if (!(pi.CanRead && pi.CanWrite))
            {
                throw new ArgumentException("Property is not read/write!", "propertyLambda");
            }

            // The result is null when the attribute is absent. Passing true also counts attributes
            // inherited from base declarations.
            descAttrib = pi.GetCustomAttributes(true).OfType<System.ComponentModel.DescriptionAttribute>().SingleOrDefault();

            // The closures capture pi and source, so every get or set runs reflection against that
            // same instance. The TProp cast in the getter fails only when a value is read; for
            // example, an int property wrapped as long throws an InvalidCastException on the first
            // read.
            return new GenericPropertyWrapper<TProp>(
                () => (TProp)pi.GetValue(source, null),
                newVal => pi.SetValue(source, newVal, null),
                pi.Name,
                descAttrib != null ? descAttrib.Description : null);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Try to retrieve all types from <paramref name="asm"/>...
        /// </summary>
        /// <param name="asm">The asm.</param>
        /// <returns>...or empty enumeration if there is a problem.</returns>
        private static IEnumerable<Type> TryGetTypes(Assembly asm)
        {
            try
            {
                // GetTypes throws a ReflectionTypeLoadException when any type in the assembly
                // cannot be loaded.
                return asm.GetTypes();
            }
            catch (Exception)
            {
                // Any failure drops the whole assembly, including the types that did load.
                return Enumerable.Empty<Type>();
            }
        }
        #endregion
    }
}
