/*
 * Static extension helpers over an ObjectContext's ObjectStateManager and connection, with no
 * shared state between calls. Pending entries are read from the state manager, wrapped in
 * ObjectStateEntryWrapper, and rendered as XML grouped by entity set. That XML becomes a string
 * for NLog output or for a bug report's applicationDetails. Other paths detach every tracked
 * entity and then dispose the context, open a connection and close it through a returned
 * disposable, build entity connection strings and a connection id from provider settings, and run
 * scripts block by block.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;
using SolriNix.Common;
using SolriNix.Common.BugServiceReference;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.EF.Tools
{
	/// <summary>
	/// Some wrappers around the ugly/middle-level functions from EntityFramework, which
	/// are mainly used for <see cref="ObjectContext"/>-data bookkeeping.
	/// </summary>
	public static class ContextTools
	{
		/// <summary>
		/// Flag combination passed to GetObjectStateEntries to select every entry with pending
		/// changes; Unchanged and Detached entries are left out.
		/// </summary>
		public const EntityState AnyModificationState =
			EntityState.Added | EntityState.Deleted | EntityState.Modified;

		#region DisposeAndDetachAllEntities 

		/// <summary>
		/// The extension parameter is passed by ref as a local copy, so only that copy is disposed
		/// and set to null; the caller's variable keeps pointing at the disposed context.
		/// </summary>
		public static Int32 DisposeAndDetachAllEntities(this ObjectContext context, [CanBeNull] Logger logger, Boolean reverseOrder = true)
		{
			return DisposeAndDetachAllEntities(ref context, logger, reverseOrder);
		}

		/// <summary>
		/// Disposes the <see cref="ObjectContext"/> by calling<code><![CDATA[ 
		///   <context>=null; context.Dispose(); ]]>
		/// </code>
		/// <para>But before doing the above, all contained elements
		/// are <see cref="ObjectContext.Detach"/> './d, resulting in improved memory/ressource
		/// deallocation.</para>
		/// </summary>
		/// <param name="context"></param>
		/// <param name="logger"></param>
		/// <param name="reverseOrder">
		/// use <c>true</c> (=default), to detach data in reverse order
		/// </param>
		public static Int32 DisposeAndDetachAllEntities<T>(ref T context, [CanBeNull] Logger logger, Boolean reverseOrder = true)
			where T : ObjectContext
		{
			// Checked before the try block, so a null context throws without the finally block
			// running.
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}

			try
			{
				// ToList takes a snapshot because Detach changes the state manager during the
				// loop. Relationship entries are skipped, and only EntityObject-derived entities
				// are detached; any other tracked objects are simply dropped with the disposed
				// context.
				var detachThese = context
					.ObjectStateManager
					.GetObjectStateEntries(EntityState.Unchanged | AnyModificationState)

					.Where(ose => !ose.IsRelationship && ose.Entity is EntityObject)
					.Select(ose => (EntityObject)ose.Entity)
					.ToList();

				// Reverses the order in which the state manager returned the entries; with false
				// they are detached in that order.
				if (reverseOrder)
				{
					detachThese.Reverse();
				}
	
				var objectsDetached = 0;
				foreach (EntityObject data in detachThese)
				{
					// Added, Modified and Deleted entities lose their pending changes when
					// detached, so each one is logged as a warning before removal.
					if (data.EntityState != EntityState.Unchanged && logger != null)
					{
						logger.Warn(
							"detaching dirty (={0}) entity [{1}]: {2}",
							data.EntityState, data.EntityKey, data);
					}

					context.Detach(data);
					
					objectsDetached++;

					// Progress trace every 8192 detaches, for example at 8192 and 16384, so large
					// contexts do not flood the log.
					if (logger != null && objectsDetached%8192 == 0)
					{
						logger.Trace("...detaching... ({0:n0})", objectsDetached);
					}
				}

				return objectsDetached;
			}
			finally
			{
				// Runs even when Detach throws, so the context is always disposed and the ref
				// variable set to null; the return value is only reached on success.
				DisposableHelpers.DisposeAndSetNull(ref context);
			}

		}

		#endregion DisposeAndDetachAllEntities 

		/// <summary>
		/// This method calls <see cref="ObjectContext.SaveChanges"/> and logs
		/// a better message into <paramref name="logger"/> in case there was
		/// an exception of type <see cref="UpdateException"/> on <see cref="ObjectContext.SaveChanges"/>.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="logger"></param>
		/// <returns></returns>
		public static Int32 SaveChangesWithUpdateExceptionLogging([NotNull] this ObjectContext context, [NotNull] Logger logger)
		{
			if (context == null) throw new ArgumentNullException("context");
			if (logger == null) throw new ArgumentNullException("logger");

			try
			{
				return context.SaveChanges();
			}
			catch (UpdateException ex)
			{
				Int32 errorCounter = 0;
				// Each entry that the failed save reports is logged as an error, followed by one
				// warning per field change from its wrapper, numbered from 1.
				foreach (var wrapper in ex.StateEntries.Select(ose => new ObjectStateEntryWrapper(ose)))
				{
					logger.Error("Entry#{0}: {1}", ++errorCounter, wrapper);
					foreach (var change in wrapper.Changes)
					{
						logger.Warn("M[{0}] F[{1}]: B[{2}] -> A[{3}] ; E[{4}]",
									change.Modified, change.FieldName, change.Before, change.After, change.Error);
					}
				}
				// Rethrows the original exception with its stack, so logging never swallows the
				// failure.
				throw;
			}
		}

		/// <summary>
		/// Gracefully opens the connection of the <see cref="ObjectContext"/> and
		/// ensures the connection to be closed when the Dispose-methodn on the result
		/// is called.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="failIfAlreadyOpen"></param>
		/// <param name="onlyCloseWhenOpened"></param>
		/// <returns></returns>
		public static IDisposableWithInfo EnsureConnectionIsOpen(this ObjectContext context,
																 Boolean failIfAlreadyOpen = true,
																 Boolean onlyCloseWhenOpened = true)
		{
			// Records whether this call opened the connection, which decides what the returned
			// disposable closes.
			var opened = false;
			DbConnection conn = context.Connection;
			if (conn.State != ConnectionState.Open)
			{
				conn.Open();
				opened = true;
			}
			else if (failIfAlreadyOpen)
			{
				// With the default true, an already open connection is an error; pass false to
				// reuse it.
				throw new InvalidOperationException("Connection is already open!");
			}
			return new PureDisposableHelper(
				() =>
					{
						// By default Dispose closes only a connection this call opened; for
						// example, already open with failIfAlreadyOpen false leaves it open.
						// Passing onlyCloseWhenOpened false closes it in every case.
						if (opened || !onlyCloseWhenOpened)
						{
							conn.Close();
						}


					}, isRethrowErrorsActive: true);
		}

		#region GetEntities 

		/// <summary>
		/// The temporary EntityConnection exists only to load the metadata workspace from the
		/// string; the returned connection pairs that workspace with the given DbConnection.
		/// </summary>
		public static EntityConnection CreateConnection(DbConnection connection, String metaData)
		{
			string cs = CreateConnectionString(connection, metaData);
			try
			{
				// The using block disposes only the temporary connection; the returned one belongs
				// to the caller.
				using (var conn = new EntityConnection(cs))
				{
					return new EntityConnection(conn.GetMetadataWorkspace(), connection);
				}
			}
			catch (Exception e)
			{
				// Any failure is wrapped; the generated connection string is left out of the
				// message.
				throw new Exception("Could not use extracted connectionstring", e);
			}
		}

		public static String CreateConnectionString(DbConnection connection, string metaData)
		{
			// Provider is taken from the namespace of the connection's type, for example
			// SqlConnection gives System.Data.SqlClient.
			var cb = new EntityConnectionStringBuilder
						 {
							 Metadata = metaData,
							 ProviderConnectionString =
								 connection.ConnectionString,
							 Provider = connection.GetType().Namespace,
						 };
			return cb.ToString();
		}
		
		public static String GetChangesDebugString(UpdateException ex)
		{
			// The casts to String in these overloads pick the title-taking overload; all of them
			// end in GetChangesDebugString(title, ex, contexts).
			return GetChangesDebugString((String)null, ex);
		}

		public static String GetChangesDebugString(String title, UpdateException ex)
		{
			// The null goes in as the params array, so only the exception's state entries are
			// rendered.
			return GetChangesDebugString(title, ex, null);
		}

		public static String GetChangesDebugString(params ObjectContext[] contexts)
		{
			return GetChangesDebugString((String)null, contexts);

		}
		public static String GetChangesDebugString(String title, params ObjectContext[] contexts)
		{
			return GetChangesDebugString(title, null, contexts);
		}


		public static XElement GetChangesDebugXml(params ObjectContext[] contexts)
		{
			return GetChangesDebugXml((String)null, contexts);
		}

		public static XElement GetChangesDebugXml(String title, params ObjectContext[] contexts)
		{
			return GetChangesDebugXml(title, null, contexts);
		}

		public static XElement GetChangesDebugXml(String title, Exception ex, params ObjectContext[] contexts)
		{
			// Starts with the exception's entries, or null when there are none.
			var result = GetUpdateExceptionStateEntries(ex);

			if (contexts != null)
			{
				// The Contexts wrapper is built only if at least one context has a state manager;
				// otherwise the result stays the exception element or null.
				if (contexts.Any(c => c != null && c.ObjectStateManager != null))
				{
					// extract inner element and display it within a Context-element
					var originalResult = result;
					// The count attribute is the array length, which also counts null slots.
					result = new XElement("Contexts", new XAttribute("count", contexts.Length));
					if (originalResult != null) { result.Add(originalResult); }

					foreach (ObjectContext context in contexts)
					{
						if (context == null) { continue; }
						// Each context is rendered on its own so its changes sit under a Context
						// element carrying its container name and type.
						var changes = GetChangesDebugXml(
							GetAllChanges(new ObjectContext[] { context }));

						var contextDetails = new XElement("Context", changes);
						contextDetails.Add(new XAttribute("name", context.DefaultContainerName));
						contextDetails.Add(new XAttribute("type", context.GetType().AssemblyQualifiedName));

						result.Add(contextDetails);
					}
				}
			}

			// The title is attached only when there is an element to carry it.
			if (result != null && !String.IsNullOrEmpty(title))
			{
				result.Add(new XAttribute("title", title));
			}
			return result;
		}

		public static XElement GetUpdateExceptionStateEntries(Exception ex)
		{
			var updateException = ex as UpdateException;

			// Returns null for any exception that is not an UpdateException or that carries no
			// state entries.
			if (updateException == null || updateException.StateEntries == null ||
				updateException.StateEntries.Count <= 0)
			{
				return null;
			}

			return
				new XElement("UpdateExceptionStateEntries",
							 GetChangesDebugXml(updateException.StateEntries));
		}

		public static IEnumerable<XElement> GetChangesDebugXml(IEnumerable<ObjectStateEntry> changes)
		{
			// Lazy: entries are grouped and rendered only when enumerated. Each group gives one
			// EntitySet element, named from the entity set's string form.
			foreach (var changedEntities in changes.GroupBy(entry => entry.EntitySet))
			{
				var entitySetChanges = new XElement("EntitySet", new XAttribute("name", changedEntities.Key)) ;
				var relationshipChanges = new XElement("RelationShipEntities");

				foreach (var wrappedChange in changedEntities.AsWrapped())
				{
					var state = wrappedChange.State;
					// The element name is the state name, for example Added or Modified, keyed by
					// the entity key.
					var element = new XElement(
						state.ToString()
						, new XAttribute("key", wrappedChange.EntityKey)
						);

					if (wrappedChange.Entity != null)
					{
						element.Add(new XAttribute("type", wrappedChange.Entity.GetType().FullName));
					}

					foreach (var tracker in wrappedChange.Changes)
					{
						var trackerAsXElement = new XElement("Track", new XAttribute("modified", tracker.Modified));
						trackerAsXElement.Add(new XAttribute("field", tracker.FieldName));
						// Before and after attributes are omitted when the value is null, so a
						// missing attribute means null, not an empty value.
						if (tracker.Before != null)
						{
							trackerAsXElement.Add(new XAttribute("before", tracker.Before));
						}
						if (tracker.After != null)
						{
							trackerAsXElement.Add(new XAttribute("after", tracker.After));
						}
						if (tracker.Error != null)
						{
							// The error object is added as element content, not as an attribute.
							trackerAsXElement.Add(tracker.Error);
						}
						element.Add(trackerAsXElement);
					}

					// Relationship entries go into a separate child, which is appended last even
					// when it is empty.
					if (wrappedChange.IsRelationship == true)
					{
						relationshipChanges.Add(element);
					}
					else
					{
						entitySetChanges.Add(element);
					}

				}

				entitySetChanges.Add(relationshipChanges);
				yield return entitySetChanges;
			}

		}

		public static String GetChangesDebugString(Exception ex, params ObjectContext[] contexts)
		{
			return GetChangesDebugString((String) null, ex, contexts);
		}

		/// <summary>
		/// Any failure while building the details is stored as the exception text, so the report
		/// can still be sent.
		/// </summary>
		public static void FillInEntityChangesIntoAppDetails(this CreateReportRequest request, Exception ex = null, params ObjectContext[] contexts)
		{
			try
			{
				request.applicationDetails = GetChangesDebugString(ex, contexts);
			}
			catch (Exception innerEx)
			{
				request.applicationDetails = innerEx.ToString();
			}
		}


		public static String GetChangesDebugString(String title, Exception ex, params ObjectContext[] contexts)
		{
			var result = GetChangesDebugXml(title, ex, contexts);
			if (result == null)
			{
				// Reached when there were no exception entries and no context with a state
				// manager.
				return "all contexts (or its ObjectStateManagers) are null";
			}
			return result.ToString();
		}

		#endregion GetEntities 

		/// <summary>
		/// Lazy: null contexts and contexts without a state manager are skipped, and state managers
		/// are read only on enumeration.
		/// </summary>
		public static IEnumerable<ObjectStateEntry> GetAllChanges([CanBeNull] params ObjectContext[] contexts)
		{
			if (contexts == null)
			{
				return Enumerable.Empty<ObjectStateEntry>();
			}
			return
				contexts
					.Where(context => context != null && context.ObjectStateManager != null)

					.SelectMany(
						context => context.ObjectStateManager.GetObjectStateEntries(AnyModificationState),
						(context, entry) => entry)
					;
		}

		public static IEnumerable<ObjectStateEntryWrapper> AsWrapped(this IEnumerable<ObjectStateEntry> source)
		{
			return source.Select(ose => new ObjectStateEntryWrapper(ose));
		}

		#region Getting... 

		public static TValue FindExistingObjectInCache<TValue, TKey>(this ObjectContext context, Func<TValue, TKey> selector, TKey key,
			bool allowNullResult, ref IDictionary<TKey, TValue> dictionary)
		{
			return FindExistingObjectInCache(context, ref dictionary, key, selector, allowNullResult: allowNullResult);
		}

		public static TValue FindExistingObjectInCache<TValue, TKey>(this ObjectContext context, ref IDictionary<TKey, TValue> dictionary, TKey key
			, Func<TValue, TKey> selector, bool allowNullResult = false)
		{
			
			// The cache is built once from the state manager and handed back through the ref, so
			// later calls reuse it and do not see entities added afterwards. Duplicate keys from
			// the selector make ToDictionary throw.
			if (dictionary == null)
			{
				Dictionary<TKey, TValue> cacheAsHash = GetExistingEntities<TValue>(context).ToDictionary(selector);
				dictionary = new SortedDictionary<TKey, TValue>(cacheAsHash);
			}
			if (!allowNullResult)
			{
				// Throws KeyNotFoundException when the key is absent.
				return dictionary[key];
			}
			else
			{
				TValue result;
				// A missing key yields default(TValue), for example null for reference types.
				dictionary.TryGetValue(key, out result);
				return result;
			}

		}

		public static IEnumerable<TValue> GetExistingEntities<TValue>(this ObjectContext context, bool onlyAdded = false)
		{
			// Added entries are always included; Deleted entries never are, so objects pending
			// deletion stay hidden.
			var stateFilter = EntityState.Added;
			if (!onlyAdded)
			{
				stateFilter |= EntityState.Unchanged | EntityState.Modified;
			}

			return context.ObjectStateManager.GetObjectStateEntries(stateFilter)
						   .Where(ose => !ose.IsRelationship)
						   .Select(e => e.Entity)
						   .OfType<TValue>();
		}

		#endregion Getting... 

		#region misc 

		public static ServiceAvailabilityResult GetServiceAvailability(this ObjectContext context)
		{

			return ServiceAvailabilityCheck.CheckCustomId(
				GetConnectionId(context));
		}

		[CanBeNull]
		public static String GetConnectionId([CanBeNull]ObjectContext context)
		{
			if (context == null) { return null; }
			// A named connection string ("name=...") is resolved through the configuration file
			// before its provider part is read.
			var entityConnectionStringBuilder = new EntityConnectionStringBuilder(context.Connection.ConnectionString);
			if (!string.IsNullOrEmpty(entityConnectionStringBuilder.Name))
			{
				entityConnectionStringBuilder = new EntityConnectionStringBuilder(
					ConfigurationManager.ConnectionStrings[entityConnectionStringBuilder.Name].ConnectionString);
			}

			var builder = new SqlConnectionStringBuilder(entityConnectionStringBuilder.ProviderConnectionString);
			// Provider settings are read as a SQL Server string, for example application "My App",
			// catalog "Db" and source "srv" give "MyApp~Db@srv".
			return
				(builder.ApplicationName + "~" + builder.InitialCatalog + "@" + builder.DataSource)
					.ReplaceInvalidFileNameChars('_')
					.Replace(" ", String.Empty);
		}
		#endregion misc 




		/// <summary>
		/// Helps to execute script containing <c>GO</c>-blocks directly over the <paramref name="context"/>.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="sqlScript"></param>
		public static void ExcuteScriptWithGoBlocks(this ObjectContext context, string sqlScript)
		{
			// Each block runs as its own store command in script order, so a failing block stops
			// the loop after earlier blocks have already run.
			foreach(var block in sqlScript.GetAllLines().GetSqlGoBlocks(true))
			{
				context.ExecuteStoreCommand(block);
			}
		}
		public static void DeleteAllAddedEntities(this ObjectContext context)
		{
			var addedStateEntries = context.ObjectStateManager.GetObjectStateEntries(EntityState.Added);
			// ToArray takes a snapshot because DeleteObject changes the state manager during the
			// loop; entries without an entity are skipped.
			var added = addedStateEntries.Where(ose => ose.Entity != null).Select(ose => ose.Entity).ToArray();
			foreach (var item in added)
			{
				context.DeleteObject(item);
			}
		}

	}
}
