/*
 * Tests folder content filters. Each test opens a collection, adds files through the program's own
 * accessor, reloads the folder tree and waits for the folder. It then sets conditions on the GUI
 * thread and turns the resulting filter into a query on the database's files. That filter is taken
 * either as the search's scan source or through a search capture of the tree's current filter.
 */
using System.Linq;
using SolriNix.DoublePics.AppState;
using SolriNix.DoublePics.AppState.FolderContentSearch;
using SolriNix.Tests.Patterns;
using Xunit;

namespace SolriNix.Tests.AppStateJobs
{
	[Collection(nameof(PatternFactoryCollection))]
	public class FolderContentFilterTests : AppStateTestBase
	{
		[Fact]
		public void SizeCondition_GivesTheMatchingFilesOfTheFolder_NegatedTheRest()
		{
			var appState = OpenAppState();
			// Files added after connecting are not in the loaded tree, hence the ReloadFull and
			// WaitFor that follow.
			appState.ContextAccessor.ExecuteAgainstContext($"fill", context =>
			{
				var pictures = AddFolder(context.DB, null, "Pictures");
				AddFile(context.DB, pictures, "small.jpg").Size = 100;
				AddFile(context.DB, pictures, "large.jpg").Size = 5000;
				AddFile(context.DB, pictures, "medium.png").Size = 2000;
				// huge.jpg lies in another folder and must never match, whatever the condition.
				AddFile(context.DB, AddFolder(context.DB, null, "Other"), "huge.jpg").Size = 9000;
				context.DB.SaveChanges();
			});
			Gui.Send(_ => appState.FolderTreeController.ReloadFull(), null);
			var folder = WaitFor(() => appState.FolderTreeController.CurrentSnapshot?.SubFolders.SingleOrDefault(fi => fi.NameWithPathFallback == "Pictures"));

			NumericCondition size = null;
			Gui.Send(_ =>
			{
				var controller = appState.FolderTreeController;
				controller.SelectedFolder = folder;
				var fileSearch = controller.FolderContentSearchFilters.OfType<FolderContentFileSearch>().Single();
				// AddAllConditionsCommand adds one condition of each kind; the file size condition
				// is then picked from them by its key.
				fileSearch.AddAllConditionsCommand.Execute(null);
				size = fileSearch.Conditions.OfType<NumericCondition>().Single(c => FileConditions.FileSize.Equals(c.Key));
				size.Mode = NumericConditionMode.GreaterThan;
				size.Value = 1;
				// The limit is 1 kilobyte: 2000 and 5000 exceed it whether kilo means 1000 or
				// 1024, and 100 does not.
				size.Multiplicator = NumericMultiplicator.Kilo;
				size.IsEnabled = true;
			}, null);

			Assert.Equal(new[] { "large.jpg", "medium.png" }, ScanSourceFileNames());
			Gui.Send(_ => size.Negate = true, null);
			// Negating affects only the size test; the result stays limited to the selected
			// folder, so huge.jpg is still excluded.
			Assert.Equal(new[] { "small.jpg" }, ScanSourceFileNames());
		}

		[Fact]
		public void EveryFileAndImageCondition_RunsOnTheDatabase_WidthFindsTheWideImage()
		{
			Features.Server = true;
			var appState = OpenAppState();
			appState.ContextAccessor.ExecuteAgainstContext($"fill", context =>
			{
				var pictures = AddFolder(context.DB, null, "Pictures");
				// With a slot, AddFile gives the file a single image record, whose size and
				// metadata the image conditions can test.
				var wide = AddFile(context.DB, pictures, "wide.jpg", 1).Images.Single();
				wide.Width = 800;
				wide.Height = 600;
				var metadata = context.DB.ImageMetadata.Create();
				metadata.Image = wide;
				metadata.DateTaken = new System.DateTime(2020, 5, 17, 10, 0, 0);
				metadata.GpsLatitude = 48.1;
				metadata.GpsLongitude = 11.5;
				context.DB.ImageMetadata.Add(metadata);
				AddFile(context.DB, pictures, "narrow.jpg", 2).Images.Single().Width = 100;
				// data.txt has no image, so image conditions can be checked against a file without
				// one.
				AddFile(context.DB, pictures, "data.txt");
				context.DB.SaveChanges();
			});
			Gui.Send(_ => appState.FolderTreeController.ReloadFull(), null);
			var folder = WaitFor(() => appState.FolderTreeController.CurrentSnapshot?.SubFolders.SingleOrDefault());

			var conditions = appState.FolderTreeController.FolderContentSearchFilters.OfType<FolderContentSearchWithConditions>().ToList();
			Gui.Send(_ =>
			{
				appState.FolderTreeController.SelectedFolder = folder;
				foreach (var search in conditions)
					((System.Windows.Input.ICommand)search.GetType().GetProperty("AddAllConditionsCommand").GetValue(search)).Execute(null);
			}, null);
			// Together the searches must offer each member of FileConditions and ImageConditions
			// exactly once.
			Assert.Equal(System.Enum.GetValues(typeof(FileConditions)).Length + System.Enum.GetValues(typeof(ImageConditions)).Length, conditions.Sum(c => c.Conditions.Count));

			foreach (var condition in conditions.SelectMany(c => c.Conditions))
			{
				// Each condition is enabled alone with its default values, and the query must run
				// without throwing; it is disabled again before the next one.
				Gui.Send(_ => condition.IsEnabled = true, null);
				var ex = Record.Exception(() => CapturedFileNames());
				Assert.True(ex == null, condition.Key + ": " + ex);
				Gui.Send(_ => condition.IsEnabled = false, null);
			}

			var width = conditions.SelectMany(c => c.Conditions).OfType<NumericCondition>().Single(c => ImageConditions.Width.Equals(c.Key));
			Gui.Send(_ =>
			{
				width.Mode = NumericConditionMode.GreaterThan;
				width.Value = 500;
				width.IsEnabled = true;
			}, null);
			// Only wide.jpg has a width over 500 (800); narrow.jpg has 100, and data.txt has no
			// image.
			Assert.Equal(new[] { "wide.jpg" }, CapturedFileNames());
			Assert.Empty(Gui.Errors);
		}

		[Fact]
		public void SavedFilterWithImageSearchConditionButNoStoredSearch_AppliesAgain()
		{
			var appState = OpenAppState();
			var controller = appState.FolderTreeController;
			var imageSearch = controller.FolderContentSearchFilters.OfType<FolderContentImageSearch>().Single();
			Gui.Send(_ => imageSearch.AddAllConditionsCommand.Execute(null), null);
			// Adding all conditions leaves the image search condition with no stored search, which
			// is the case under test.
			Assert.Null(imageSearch.Conditions.OfType<ImageSearchCondition>().Single().ImageSearch);

			// SaveFilterCommand asks for the filter's name through SimpleTextInputBox, which
			// returns this text.
			User.TextToEnter = "no stored search";
			Gui.Send(_ => controller.SaveFilterCommand.Execute(null), null);
			var saved = appState.StoredFilters.Single();
			// Clearing the conditions first makes sure that everything found afterwards came from
			// the stored filter.
			Gui.Send(_ => imageSearch.Conditions.Clear(), null);
			Gui.Send(_ => controller.ApplyStoredFilterCommand.Execute(saved), null);

			var restored = imageSearch.Conditions.OfType<ImageSearchCondition>().Single();
			Assert.Null(restored.ImageSearch);
			// All image conditions come back, the one without a stored search among them.
			Assert.Equal(System.Enum.GetValues(typeof(ImageConditions)).Length, imageSearch.Conditions.Count);
		}

		private string[] CapturedFileNames()
		{
			// GetFileFilter gives a function from the database to a predicate, so the filter runs
			// inside Where as part of the database query.
			var filter = AppState.FolderTreeController.CreateSearchCapture().GetFileFilter(false);
			return AppState.ContextAccessor.ExecuteAgainstContext($"capture", context =>
				context.DB.Files.Where(filter(context.DB)).Select(f => f.Name).OrderBy(n => n).ToArray());
		}

		/// <summary>
		/// The user takes the filtered folder as the search's scan source; these are its files.
		/// </summary>
		private string[] ScanSourceFileNames()
		{
			// The command makes the filtered folder the search's scan source; its filter provider
			// is read right after.
			Gui.Send(_ => AppState.FolderTreeController.UseAsScanSourceCommand.Execute(null), null);
			var filter = AppState.SearchPreparation.ScanSource.FilterProvider.GetFileFilter(false);
			return AppState.ContextAccessor.ExecuteAgainstContext($"scan source", context =>
				context.DB.Files.Where(filter(context.DB)).Select(f => f.Name).OrderBy(n => n).ToArray());
		}
	}
}
