/*
 * Wraps a SQLite connection for the store. On construction it opens the connection, registers a
 * virtual table module that serves a list of primary keys, creates the VirtualPurePrimaryKeys
 * table on that module, enlarges memory mapping in 64-bit processes and prepares compiled
 * commands. Callers hand over a key list with SetPurePrimaryKeyVirtualTableData before running a
 * query that reads that table. Dispose releases the module and the commands, and it closes the
 * connection only when this instance owns it; another thread gets its own owned clone.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using SolriNix.Common;
using SolriNix.DoublePics.StoreModel.Helpers;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.DoublePics.StoreModel
{
	public sealed class DoublePicsDbConnection : IDisposable
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// True when this wrapper created or cloned the connection and must therefore dispose it; a
		/// connection passed in with false is left for its owner to close.
		/// </summary>
		private readonly bool ownsConnection;

		private readonly PurePrimaryKeyVirtualTable purePrimaryKeyVirtualTable;

		public DoublePicsDbConnection(string sqliteConnectionString) : this(
			new SQLiteConnection(sqliteConnectionString), true)
		{
		}

		internal DoublePicsDbConnection(SQLiteConnection connection, bool ownsConnection)
		{
			this.ownsConnection = ownsConnection;
			// Cleared only after every step has succeeded; any exception leaves it true, so the
			// finally block disposes what was set up and the exception still propagates.
			var fail = true;
			try
			{
				this.SQLiteConnection = connection;
				if (connection.State != ConnectionState.Open)
					connection.Open();
				// The module has to be registered on this connection before the CREATE VIRTUAL
				// TABLE statement that names it; otherwise SQLite cannot resolve the module.
				this.purePrimaryKeyVirtualTable = PurePrimaryKeyVirtualTable.Create(10000);
				connection.CreateModule(purePrimaryKeyVirtualTable);
				using (var command = connection.CreateCommand())
				{
					command.CommandText =
						@"CREATE VIRTUAL TABLE IF NOT EXISTS [VirtualPurePrimaryKeys] USING " +
						this.purePrimaryKeyVirtualTable.Name + @";";
					command.ExecuteNonQuery();
					if (Environment.Is64BitProcess)
					{
						// 64-bit-Nutzer können auch ihre Datenbank im Speicher bearbeiten (auf den letzten Stand aktualisieren).
						command.CommandText = String.Format(@"PRAGMA mmap_size={0}; PRAGMA mmap_size;", (long)Math.Pow(2, 36));
						var value = Convert.ToInt64(command.ExecuteScalar());
                        logger.Debug("64-bit-SQLite memory mapped page size has been set to: {0:n1} GiB for '{1}'.", value / 1073741824.0, connection.DataSource);
					}
				}
				this.CompiledCommands = new CompiledSqliteCommands(this.SQLiteConnection);
				fail = false;
			}
			finally
			{
				if (fail)
					this.Dispose();
			}
		}

		public SQLiteConnection SQLiteConnection { get; }

		[NotNull]
		public CompiledSqliteCommands CompiledCommands { get; }

		/// <summary>
		///     Setzt die Umgebungsvariable 'PreLoadSQLite_BaseDirectory'.
		/// </summary>
		/// <param name="forcedPath">
		///     Falls 'null' (Default), wird der Speicherort von <see cref="DoublePicsDbConnection">DoublePicsDbConnection</see>
		///     verwendet.
		/// </param>
		/// <returns>Der gesetzte Wert.</returns>
		public static string SetPreLoadSQLiteBaseDirectory(string forcedPath = null)
		{
			// Defaults to the folder of the assembly that contains this class; the variable is set
			// for the current process only.
			if (forcedPath == null)
				forcedPath = Path.GetDirectoryName(typeof(DoublePicsDbConnection).Assembly.Location);
			Environment.SetEnvironmentVariable("PreLoadSQLite_BaseDirectory", forcedPath,
				EnvironmentVariableTarget.Process);
			return forcedPath;
		}

		public void SetPurePrimaryKeyVirtualTableData(ICollection<long> valuesForNextQuery)
		{
			// Hands the list to the virtual table so that the next query reading
			// VirtualPurePrimaryKeys sees these keys.
			this.purePrimaryKeyVirtualTable.SetNextList(valuesForNextQuery, false);
		}

		// NOT the databaseContext, just the sockets etc!
		public void Dispose()
		{
			if (this.ownsConnection)
			{
				(SQLiteConnection).DisposeExplicitly();
			}
			this.purePrimaryKeyVirtualTable.DisposeExplicitly();
			this.CompiledCommands.DisposeExplicitly();
		}

		public DoublePicsDbConnection CloneForUseInOtherThread()
		{
			// The clone is a separate connection owned by the new wrapper, which registers its own
			// module and virtual table on it.
			return new DoublePicsDbConnection((SQLiteConnection)this.SQLiteConnection.Clone(), true);
		}

	}
}
