using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using DoublePicsServer;
using Newtonsoft.Json;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.Public.DoublePics.REST.Types;
using SolriNix.Public.DoublePics.REST.Types.Filter;
using SolriNix.Public.DoublePics.REST.Types.Integration;
using SolriNix.Public.DoublePics.REST.Types.Status;
using SolriNix.Tests.Patterns;
using Xunit;
using RestCategoryInfo = SolriNix.Public.DoublePics.REST.Types.Categories.CategoryInfo;

namespace SolriNix.Tests.AppStateJobs
{
	/// <summary>
	/// A database linked to the server stand-in (in this process on 127.0.0.1 at a free port), whose
	/// primary database "main" holds what the opening database synchronises.
	/// </summary>
	[Collection(nameof(PatternFactoryCollection))]
	public class ServerSynchronizationTests : AppStateTestBase, IDisposable
	{
		/// <summary>
		/// A GUID in the name gives each test instance its own server folder.
		/// </summary>
		private readonly string serverFolder = Path.Combine(Path.GetTempPath(), "ServerSynchronizationTests_" + Guid.NewGuid().ToString("N"));
		private readonly StandInServer server;

		public ServerSynchronizationTests()
		{
			server = new StandInServer(serverFolder);
			server.Start(SolriNix.Tests.REST.ServerCommunicatorTests.FreePort());
			// status.json is written before any test, because every test needs the primary
			// database name.
			ServerFile("status.json", new StatusResult { PrimaryDb = new PerDbInfo { Name = "main" } });
		}

		/// <summary>
		/// Hides the base Dispose: the base cleanup runs first, then the server is disposed, and
		/// only then is its folder deleted recursively.
		/// </summary>
		public new void Dispose()
		{
			base.Dispose();
			server.Dispose();
			System.IO.Directory.Delete(serverFolder, true);
		}

		[Fact]
		public void FirstOpen_ListsTheServersStoredFilters()
		{
			ServerFile("db/main/filters.json", new[] { new FilterInfo { Name = "Large pictures", Description = "wider than 2000", Definition = new XElement("Filter") } });
			var appState = NewDatabaseLinkedToTheServer();

			appState.ConnectToDbWithWait(new DoublePicsDb(BaseFilename));
			Gui.Drain();

			Assert.Null(appState.ServerConnection.Error);
			Assert.Equal(new[] { "Large pictures" }, appState.StoredFilters.Select(sf => sf.DataObj.Name));
		}

		[Fact]
		public void ServerAskingForALogin_GetsTheUserAndPasswordOfTheDatabase()
		{
			// The server now requires this user name and password on its requests.
			server.RequiredLogin = new NetworkCredential("scanner", "secret");
			ServerFile("db/main/filters.json", new[] { new FilterInfo { Name = "Large pictures", Description = "wider than 2000", Definition = new XElement("Filter") } });
			var appState = NewDatabaseLinkedToTheServer();
			// The credentials are written after the database is created and before it is
			// connected, so the connection reads them from the settings.
			WithAccessor(accessor => accessor.ExecuteAgainstContext($"server login", context =>
			{
				context.DB[DbSetting.ServerUser, true].AsString = "scanner";
				context.DB[DbSetting.ServerPassword, true].AsString = "secret";
				context.DB.SaveChanges();
			}));

			appState.ConnectToDbWithWait(new DoublePicsDb(BaseFilename));
			Gui.Drain();

			Assert.Null(appState.ServerConnection.Error);
			Assert.Equal(new[] { "Large pictures" }, appState.StoredFilters.Select(sf => sf.DataObj.Name));
		}

		[Fact]
		public void IntegrationValue_CarriesThePathOfItsPoint()
		{
			var cases = Guid.NewGuid();
			// The category's Id, 7, names the integration file that is written below, 7.json.
			ServerFile("db/main/categories.json", new[] { new RestCategoryInfo { Id = 7, UniqueId = cases, Name = "Cases", ForceSpecific = true, HasIntegrationPoints = true } });
			var value = new IntegrationPointValue { XmlId = "Case-17", Name = "Case 17", FolderId = 3, FullPath = "/Cases/2019/Case 17" };
			var point = new IntegrationStructure
			{
				Name = "2019", FolderId = 2, FullPath = "/Cases/2019",
				Point = new IntegrationPoint { FolderId = 2, FullPath = "/Cases/2019", Values = new List<IntegrationPointValue> { value } }
			};
			// The integration tree is Cases, then 2019, whose point holds the value with XmlId
			// Case-17.
			ServerFile("db/main/integration/7.json", new[] { new IntegrationStructure { Name = "Cases", FolderId = 1, FullPath = "/Cases", Children = new List<IntegrationStructure> { point } } });
			var appState = NewDatabaseLinkedToTheServer();
			// The database holds the value from an earlier session, in which it was created on the point.
			WithAccessor(accessor => accessor.ExecuteAgainstContext($"earlier session", context =>
			{
				var category = context.DB.Categories.Create();
				category.UniqueId = cases;
				category.Name = "Cases";
				category.ForceSpecific = true;
				// Index 0 holds CategoryValue.Index0Value and shares the category's UniqueId,
				// while index 1 holds Case 17, whose XmlId matches the server's value.
				foreach (var v in new[] { new { Index = (short)0, Value = CategoryValue.Index0Value, XmlId = (string)null }, new { Index = (short)1, Value = "Case 17", XmlId = "Case-17" } })
				{
					var cv = context.DB.CategoryValues.Create();
					cv.UniqueId = v.Index == 0 ? cases : Guid.NewGuid();
					cv.Index = v.Index;
					cv.Value = v.Value;
					cv.XmlId = v.XmlId;
					category.Values.Add(cv);
				}
				context.DB.Categories.Add(category);
				context.DB.SaveChanges();
			}));

			appState.ConnectToDbWithWait(new DoublePicsDb(BaseFilename));
			Gui.Drain();

			Assert.Null(appState.ServerConnection.Error);
			var casesInfo = appState.CategoryController.Categories.Single(ci => ci.Category.UniqueId == cases);
			Assert.True(casesInfo.IsRemoteIntegrationCategory);
			// The path expected for Case-17 is "Cases/2019", without the leading slash that
			// FullPath carries.
			Assert.Equal("Cases/2019", casesInfo.ValueStatistics.Single(s => s.Target.XmlId == "Case-17").IntegrationPath);
		}

		/// <summary>
		/// Made as the user makes it in the new database dialog, in the test's folder.
		/// </summary>
		private SolriNix.DoublePics.AppState.AppState NewDatabaseLinkedToTheServer()
		{
			// The server feature is switched on before the app state and the database options are
			// created.
			Features.Server = true;
			var appState = NewAppState();
			Gui.Send(_ =>
			{
				// The database is named after BaseFilename and created in the test's folder, as
				// the dialog's fields would set it.
				var options = new NewDatabaseOptions(appState) { Name = Path.GetFileName(BaseFilename), DestinationFolder = Directory };
				options.ConnectToServer = true;
				options.ServerUri = server.BaseUri;
				// Execute returns the new database's file, and it must be BaseFilename so that the
				// tests can connect to it.
				Assert.Equal(BaseFilename, options.Execute());
			}, null);
			return appState;
		}

		private void ServerFile(string name, object content)
		{
			var file = Path.Combine(serverFolder, name);
			// Creates nested folders such as db/main/integration before the file is written.
			System.IO.Directory.CreateDirectory(Path.GetDirectoryName(file));
			System.IO.File.WriteAllText(file, JsonConvert.SerializeObject(content));
		}
	}
}
