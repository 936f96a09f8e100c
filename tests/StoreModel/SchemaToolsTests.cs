/*
 * Checks how opening a database handles its schema version. A new database opens at version 60
 * without being asked to upgrade. One set back to 59 is upgraded after exactly one query. One
 * whose settings demand version 61 is refused with a WarningException. ProgressRecorder keeps the
 * reported version and counts the upgrade queries, and it always allows the upgrade.
 */
using System;
using System.ComponentModel;
using System.Linq;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using Xunit;

namespace SolriNix.Tests.StoreModel
{
	public class SchemaToolsTests : IDisposable
	{
		private sealed class ProgressRecorder : ISchemaUpdateProgressCallbacks
		{
			/// <summary>
			/// Stays null until the open reports a version through DbVersion.
			/// </summary>
			public short? LastDbVersion;
			public int UpgradeQueries;

			public int DbCodeVersion { set { } }
			public short DbVersion { set { LastDbVersion = value; } }
			public int? UpgradingToVersion { set { } }
			public double? UpgradeStepProgressPercent { set { } }

			/// <summary>
			/// Counting the calls lets a test tell whether an upgrade was offered; returning true
			/// lets it go ahead.
			/// </summary>
			public bool QueryAllowUpgrade(int oldVersion, int newVersion, int minimumOlderVersion)
			{
				UpgradeQueries++;
				return true;
			}
		}

		private readonly StoreModelTestDatabase database = new StoreModelTestDatabase();

		public void Dispose() => database.Dispose();

		[Fact]
		public void NewEmptyDatabaseOpensAtVersion60WithoutUpgradeAndKeepsItsGuidAndLocalUser()
		{
			var progress = new ProgressRecorder();
			Guid guid;
			long userId;
			using (var context = database.Open(progress))
			{
				Assert.Equal((short)60, progress.LastDbVersion);
				Assert.Equal(0, progress.UpgradeQueries);
				Assert.Equal(60, context.Database.SqlQuery<int>("PRAGMA user_version").Single());
				// sqlite_stat1 holds the statistics SQLite's ANALYZE writes, so a non-empty table
				// shows they exist after opening.
				Assert.True(context.Database.SqlQuery<int>("SELECT COUNT(*) FROM sqlite_stat1").Single() > 0);
				guid = context.DBGUID;
				userId = context.Users.Single().UserId;
				Assert.NotEqual(Guid.Empty, guid);
			}

			using (var context = database.Open())
			{
				Assert.Equal(guid, context.DBGUID);
				var user = context.Users.Single();
				Assert.Equal(userId, user.UserId);
				Assert.Equal(Environment.MachineName, user.MachineName);
				// the settings row of the new database now belongs to the local user
				Assert.Equal(userId, context.SettingSet.Single(s => s.Version == 60).CreationUserId);
			}
		}

		[Fact]
		public void DatabaseOneVersionBehindIsUpgradedOnOpen()
		{
			using (var context = new DoublePicsEntities(SchemaTools.GetSQLiteConnectionString(database.FileName, false)))
			{
				// Rolls the settings version and user_version back to 59 and clears the
				// statistics, so the open sees a database one version behind.
				context.Database.ExecuteSqlCommand("UPDATE [Settings] SET [Version] = 59; DELETE FROM [sqlite_stat1]; PRAGMA user_version = 59");
			}

			var progress = new ProgressRecorder();
			using (var context = database.Open(progress))
			{
				Assert.Equal(1, progress.UpgradeQueries);
				// The upgrade adds a settings row for 60 and keeps the row for 59.
				Assert.Equal(new short[] { 59, 60 }, context.SettingSet.Select(s => s.Version).OrderBy(v => v).ToArray());
				Assert.Equal(60, context.Database.SqlQuery<int>("PRAGMA user_version").Single());
				Assert.True(context.Database.SqlQuery<int>("SELECT COUNT(*) FROM sqlite_stat1").Single() > 0);
			}
		}

		[Fact]
		public void DatabaseThatNeedsANewerProgramIsRefused()
		{
			using (var context = new DoublePicsEntities(SchemaTools.GetSQLiteConnectionString(database.FileName, false)))
			{
				// A settings row with MinimumVersion 61 demands a newer program than this one, at
				// version 60.
				context.Database.ExecuteSqlCommand("INSERT INTO [Settings] ([Version], [SlotSource], [MinimumVersion], [CreationTime]) VALUES (61, 'x', 61, 0)");
			}

			// Dispose runs only if Open succeeds when it should not.
			Assert.Throws<WarningException>(() => database.Open().Dispose());
		}
	}
}
