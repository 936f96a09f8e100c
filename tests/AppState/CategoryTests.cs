/*
 * Drives the category feature through an AppState on the test GUI thread. Categories are made with
 * the editor's commands, and TestUser supplies each typed value. Files are selected by setting the
 * folder tree's MultiSelection and passing the same items to its change handler, and values are
 * assigned through the tree's category entries. Between steps the tests wait with
 * ContextAccessor.WaitForIdle and Gui.Drain. Gui.Errors is then checked, because exceptions of
 * posted GUI work land only there. Results are read back from the database, from the statistics
 * after reconnecting, and from the exported hash list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using SolriNix.Common;
using SolriNix.DoublePics.AppState;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.Tests.Patterns;
using Xunit;

namespace SolriNix.Tests.AppStateJobs
{
	/// <summary>
	/// Placing the class in PatternFactoryCollection makes xUnit run it one test at a time with the
	/// other classes of that collection.
	/// </summary>
	[Collection(nameof(PatternFactoryCollection))]
	public class CategoryTests : AppStateTestBase
	{
		[Fact]
		public void ValueAttachedToTwoSelectedFiles_IsSavedShownAfterReopeningAndExported()
		{
			// The collection is created and filled through an accessor before any AppState
			// connects, so the program first sees three files; OpenAppState would connect right
			// after creating an empty collection.
			CreateCollection();
			WithAccessor(accessor => accessor.ExecuteAgainstContext($"fill", context =>
			{
				var md5 = context.DB.HashSources.Single(hs => hs.Acronym == "MD5");
				var folder = AddFolder(context.DB, null, "Pictures");
				for (var i = 1; i <= 3; i++)
				{
					var file = AddFile(context.DB, folder, "f" + i + ".jpg", i);
					// Sizes are 100, 200 and 300 bytes; the first two reappear in the export as
					// 0000000000000064 and 00000000000000C8, their values in hex.
					file.Size = 100 * i;
					var hash = context.DB.Hashes.Create();
					hash.Source = md5;
					// Each MD5 value is 16 copies of the file's number, for example sixteen 0x02
					// bytes for f2, so the expected export lines can be rebuilt the same way.
					hash.Value = Enumerable.Repeat((byte)i, 16).ToArray();
					file.Hashes.Add(hash);
				}
				context.DB.SaveChanges();
			}));
			var appState = NewAppState();
			appState.ConnectToDbWithWait(new DoublePicsDb(BaseFilename));
			var categories = appState.CategoryController;

			// The user makes a category "Colour" with the values Red and Blue.
			Gui.Send(_ =>
			{
				categories.InitializeNewCategory();
				var editor = categories.EditingData;
				editor.Name = "Colour";
				foreach (var value in new[] { "Red", "Blue" })
				{
					// AddValueCommand asks for the value through SimpleTextInputBox, which
					// TestUser answers with TextToEnter, so this must be set before each
					// execution.
					User.TextToEnter = value;
					editor.AddValueCommand.Execute(null);
				}
				editor.SaveCommand.Execute(null);
			}, null);
			Gui.Drain();
			Assert.Empty(Gui.Errors);

			// ...selects two of the files and picks Red.
			var selection = appState.ContextAccessor.ExecuteAgainstContext($"select", context =>
				context.DB.Files.Where(f => f.Name != "f3.jpg").ToList().Select(f => new FileInformation(f, appState, null)).ToList());
			// Setting MultiSelection and handing the same items to its change handler selects f1
			// and f2 in the folder tree.
			Gui.Send(_ =>
			{
				appState.FolderTreeController.MultiSelection = new ObservableCollection<object>(selection);
				appState.FolderTreeController.MultiSelectionOnCollectionChanged(null, selection);
			}, null);
			// The work queued by the selection must finish before the tree's category entries are
			// read.
			appState.ContextAccessor.WaitForIdle();
			Gui.Send(_ =>
			{
				var colour = appState.FolderTreeController.Categories.Single(icc => icc.Source.Category.Name == "Colour");
				// Choosing Red's entry attaches Red to every selected file; the WaitForIdle after
				// it lets that write finish before disconnecting.
				colour.ValueStatIndex = colour.SelectableValues.Single(v => v.Data.Value == "Red");
			}, null);
			appState.ContextAccessor.WaitForIdle();

			// Reopened, the statistics show both files with Red.
			appState.DisconnectIfConnected();
			Gui.Send(_ => appState.ConnectToDb(new DoublePicsDb(BaseFilename)), null);
			// WaitFor needs a reference type, so appState serves as the non-null result once the
			// reloaded snapshot is fully loaded.
			WaitFor(() => appState.FolderTreeController.CurrentSnapshot?.LoadingStatus == FolderTreeSnapshot.Status.FullyLoaded ? appState : null);
			var colourInfo = categories.Categories.Single(ci => ci.Category.Name == "Colour");
			// The statistics come from the reopened database: Red counts f1 and f2, and Blue
			// counts none, giving 2 and 0.
			Assert.Equal(new int?[] { 2, 0 }, new[] { "Red", "Blue" }.Select(v => colourInfo.ValueStatistics.Single(s => s.Target.Value == v).UsageCount));

			// The hash list of Red holds the MD5 and size of both files.
			var target = Path.Combine(Directory, "export");
			System.IO.Directory.CreateDirectory(target);
			// Two is expected here, matching the two files that carry Red, and exactly one file
			// must appear in the target folder.
			Assert.Equal(2, categories.ExportHashes(target, new DummyProgressCallback(false)));
			var exported = System.IO.Directory.GetFiles(target).Single();
			Assert.Equal("[Colour] Red [red].md5", Path.GetFileName(exported));
			// Each line is the MD5 as BytesToString writes it, a space, and the size as 16 hex
			// digits: 100 is 64 and 200 is C8. f3 carries no Red and is absent.
			Assert.Equal(new[]
			{
				Hash.BytesToString(Enumerable.Repeat((byte)1, 16).ToArray()) + " 0000000000000064",
				Hash.BytesToString(Enumerable.Repeat((byte)2, 16).ToArray()) + " 00000000000000C8"
			}, System.IO.File.ReadAllLines(exported));
		}

		[Fact]
		public void BlankName_IsRefusedWithAMessage_AndTheNextCategorySaves()
		{
			var appState = OpenAppState();
			var categories = appState.CategoryController;

			// The user clears the name of a new category and saves: the program refuses it.
			var error = Assert.ThrowsAny<System.Exception>(() => Gui.Send(_ =>
			{
				categories.InitializeNewCategory();
				// A name of only a space counts as blank.
				categories.EditingData.Name = " ";
				categories.EditingData.SaveCommand.Execute(null);
			}, null));
			// Send rethrows the GUI work's exception unchanged, so the WarningException must
			// arrive wrapped in whatever the save command threw.
			Assert.IsType<WarningException>(error.InnerException);

			// ...enters a name and saves again.
			Gui.Send(_ =>
			{
				// The refused editor stays in place, so the same EditingData can be renamed and
				// saved.
				categories.EditingData.Name = "Colour";
				categories.EditingData.SaveCommand.Execute(null);
			}, null);
			Gui.Drain();
			Assert.Empty(Gui.Errors);
			// Only Colour is listed, which shows that the refused save stored nothing.
			Assert.Equal(new[] { "Colour" }, categories.Categories.Select(ci => ci.Category.Name));
		}

		[Fact]
		public void CustomValueAddedWithTwoSelectedFiles_IsShownAsChosenAndSaved()
		{
			CreateCollection();
			WithAccessor(accessor => accessor.ExecuteAgainstContext($"fill", context =>
			{
				var folder = AddFolder(context.DB, null, "Pictures");
				for (var i = 1; i <= 2; i++)
					AddFile(context.DB, folder, "f" + i + ".jpg", i);
				context.DB.SaveChanges();
			}));
			var appState = NewAppState();
			appState.ConnectToDbWithWait(new DoublePicsDb(BaseFilename));

			// A single-value category "Colour" with the value Red.
			Gui.Send(_ =>
			{
				appState.CategoryController.InitializeNewCategory();
				var editor = appState.CategoryController.EditingData;
				editor.Name = "Colour";
				User.TextToEnter = "Red";
				editor.AddValueCommand.Execute(null);
				editor.SaveCommand.Execute(null);
			}, null);
			Gui.Drain();
			Assert.Empty(Gui.Errors);

			// The user selects both files and adds the ad hoc value Green to the category.
			var selection = appState.ContextAccessor.ExecuteAgainstContext($"select", context =>
				context.DB.Files.ToList().Select(f => new FileInformation(f, appState, null)).ToList());
			Gui.Send(_ =>
			{
				appState.FolderTreeController.MultiSelection = new ObservableCollection<object>(selection);
				appState.FolderTreeController.MultiSelectionOnCollectionChanged(null, selection);
			}, null);
			appState.ContextAccessor.WaitForIdle();
			string shown = null;
			Gui.Send(_ =>
			{
				var colour = appState.FolderTreeController.Categories.Single(icc => icc.Source.Category.Name == "Colour");
				User.TextToEnter = "Green";
				// AddCustomValueCommand takes its text from TextToEnter, set just above.
				colour.AddCustomValueCommand.Execute(null);
				// The value box shows the chosen value.
				shown = colour.ValueStatIndex?.Data.Value;
			}, null);
			appState.ContextAccessor.WaitForIdle();
			Gui.Drain();

			Assert.Empty(Gui.Errors);
			// The value was read in the same GUI work right after the command, so the box must
			// show Green without waiting for the database.
			Assert.Equal("Green", shown);
			var stored = appState.ContextAccessor.ExecuteAgainstContext($"check", context =>
				context.DB.ImageCategories.Where(ic => ic.IsEnabled && ic.CategoryValue.Category.Name == "Colour")
					.Select(ic => ic.CategoryValue.Value).ToArray());
			// Only enabled rows are counted; two Green rows mean both selected files got the new
			// value, and Red is attached to neither.
			Assert.Equal(new[] { "Green", "Green" }, stored);
		}

		[Fact]
		public void NewCategoryStartedWhileTheSelectedOneLoads_KeepsTheNewEditor()
		{
			var appState = OpenAppState();
			var categories = appState.CategoryController;
			Gui.Send(_ =>
			{
				categories.InitializeNewCategory();
				categories.EditingData.Name = "Colour";
				categories.EditingData.SaveCommand.Execute(null);
			}, null);
			appState.ContextAccessor.WaitForIdle();
			Gui.Drain();

			// The user selects Colour and, before its editor has loaded, starts a new category.
			object fresh = null;
			// Selection and the new category run in one piece of GUI work, so the selected
			// category's editor cannot finish loading in between.
			Gui.Send(_ =>
			{
				categories.SelectedCategory = categories.Categories.Single(ci => ci.Category.Name == "Colour");
				categories.InitializeNewCategory();
				fresh = categories.EditingData;
			}, null);
			appState.ContextAccessor.WaitForIdle();
			Gui.Drain();

			Assert.Empty(Gui.Errors);
			// After the load has finished, its result must not have replaced the new editor or
			// restored the selection.
			Assert.Null(categories.SelectedCategory);
			Assert.Same(fresh, categories.EditingData);
			Assert.False(categories.IsLoading);
		}
	}
}
