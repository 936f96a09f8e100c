/*
 * Helpers for LinqKit predicate expressions and for Entity Framework navigation entries. Not wraps
 * a predicate body in a logical NOT over the same parameters. OrExtended and AndExtended combine
 * two predicates, treat a null operand as absent, and expand the result so the Invoke calls added
 * by PredicateBuilder are inlined for the query provider. LoadIfNotLoaded loads a reference or
 * collection at most once and reports whether it did.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq.Expressions;
using JetBrains.Annotations;

namespace LinqKit
{
	public static class SolriNixExtensions
	{
		/// <summary>
		///     Negates the predicate.
		/// </summary>
		public static Expression<Func<T, bool>> Not<T>(this Expression<Func<T, bool>> expression)
		{
			var result = Expression.Not(expression.Body);
			return Expression.Lambda<Func<T, bool>>(result, expression.Parameters);
		}

		/// <summary>
		///     Negates the predicate.
		/// </summary>
		public static Expression<Func<T1, T2, bool>> Not<T1, T2>(this Expression<Func<T1, T2, bool>> expression)
		{
			// The two-parameter form expands first, so nested Invoke calls are inlined before
			// negating; the one-parameter form negates the body as it is given.
			var expr = expression.Expand();

			var result = Expression.Not(expr.Body);
			return Expression.Lambda<Func<T1, T2, bool>>(result, expr.Parameters);
		}

		/// <summary>
		///     Combines both predicates with OR; a <c>null</c> operand is ignored.
		/// </summary>
		[CanBeNull]
		public static Expression<Func<T, bool>> OrExtended<T>([CanBeNull] this Expression<Func<T, bool>> expr1,
			Expression<Func<T, bool>> expr2)
		{
			Expression<Func<T, bool>> e1 = expr1 != null ? expr1.Expand() : null;
			Expression<Func<T, bool>> e2 = expr2 != null ? expr2.Expand() : null;
			// Example: null OR p returns p, null OR null returns null, and p OR q returns one
			// expanded lambda; a loop can therefore start from null and add predicates.
			if (e1 == null || e2 == null)
				return e1 ?? e2;
			return PredicateBuilder.Or(e1, e2).Expand();
		}

		[CanBeNull]
		public static Expression<Func<T, bool>> AndExtended<T>([CanBeNull] this Expression<Func<T, bool>> expr1,
			Expression<Func<T, bool>> expr2)
		{
			Expression<Func<T, bool>> e1 = expr1 != null ? expr1.Expand() : null;
			Expression<Func<T, bool>> e2 = expr2 != null ? expr2.Expand() : null;
			if (e1 == null || e2 == null)
				return e1 ?? e2;
			return PredicateBuilder.And(e1, e2).Expand();
		}

		public static bool LoadIfNotLoaded<TEntity, TElement>(this DbReferenceEntry<TEntity, TElement> reference)
			where TEntity : class
		{
			// An added or detached entity has no stored row to load from, and an already loaded
			// navigation is not queried again; false means no Load was issued.
			if ((reference.EntityEntry.State == EntityState.Added) ||
			    (reference.EntityEntry.State == EntityState.Detached) ||
				(reference.IsLoaded))
				return false;
			reference.Load();
			return true;
		}

		public static bool LoadIfNotLoaded(this DbReferenceEntry reference)
		{
			if ((reference.EntityEntry.State == EntityState.Added) ||
			    (reference.EntityEntry.State == EntityState.Detached) ||
				(reference.IsLoaded))
				return false;
			reference.Load();
			return true;
		}

		public static bool LoadIfNotLoaded<TEntity, TElement>(this DbCollectionEntry<TEntity, TElement> collection)
			where TEntity : class
		{
			if ((collection.EntityEntry.State == EntityState.Added) ||
			    (collection.EntityEntry.State == EntityState.Detached) ||
				(collection.IsLoaded))
				return false;
			collection.Load();
			return true;
		}

		public static bool LoadIfNotLoaded(this DbCollectionEntry collection)
		{
			if ((collection.EntityEntry.State == EntityState.Added) ||
			    (collection.EntityEntry.State == EntityState.Detached) ||
				(collection.IsLoaded))
				return false;
			collection.Load();
			return true;
		}
	}
}
