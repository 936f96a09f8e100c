/*
 * Tests importing a CSV file of hashes as a hash set of the MD5 hash source, with the stub user
 * object answering the file pick. They check that the set is listed at once, that its hit
 * statistics are correct after reopening, that applying its category marks the matching files,
 * that it keeps its category when categories are reloaded, and that an import with a category rule
 * works when no category exists yet.
 */
using System.IO;
using System.Linq;
using SolriNix.Common;
using SolriNix.DoublePics.AppState;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.Tests.Patterns;
using Xunit;

namespace SolriNix.Tests.AppStateJobs
{
	[Collection(nameof(PatternFactoryCollection))]
	public class HashSetTests : AppStateTestBase
	{
		[Fact]
		public void CsvHashSet_Imported_ItsCategoryAppliedToTheFilesWithItsHashes()
		{
			CreateCollection();
			WithAccessor(accessor => accessor.ExecuteAgainstContext($"fill", context =>
			{
				var md5 = context.DB.HashSources.Single(hs => hs.Acronym == "MD5");
				var folder = AddFolder(context.DB, null, "Pictures");
				for (var i = 1; i <= 3; i++)
				{
					var hash = context.DB.Hashes.Create();
					hash.Source = md5;
					// File f1 gets an MD5 value of sixteen 1-bytes, f2 sixteen 2-bytes and f3
					// sixteen 3-bytes.
					hash.Value = Enumerable.Repeat((byte)i, 16).ToArray();
					AddFile(context.DB, folder, "f" + i + ".jpg").Hashes.Add(hash);
				}
				context.DB.SaveChanges();
			}));
			var csv = Path.Combine(Directory, "known.csv");
			// A header row plus three hashes made of bytes 1, 3 and 9: the first two match f1 and
			// f3, and the last matches no file.
			System.IO.File.WriteAllLines(csv, new[] { "md5,note" }.Concat(new byte[] { 1, 3, 9 }.Select(b => Hash.BytesToString(Enumerable.Repeat(b, 16).ToArray()) + ",seen")));
			var appState = NewAppState();
			appState.ConnectToDbWithWait(new DoublePicsDb(BaseFilename));
			Gui.Send(_ =>
			{
				appState.CategoryController.InitializeNewCategory();
				appState.CategoryController.EditingData.Name = "Known";
				appState.CategoryController.EditingData.SaveCommand.Execute(null);
				// FileToPick is set before the import command runs, so the stub user answers its
				// file pick with the CSV file.
				User.FileToPick = csv;
				appState.HashSources.Single(hs => hs.HashSource.Acronym == "MD5").ImportCsvCommand.Execute(null);
			}, null);
			// All three rows are imported, including the hash that matches no file.
			Assert.Equal("The CSV import is done: 3 entries have been imported.", User.Messages.Last());

			// Opened again, the set is listed with its statistics; the user gives it the category
			// and applies it.
			appState.DisconnectIfConnected();
			// Reconnecting makes the app state list the set with the statistics it loads.
			Gui.Send(_ => appState.ConnectToDb(new DoublePicsDb(BaseFilename)), null);
			var snapshot = WaitFor(() => appState.FolderTreeController.CurrentSnapshot?.LoadingStatus == FolderTreeSnapshot.Status.FullyLoaded ? appState.FolderTreeController.CurrentSnapshot : null);
			// The set's statistics are read only once the snapshot has stopped loading statistics.
			WaitFor(() => snapshot.IsLoadingStatistics ? null : snapshot);
			// The set is named after the CSV file, known.csv.
			var known = appState.HashSets.Single(hs => hs.HashSet.Name == "known");
			// TotalCount 3 is the number of rows, HitCount 2 the hashes of bytes 1 and 3 that
			// matched, and HitFilesCount 2 the files f1 and f3.
			Assert.Equal(new int?[] { 3, 2, 2 }, new[] { known.TotalCount, known.HitCount, known.HitFilesCount });
			Gui.Send(_ =>
			{
				known.Category = appState.CategoryController.Categories.Single(ci => ci.Category.Name == "Known");
				known.ApplyCategoryToHitsCommand.Execute(null);
			}, null);
			// The category is assigned once for each of the two hit files.
			Assert.Equal("The category has been assigned 2 times.", User.Messages.Last());

			// Only enabled, auto-created assignments of the Known category are read, sorted by
			// file name.
			var categorised = appState.ContextAccessor.ExecuteAgainstContext($"check", context =>
				context.DB.ImageCategories.Where(ic => ic.IsEnabled && ic.AutoCreated && ic.CategoryValue.Category.Name == "Known")
					.Select(ic => ic.File.Name).OrderBy(n => n).ToArray());
			Assert.Equal(new[] { "f1.jpg", "f3.jpg" }, categorised);
		}

		[Fact]
		public void CsvHashSet_Imported_IsListedWithoutReopening()
		{
			var appState = OpenAppState();
			var csv = Path.Combine(Directory, "known.csv");
			System.IO.File.WriteAllLines(csv, new[] { "md5", Hash.BytesToString(Enumerable.Repeat((byte)1, 16).ToArray()) });
			Gui.Send(_ =>
			{
				User.FileToPick = csv;
				appState.HashSources.Single(hs => hs.HashSource.Acronym == "MD5").ImportCsvCommand.Execute(null);
			}, null);
			// Drain runs the queued GUI work, so the set is listed without a reconnect.
			Gui.Drain();
			Assert.Empty(Gui.Errors);
			Assert.Equal(new[] { "known" }, appState.HashSets.Select(hs => hs.HashSet.Name));
		}

		[Fact]
		public void HashSetCategory_CategoriesReloaded_IsTheReloadedCategoryAndStaysStored()
		{
			var appState = OpenAppState();
			var csv = Path.Combine(Directory, "known.csv");
			System.IO.File.WriteAllLines(csv, new[] { "md5", Hash.BytesToString(Enumerable.Repeat((byte)1, 16).ToArray()) });
			Gui.Send(_ =>
			{
				appState.CategoryController.InitializeNewCategory();
				appState.CategoryController.EditingData.Name = "Known";
				appState.CategoryController.EditingData.SaveCommand.Execute(null);
				User.FileToPick = csv;
				appState.HashSources.Single(hs => hs.HashSource.Acronym == "MD5").ImportCsvCommand.Execute(null);
			}, null);
			Gui.Drain();
			var known = appState.HashSets.Single();
			Gui.Send(_ => known.Category = appState.CategoryController.Categories.Single(ci => ci.Category.Name == "Known"), null);

			// The server's category synchronisation and the integration operations reload them.
			appState.ContextAccessor.ExecuteAgainstContext($"reload", context => appState.CategoryController.Reload(context.DB));
			Gui.Drain();

			Assert.Empty(Gui.Errors);
			// Assert.Same requires the reloaded object itself, not just an equal one.
			Assert.Same(appState.CategoryController.Categories.Single(ci => ci.Category.Name == "Known"), known.Category);
			// Reads the category name that is stored with the only hash set in the database.
			var stored = appState.ContextAccessor.ExecuteAgainstContext($"check", context => context.DB.HashSets.Select(hs => hs.Category.Name).Single());
			Assert.Equal("Known", stored);
		}

		[Fact]
		public void CsvHashSet_WithAnExistingCategoryRuleWhileNoCategoryExists_IsImported()
		{
			var appState = OpenAppState();
			var csv = Path.Combine(Directory, "known.csv");
			System.IO.File.WriteAllLines(csv, new[] { "md5,note", Hash.BytesToString(Enumerable.Repeat((byte)1, 16).ToArray()) + ",seen" });
			var entries = 0;
			Gui.Send(_ =>
			{
				// The user picks the file, adds a rule for the note column and switches it to an
				// existing category, of which there is none.
				var import = new HashSetImport(appState) { Target = appState.HashSources.Single(hs => hs.HashSource.Acronym == "MD5") };
				import.FileName = csv;
				import.AddCategoryRuleCommand.Execute(null);
				import.CategoryRules.Single().Mode = HashSetImport.CategoryRuleMode.MapSingleValueToExistingCategory;
				// The import runs directly, with a progress callback that is not cancelled, and
				// returns the number of imported entries.
				entries = import.Execute(new DummyProgressCallback(false));
			}, null);
			Gui.Drain();

			Assert.Empty(Gui.Errors);
			// The one hash row is imported although the rule maps to an existing category and no
			// category exists.
			Assert.Equal(1, entries);
			Assert.Equal(new[] { "known" }, appState.HashSets.Select(hs => hs.HashSet.Name));
		}
	}
}
