using System.IO;
using System.Linq;
using System.Text;
using DoublePicsServer;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.Tests.Patterns;
using Xunit;

namespace SolriNix.Tests.AppStateJobs
{
	/// <summary>
	/// A folder's database update job sent to the server stand-in, which runs in this process on
	/// 127.0.0.1 at a free port (as in CS/ServerConnectionJobWriterTests).
	/// </summary>
	[Collection(nameof(PatternFactoryCollection))]
	public class ServerDbUpdateTests : AppStateTestBase
	{
		[Fact]
		public void FolderDbUpdateJob_AcceptedInItsDialog_IsUploadedToTheServer()
		{
			var serverFolder = Path.Combine(Directory, "server");
			using (var server = new StandInServer(serverFolder))
			{
				server.Start(SolriNix.Tests.REST.ServerCommunicatorTests.FreePort());
				CreateCollection();
				WithAccessor(accessor => accessor.ExecuteAgainstContext($"fill", context =>
				{
					context.DB[DbSetting.ServerUri, true].AsString = server.BaseUri;
					var root = AddFolder(context.DB, null, "case");
					AddFile(context.DB, root, "a.jpg", 1);
					AddFile(context.DB, root, "b.jpg", 2);
				}));
				// The server feature is switched on before the app state is created and connected.
				Features.Server = true;
				var appState = NewAppState();
				appState.ConnectToDbWithWait(new DoublePicsDb(BaseFilename));
				Gui.Drain();
				// The only top-level folder of the tree is "case".
				var folder = appState.FolderTreeController.CurrentSnapshot.SubFolders.Single();

				// The folder tree's menu entry; the user accepts the job's dialog.
				var command = appState.FolderCommands.CreateServerUpdateJob;
				Assert.True(command.CanExecute(folder));
				command.Execute(folder);

				// Assert.Single requires exactly one directory ending in .DbUpdate under the
				// server's jobs folder.
				var job = Assert.Single(System.IO.Directory.GetDirectories(Path.Combine(serverFolder, "jobs"), "*.DbUpdate"));
				var ident = Assert.Single(System.IO.Directory.GetFiles(job, "*Source.ident"));
				// The ident file is read as UTF-16, and its text begins with the folder name
				// followed by " [".
				Assert.StartsWith("case [", System.IO.File.ReadAllText(ident, Encoding.Unicode));
				Assert.Contains(System.IO.Directory.GetFiles(job), f => f.EndsWith(".sqlite"));
				Assert.Contains(User.Messages, m => m.Contains("Files: 2"));
			}
		}
	}
}
