/*
 * Extension methods placed in the System.Linq namespace, so they are in scope wherever LINQ is
 * imported, that wrap Entity Framework context and query calls. Some run SQL directly, some count
 * or execute queries by enumerating them, and one turns int or long keys into gap ranges. The
 * Include overloads turn one to three property lambdas into a dotted path through the private
 * InternalInclude helpers, which end in ObjectQuery.Include(string). The remaining methods load
 * related ends on demand, notify entities before saving, and bind observable collections to an
 * object set.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using SolriNix.Basal.Tools;
using SolriNix.Basal.Tools.Public;
using SolriNix.Common;
using SolriNix.Public.Basics;
using JetBrains.Annotations;
using Contract = System.Diagnostics.Contracts.Contract;

namespace System.Linq
// ReSharper restore CheckNamespace
{
	using SolriNix.EF.Tools;

	/// <summary>
	///  Extension methods for the object query
	/// </summary>
	[ContractVerification(true), PublicAPI]
	[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
	public static partial class ObjectQueryExtensions
	{
		/// <summary>
		///  Executes the specified command and returns a value if that value is no data base null or default(T).
		/// </summary>
		/// <typeparam name="T">
		///  The Type of scalar to return
		/// </typeparam>
		/// <param name="command">
		///  The command.
		/// </param>
		[Pure, CanBeNull]
		public static T? ExecuteNullableScalar<T>(this IDbCommand command)
			where T : struct
		{
			// ExecuteScalar yields null when the command returns no rows, and DBNull.Value when
			// the first column of the first row is NULL. Both cases become a null result here.
			var r = command.ExecuteScalar();
			// The cast is an unboxing, so the boxed value must be exactly T. For example, a column
			// that comes back as long, read with T = int, throws InvalidCastException rather than
			// converting.
			if (r != null && r != DBNull.Value) return (T)r;
			return null;
		}

		/// <summary>
		///  Counts the SQLite database index friendly without using grouping or row number over rows.
		/// </summary>
		/// <typeparam name="T"> </typeparam>
		/// <param name="query"> The query that may be canceled. </param>
		/// <param name="token"> The tokens. </param>
		/// <param name="callbackMod">
		///  The callback modulo determines how often the reporting is performed.
		/// </param>
		/// <param name="callback"> The callback. </param>
		/// <returns> </returns>
		[ContractVerification(false), Pure]
		public static int CountSQLiteIndexFriendlyWithoutGrouping<T>(
			this IQueryable<T> query,
			CancellationToken token,
			int callbackMod = 1024, Action<int> callback = null)
		{
			//select just anything (because we do not need the result at all, only the count)
			var selecting = query.Select(x => String.Empty);
			//do not use the query interface here, because we do not want to use the queries count function in
			// SQLite, and there is also no obviously visible extension method
			var enumeration = selecting.AsCancellable(token, callbackMod, callback);
			// Each row is projected to an empty string, so no column data matters. Counting goes
			// through the sequence returned by AsCancellable, which receives the token and the
			// reporting settings, rather than through the query provider.
			return enumeration.Count();
		}

		/// <summary>
		///  Gets the missing ids.
		/// </summary>
		/// <typeparam name="T">
		///  The type of the entity
		/// </typeparam>
		/// <param name="source">
		///  The source.
		/// </param>
		/// <param name="keySelector">
		///  The key selector.
		/// </param>
		/// <returns>
		///  A sorted enumeration of ranges with all missing ids in the range of the sources
		///  minimum and maximum id value.
		/// </returns>
		/// <remarks>
		///  This extension method function is used for identity assignments calculation.
		/// </remarks>
		[Pure, NotNull, LinqTunnel]
		public static IEnumerable<RangeInfo<int>> GetMissingIDs<T>(
			this IQueryable<T> source, [NotNull] Expression<Func<T, int>> keySelector)
		{
			Contract.Ensures(Contract.Result<IEnumerable<RangeInfo<int>>>() != null);
			// Two steps: GetRanges groups the keys chosen by keySelector into ranges, and
			// GetMissing turns those ranges into the missing ones. This overload handles int keys.
			var ranges = source.GetRanges(keySelector);
			return ranges.GetMissing();
		}

		/// <summary>
		///  Gets the missing ids.
		/// </summary>
		/// <typeparam name="T">
		/// </typeparam>
		/// <param name="source">
		///  The source.
		/// </param>
		/// <param name="keySelector">
		///  The key selector.
		/// </param>
		/// <returns>
		/// </returns>
		[Pure, NotNull, LinqTunnel]
		public static IEnumerable<RangeInfo<long>> GetMissingIDs<T>(
			this IQueryable<T> source, [NotNull] Expression<Func<T, long>> keySelector)
		{
			Contract.Ensures(Contract.Result<IEnumerable<RangeInfo<long>>>() != null);
			// Same two steps as the int overload, for long keys; the matching GetRanges and
			// GetMissing overloads are chosen by the key type.
			var ranges = source.GetRanges(keySelector);
			return ranges.GetMissing();
		}

		/// <summary>
		///  Just executes the query without materializing them.
		/// </summary>
		/// <param name="query">
		///  The query string.
		/// </param>
		/// <param name="mergeOption">
		///  The merge option to use.
		/// </param>
		/// <returns>
		///  Returns the number of objects within the query.
		/// </returns>
		[ContractVerification(false)]
		public static int JustExecute(
			[NotNull, InstantHandle] this ObjectQuery query,
			MergeOption mergeOption)
		{
			// Execute runs the query with the given merge option. OfType<object> turns the
			// non-generic result into a typed sequence and drops null items. Count then reads the
			// whole result, so the number returned covers every non-null object the query
			// produced.
			var objects = query.Execute(mergeOption).OfType<object>();
			return objects.Count();
		}

		/// <summary>
		///  Executes the store query. For some reason the compiler cannot do this type inference fine...
		/// </summary>
		/// <typeparam name="T">
		///  The type of the element
		/// </typeparam>
		/// <param name="context">
		///  The context.
		/// </param>
		/// <param name="dummyForTypeInference">
		///  The dummy.
		/// </param>
		/// <param name="commandText">
		///  The command text.
		/// </param>
		/// <param name="parameters">
		///  The parameters.
		/// </param>
		/// <returns>
		/// </returns>
		[Pure]
		public static ObjectResult<T> ExecuteStoreQuery<T>(
			[NotNull] this ObjectContext context,
			T dummyForTypeInference,
			[NotNull] string commandText,
			[NotNull, ItemNotNull] params object[] parameters)
		{
			// This call binds to the ObjectContext instance method, not back to this extension,
			// because instance methods are chosen before extension methods. The dummy argument is
			// never read; it only lets the compiler infer T, for example from a sample value of an
			// anonymous type.
			return context.ExecuteStoreQuery<T>(commandText, parameters);
		}

		/// <summary>
		///  Creates a new instance of the ObservableCollection from the given enumeration.
		///  Hooks change events of the object set, where any removing of items from the object set is bound.
		///  Please note that this binding has a weakness: the collection chances completly after an object set commit.
		///  Also note: this is not even a realtime synchronization. You need to do the manual update. It only sinchronizes
		///  objects which are removed from the object set from now on.
		///  Also note: the observable collection must be resynchronized after using LINQ to Objects or LINQ to Entities once or
		///  more within the same entity context.
		/// </summary>
		/// <typeparam name="T">
		///  The type of the collection.
		/// </typeparam>
		/// <param name="source">
		///  The source enumeration.
		/// </param>
		/// <returns>
		///  Returns a normnal ObservableCollection with a few additional binding muss to the object set.
		/// </returns>
		[Pure, NotNull, TypicalAliases("IObjectSet", "IObjectSet<T>",
			"System.Data.Objects.IObjectSet<T>", "System.Data.Objects.ObjectSet<T>", "System.Data.Objects.ObjectSet")]
		public static DelegatedObservableCollection<T> ToDelegatedAddableObservable<T>(
			[NotNull] this ObjectSet<T> source)
			where T : class
		{
			Contract.Ensures(Contract.Result<DelegatedObservableCollection<T>>() != null);
			// A null filter makes the overload below wrap the whole object set.
			return source.ToDelegatedAddableObservable(null);
		}

		/// <summary>
		///  Converts the possibly sorted and filtered sequence to a possibly filtered delegated observable
		///  collection.
		///  Note: please especially read the remarks
		/// </summary>
		/// <typeparam name="T"> The type of the collected objects </typeparam>
		/// <param name="source">
		///  The object set.
		/// </param>
		/// <param name="sortingAndFiltering">
		///  The optional sorting and filtering function.
		/// </param>
		/// <returns>
		///  A delegated observable where are binding happens via source (Add and DeleteObject).
		///  Note: because the objectset is weekly bound here all unruly changes will be gone when you Save the ObjectContext.
		///  Simply resynchronize the collection with SaveChanges().
		/// </returns>
		[Pure, NotNull, TypicalAliases("IObjectSet", "IObjectSet<T>",
			"System.Data.Objects.IObjectSet<T>", "System.Data.Objects.ObjectSet<T>", "System.Data.Objects.ObjectSet")]
		public static DelegatedObservableCollection<T> ToDelegatedAddableObservable<T>(
			[NotNull] this ObjectSet<T> source,
			[CanBeNull, InstantHandle] Func<ObjectSet<T>, IEnumerable<T>> sortingAndFiltering)
			where T : class
		{
			Contract.Ensures(Contract.Result<DelegatedObservableCollection<T>>() != null);

			IEnumerable<T> tmp;
			// With a filter, the collection starts from whatever sequence the filter returns.
			// Without one, the object set itself, which is an IEnumerable<T>, is the starting
			// sequence.
			if (sortingAndFiltering != null)
				tmp = sortingAndFiltering(source);
			else
			{
				tmp = source;
			}
			// The set's AddObject and DeleteObject are passed as method groups, so the collection
			// is tied to this particular ObjectSet instance and its context.
			return tmp.ToDelegatedAddableObservable(
				source.AddObject,
				source.DeleteObject);
		}

		/// <summary>
		///  Will notify all objects implementing the
		///  <see cref="SolriNix.EF.Tools.IEntitySavingNotification{TContext}" /> interface of an imminent Save operation
		///  on the given context.
		/// </summary>
		/// <typeparam name="TEntity">
		///  The objects matching type of the enumeration.
		/// </typeparam>
		/// <typeparam name="TContext">
		///  The type of the context.
		/// </typeparam>
		/// <param name="source">
		///  The source enumeration.
		/// </param>
		/// <param name="context">
		///  The context.
		/// </param>
		/// <returns>
		///  The number of objects matching the interface.
		/// </returns>
		[ContractVerification(false), TypicalAliases("NotifySaveChanges"),
		 UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
		public static int NotifySaving
			<TEntity, TContext>(
			[NotNull] this IEnumerable<TEntity> source,
			[NotNull] TContext context)
			where TEntity : EntityObject
			where TContext : ObjectContext
		{
			int count = 0;
			// OfType keeps only entities that implement the interface for this context type.
			// Because the type parameter is contravariant, an entity implementing
			// IEntitySavingNotification<ObjectContext> also matches a derived context. Entities
			// are notified in source order, and an exception from one stops the loop, so later
			// entities are not notified.
			foreach (var entitySavingNotificationedModel in source.OfType<IEntitySavingNotification<TContext>>()) {
				entitySavingNotificationedModel.NotifySaving(context);
				count++;
			}
			// Example: ten entities of which three implement the interface give 3; an empty source
			// gives 0.
			return count;
		}

		/// <summary>
		///  Only loads the related end if its not already loaded.
		/// </summary>
		/// <param name="relation">
		///  The relation.
		/// </param>
		[ContractVerification(false), TypicalAliases("EnsureLoaded", "JustLoad")]
		[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
		public static void LoadIfNotLoaded([CanBeNull] this RelatedEnd relation)
		{
			// A null relation is ignored, an already loaded end is not reloaded, and an end
			// without a relationship set is skipped instead of being passed to Load.
			if (relation == null) return;
			if (!relation.IsLoaded)
				if (relation.RelationshipSet != null)
					relation.Load();
		}

		/// <summary>
		///  Only loads the related end if its not already loaded.
		/// </summary>
		/// <param name="relation">
		///  The relation.
		/// </param>
		/// <param name="mergeOption">
		///  The merge option.
		/// </param>
		[ContractVerification(false), TypicalAliases("EnsureLoaded", "JustLoad")]
		[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
		public static void LoadIfNotLoaded([CanBeNull] this RelatedEnd relation, MergeOption mergeOption)
		{
			// Same checks as the overload above. The merge option decides how the loaded entities
			// are merged with those the context already tracks.
			if (relation == null) return;
			if (!relation.IsLoaded)
				if (relation.RelationshipSet != null) {
					relation.Load(mergeOption);
				}
		}

		/// <summary>
		///  Converts an ObjectSet to an ObjectQuery.
		/// </summary>
		/// <typeparam name="T">
		/// </typeparam>
		/// <param name="source">
		///  The source.
		/// </param>
		/// <returns>
		/// </returns>
		[CanBeNull]	public static ObjectQuery<T> AsObjectQuery<T>(
			[InstantHandle, NotNull] this IQueryable<T> source)
		{
			// A direct cast that succeeds for ObjectSet<T>, which derives from ObjectQuery<T>. It
			// throws InvalidCastException for any IQueryable that is not an ObjectQuery<T>, and a
			// null source gives null.
			return (ObjectQuery<T>)source;
		}

		/// <summary>
		///  Includes the entity set holding the given object reference property.
		/// </summary>
		/// Use like this now dc.Orders.Include(order => order.Customer)...
		/// <typeparam name="T">
		///  The type the query returns.
		/// </typeparam>
		/// <typeparam name="TDummy">
		///  The type of the destination reference than is included.
		/// </typeparam>
		/// <param name="source">
		///  The source.
		/// </param>
		/// <param name="simplePropertyAccessorLambdaExpression">
		///  The simple property accessor lambda expression... like >>customer=>customer.Orders<<. 
		///  Lambda read from the left side: row to property... aaaah you know you did the same in C++
		///  using the ? : operator ;-)
		/// </param>
		/// <returns>
		/// </returns>
		/// <remarks>
		/// use like this dc.Contacts.Include(addrs => addrs.Address)
		/// </remarks>
		[CodeInspectionIgnored("CPlusPlusMacroInCSharp", "Usage as needed and recommended here"),
		 UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
		public static ObjectQuery<T> Include<T, TDummy>(
			[NotNull] this ObjectQuery<T> source,
			[NotNull] Expression<Func<T, TDummy>> simplePropertyAccessorLambdaExpression)
			where TDummy : IEntityWithKey
		{
			// The IEntityWithKey constraint limits this overload to lambdas that end in a single
			// related entity; collection properties use the overload below.
			return source.InternalInclude(simplePropertyAccessorLambdaExpression);
		}

		/// <summary>
		///  Includes the entity set holding the given object reference property.
		/// </summary>
		/// The same as:
		/// <code>source.Include(Simple Lambda Expression)</code>
		/// <typeparam name="T">
		///  The type the query returns.
		/// </typeparam>
		/// <typeparam name="TDummy">
		///  The type of the destination reference than is included
		/// </typeparam>
		/// <param name="source">
		///  The source.
		/// </param>
		/// <param name="simplePropertyAccessorLambdaExpression">
		///  The simple property accessor lambda expression... like >>customer=>customer.Orders<<.
		/// </param>
		/// Use like this now dc.Orders.Include(customer => customer.Orders)...
		/// <returns>
		/// </returns>
		[CodeInspectionIgnored("CPlusPlusMacroInCSharp", "Usage as needed and recommended here")]
		[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
		public static ObjectQuery<T> Include<T, TDummy>(
			[NotNull] this ObjectQuery<T> source,
			[NotNull] Expression<Func<T, EntityCollection<TDummy>>> simplePropertyAccessorLambdaExpression)
			where TDummy : class, IEntityWithKey
		{
			// Chosen when the lambda returns an EntityCollection, for example customer =>
			// customer.Orders. The path is built the same way as for a single reference.
			return source.InternalInclude(simplePropertyAccessorLambdaExpression);
		}

		/// <summary>
		///  Includes the entity set holding the first reference property and then the blind consequence
		///  of that entity collection reference the second simple property access expression refers to
		/// </summary>
		/// <typeparam name="T">
		/// </typeparam>
		/// <typeparam name="TDummy1">
		/// </typeparam>
		/// <typeparam name="TDummy2">
		/// </typeparam>
		/// <param name="source">
		/// </param>
		/// <param name="lambda1">
		/// </param>
		/// <param name="lambda2">
		/// </param>
		/// <returns>
		/// </returns>
		/// <remarks>
		///  use like this dc.Contacts.Include(address => address.Addresses, address => address.StateOrProvince)
		/// </remarks>
		[CodeInspectionIgnored("CPlusPlusMacroInCSharp", "Usage as needed and recommended here")]
		[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
		public static ObjectQuery<T> Include<T, TDummy1, TDummy2>(
			[NotNull] this ObjectQuery<T> source,
			[NotNull] Expression<Func<T, EntityCollection<TDummy1>>> lambda1,
			[NotNull] Expression<Func<TDummy1, TDummy2>> lambda2)
			where TDummy1 : class, IEntityWithRelationships
			where TDummy2 : IEntityWithKey
		{
			// Two-level path: the first lambda must reach a collection, and the second reaches a
			// single entity from an element of that collection.
			return source.InternalInclude(lambda1, lambda2);
		}

		/// <summary>
		/// Includes the entity set holding the first reference property and then the blind consequence
		/// of that entity collection reference the second simple property access expression refers to
		/// </summary>
		/// <typeparam name="T">
		/// </typeparam>
		/// <typeparam name="TDummy1">
		/// </typeparam>
		/// <typeparam name="TDummy2">
		/// </typeparam>
		/// <param name="source">
		/// </param>
		/// <param name="lambda1">
		/// </param>
		/// <param name="lambda2">
		/// </param>
		/// <returns>
		/// </returns>
		/// <remarks>
		/// use like this dc.Invoice.Include(order => order.Customer).Include(order => order.OrderDetails)
		/// </remarks>
		[CodeInspectionIgnored("CPlusPlusMacroInCSharp", "Usage as needed and recommended here")]
		[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
		public static ObjectQuery<T> Include<T, TDummy1, TDummy2>(
			[NotNull] this ObjectQuery<T> source,
			[NotNull] Expression<Func<T, EntityCollection<TDummy1>>> lambda1,
			[NotNull] Expression<Func<TDummy1, EntityCollection<TDummy2>>> lambda2)
			where TDummy1 : class, IEntityWithRelationships
			where TDummy2 : class, IEntityWithKey
		{
			// Two-level path in which both steps are collections.
			return source.InternalInclude(lambda1, lambda2);
		}

		/// <summary>
		///  Includes the entity set holding the first and second reference property and then the blind consequence of
		///  that entity collection reference the third simple property access expression refers to
		/// </summary>
		/// <typeparam name="T">
		/// </typeparam>
		/// <typeparam name="TDummy1">
		/// </typeparam>
		/// <typeparam name="TDummy2">
		/// </typeparam>
		/// <typeparam name="TDummy3">
		/// </typeparam>
		/// <param name="source">
		/// </param>
		/// <param name="lambda1">
		/// </param>
		/// <param name="lambda2">
		/// </param>
		/// <param name="lambda3">
		/// </param>
		/// <returns>
		/// </returns>
		/// <remarks>
		///  use like this
		///  dc.Invoice.Include(order => order.Customer).Include(order => order.OrderDetails).Include(order=>order.StateProvince)         
		/// </remarks>
		[CodeInspectionIgnored("CPlusPlusMacroInCSharp", "as needed and recommended here")]
		[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
		public static ObjectQuery<T> Include<T, TDummy1, TDummy2, TDummy3>(
			[NotNull] this ObjectQuery<T> source,
			[NotNull] Expression<Func<T, EntityCollection<TDummy1>>> lambda1,
			[NotNull] Expression<Func<TDummy1, EntityCollection<TDummy2>>> lambda2,
			[NotNull] Expression<Func<TDummy2, TDummy3>> lambda3)
			where TDummy1 : class, IEntityWithRelationships
			where TDummy2 : class, IEntityWithRelationships
			where TDummy3 : IEntityWithKey
		{
			// Three-level path: two collection steps followed by a single entity.
			return source.InternalInclude(lambda1, lambda2, lambda3);
		}

		/// <summary>
		///  Includes the entity set holding the first and second reference property and then the blind consequence of
		///  that entity collection reference the third simple property access expression refers to
		/// </summary>
		/// <typeparam name="T">
		/// </typeparam>
		/// <typeparam name="TDummy1">
		/// </typeparam>
		/// <typeparam name="TDummy2">
		/// </typeparam>
		/// <typeparam name="TDummy3">
		/// </typeparam>
		/// <param name="source">
		/// </param>
		/// <param name="lambda1">
		/// </param>
		/// <param name="lambda2">
		/// </param>
		/// <param name="lambda3">
		/// </param>
		/// <returns>
		/// </returns>
		/// <remarks>
		///  use like this
		///  dc.Contacts.Include(address => address.Addresses).Include(address => address.Invoices).Include(invoice=>invoice.StateProvinceReference)
		/// </remarks>
		[CodeInspectionIgnored("CPlusPlusMacroInCSharp", "in as needed case"),
		 UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
		[Contracts.API("Independent case of reusing code", "We button trust our usage")]
		public static ObjectQuery<T> Include<T, TDummy1, TDummy2, TDummy3>(
			[NotNull] this ObjectQuery<T> source,
			[NotNull] Expression<Func<T, EntityCollection<TDummy1>>> lambda1,
			[NotNull] Expression<Func<TDummy1, EntityCollection<TDummy2>>> lambda2,
			[NotNull] Expression<Func<TDummy2, EntityCollection<TDummy3>>> lambda3)
			where TDummy1 : class, IEntityWithRelationships
			where TDummy2 : class, IEntityWithRelationships
			where TDummy3 : class, IEntityWithKey
		{
			// Three-level path made only of collection steps. Overload resolution picks this one
			// over the previous overload when the third lambda returns an EntityCollection.
			return source.InternalInclude(lambda1, lambda2, lambda3);
		}

		[CodeInspectionIgnored("CPlusPlusMacroInCSharp", "Satisfy Contracts")]
		[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
		private static ObjectQuery<T> InternalInclude<T, TDummy>(
			[NotNull] this ObjectQuery<T> source,
			[NotNull] Expression<Func<T, TDummy>> simplePropertyAccessorLambdaExpression)
		{
			// default(T) only fixes the type for the GetPropertyName call. The resulting name goes
			// to the string Include of ObjectQuery<T>, an instance method, so this does not
			// recurse into the lambda overloads above.
			var nameOrNull = default(T).GetPropertyName(simplePropertyAccessorLambdaExpression);
			return source.Include(nameOrNull);
		}

		/// <summary>
		///  Internals the include.
		/// </summary>
		/// <typeparam name="T">
		/// </typeparam>
		/// <typeparam name="TDummy1">
		/// </typeparam>
		/// <typeparam name="TDummy2">
		/// </typeparam>
		/// <param name="source">
		///  The source.
		/// </param>
		/// <param name="lambda1">
		///  The lambda1.
		/// </param>
		/// <param name="lambda2">
		///  The lambda2.
		/// </param>
		/// <returns>
		/// </returns>
		[NotNull]
		[DebuggerStepThrough]
		private static ObjectQuery<T> InternalInclude<T, TDummy1, TDummy2>(
			[NotNull] this ObjectQuery<T> source,
			[NotNull] Expression<Func<T, EntityCollection<TDummy1>>> lambda1,
			[NotNull] Expression<Func<TDummy1, TDummy2>> lambda2)
			where TDummy1 : class, IEntityWithRelationships
		{
			// Each lambda is resolved against its own element type; the second uses TDummy1
			// because it is written against an element of the first collection.
			var name1 = default(T).GetPropertyName(lambda1);
			var name2 = default(TDummy1).GetPropertyName(lambda2);
			// The char joins the names with a dot, so names Orders and Details form the path
			// Orders.Details, the dotted form Include uses for nested navigation.
			var name  = name1 + '.' + name2;
			return source.Include(name);
		}

		/// <summary>
		///  Internals the include.
		/// </summary>
		/// <typeparam name="T">
		/// </typeparam>
		/// <typeparam name="TDummy1">
		/// </typeparam>
		/// <typeparam name="TDummy2">
		/// </typeparam>
		/// <typeparam name="TDummy3">
		/// </typeparam>
		/// <param name="source">
		///  The source.
		/// </param>
		/// <param name="lambda1">
		///  The lambda1.
		/// </param>
		/// <param name="lambda2">
		///  The lambda2.
		/// </param>
		/// <param name="lambda3">
		///  The lambda3.
		/// </param>
		/// <returns>
		/// </returns>
		[NotNull]
		[DebuggerStepThrough]
		[Contracts.API("Tested in SampleShop.Test")]
		private static ObjectQuery<T> InternalInclude<T, TDummy1, TDummy2, TDummy3>(
			[NotNull] this ObjectQuery<T> source,
			[NotNull] Expression<Func<T, EntityCollection<TDummy1>>> lambda1,
			[NotNull] Expression<Func<TDummy1, EntityCollection<TDummy2>>>
				lambda2,
			[NotNull]
			Expression<Func<TDummy2, TDummy3>>
				lambda3)
			where TDummy1 : class, IEntityWithRelationships
			where TDummy2 : class, IEntityWithRelationships
		{
			var name1 = default(T).GetPropertyName(lambda1);
			var name2 = default(TDummy1).GetPropertyName(lambda2);
			var name3 = default(TDummy2).GetPropertyName(lambda3);

			// Names Orders, Details and Product give the path Orders.Details.Product.
			var name = name1 + '.' + name2 + '.' + name3;
			return source.Include(name);
		}

		/// <summary>
		///  Includes all navigation properties of an EP Object model, including all related entities not only.
		/// </summary>
		/// <typeparam name="T">
		///  The type the source ObjectQuery is supplied with.
		/// </typeparam>
		/// <param name="source">
		///  The source.
		/// </param>
		/// <returns>
		/// </returns>
		[Pure, UsedImplicitly(ImplicitUseTargetFlags.WithMembers), NotNull, LinqTunnel]
		public static ObjectQuery<T> IncludeAllNavigationProperties<T>(
			[NotNull, InstantHandle] this ObjectQuery<T> source)
		{
			Contract.Requires<ArgumentNullException>(source != null);
			Contract.Ensures(Contract.Result<ObjectQuery<T>>() != null);

			// Reflection keeps the writable public properties that carry the navigation attribute.
			// SingleOrDefault throws InvalidOperationException if a property has that attribute
			// more than once, and a property without it yields null and is skipped.
			var properties =
				from p in typeof (T).GetProperties()
				let attrib = p.GetCustomAttributes<EdmRelationshipNavigationPropertyAttribute>(true).SingleOrDefault()
				where p.CanWrite && attrib != null
				select p.Name;

			// Each name adds one Include to the query returned by the previous step, starting from
			// source. Only T's own navigation properties are included, not the navigation
			// properties of related entities. When none are found, the source is returned
			// unchanged.
			return properties.Aggregate(source, (current, navProp) => current.Include(navProp));
		}
	}
}
