/*
 * Adds an extension method that returns the ObjectContext behind any IObjectContextAdapter, such
 * as a DbContext, so callers need no cast to the adapter interface.
 */
using JetBrains.Annotations;

namespace SolriNix.EF.Tools
{
    using System.Data.Entity;
    using System.Data.Entity.Core.Objects;
    using System.Data.Entity.Infrastructure;

    public static class DbContextExtensions
    {
        /// <summary>
        /// Gets the underlying object context.<br />
        /// This method is just a shortcut for <see cref="IObjectContextAdapter.ObjectContext"/> and only
        /// provided for convenience.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>ObjectContext.</returns>
        /// <seealso cref="IObjectContextAdapter.ObjectContext"/>
        [NotNull]
        public static ObjectContext GetUnderlyingObjectContext([NotNull] this IObjectContextAdapter context)
        {
            // The argument must not be null; a null context throws NullReferenceException here.
            return context.ObjectContext;
        }


    }

}
