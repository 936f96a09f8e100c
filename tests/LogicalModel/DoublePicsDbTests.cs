/*
 * Provides the shared base for the collection tests and one test of a newly created collection.
 * CollectionTestBase gives each test instance its own temp folder. It creates a collection with
 * the factory patterns and a new database, and opens that database through a
 * ThreadedContextAccessor that connects, runs the test body and shuts down. AddFolder and AddFile
 * write rows straight through a context. CreateCollection has to run before WithAccessor, because
 * the accessor opens the database that creation writes. DoublePicsDbTests reopens such a
 * collection and checks that patterns and hash sources were registered with distinct bits.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using SolriNix.Common;
using SolriNix.Common.Hashing;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.Core.Hashing;
using SolriNix.DoublePics.CorePatterns;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools46;
using SolriNix.Tests.Patterns;
using Xunit;
using File = SolriNix.DoublePics.StoreModel.File;

namespace SolriNix.Tests.LogicalModel
{
	/// <summary>
	/// A new collection with the factory patterns in a folder of its own, and the context thread the
	/// program works through (as AppState's ContextAccessor does). Runs with the other tests that
	/// set the process-wide pattern factory.
	/// </summary>
	public abstract class CollectionTestBase : IDisposable
	{
		/// <summary>
		/// A new GUID per test instance keeps the databases of the tests apart.
		/// </summary>
		protected readonly string Directory = Path.Combine(Path.GetTempPath(), "LogicalModel_" + Guid.NewGuid().ToString("N"));

		protected string BaseFilename => Path.Combine(Directory, "pictures");

		public void Dispose()
		{
			// Pooled SQLite connections can keep the database files open, so the pools are cleared
			// before the folder is deleted.
			SQLiteConnection.ClearAllPools();
			System.IO.Directory.Delete(Directory, true);
		}

		/// <summary>
		/// The hash generators come from the assemblies the program composes, without this part's
		/// own (it exports none, and MEF cannot read its WPF imaging types under Mono).
		/// </summary>
		protected void CreateCollection()
		{
			Initializer.InitializePlugins();
			// Generators have to be initialized before the database is created, because the
			// creation callback fills in a hash source for each of them.
			HashGenerators.Initialize(typeof(IHashGenerator).Assembly, typeof(WhirlpoolGenerator).Assembly);
			using (var collection = PatternCollection.Create(BaseFilename))
			{
				Initializer.AddFactoryDefaultPatterns(collection);
				collection.SaveSettings();
				DoublePicsDb.CreateAndInitializeNewDb(collection, context => HashGenerators.FillInMissingGenerators(context));
			}
		}

		protected void WithAccessor(Action<Accessor> body)
		{
			using (var db = new DoublePicsDb(BaseFilename))
			{
				var accessor = new Accessor(db);
				try
				{
					// Connect builds the dictionaries on the accessor's context before the test
					// body gets it.
					accessor.Connect(context => db.InitializeContextAndBuildDictionaries(context, null));
					body(accessor);
				}
				finally
				{
					// Shutdown also runs when the body or an assertion throws, and always before
					// the database is disposed.
					accessor.Shutdown();
				}
			}
		}

		protected static Folder AddFolder(DoublePicsEntities context, Folder parent, string name)
		{
			Folder folder;
			// A root folder is added directly; a child is added through its parent's
			// GetOrCreateSubFolder.
			if (parent == null)
			{
				folder = context.Folders.Add(context.Folders.Create());
				folder.Name = name;
			}
			else
			{
				folder = parent.GetOrCreateSubFolder(name, out _, context.Folders);
			}

			// The folder is saved before EnsureRootPathIsSet and saved again afterwards, so the
			// returned folder has its root path stored.
			context.SaveChanges();
			folder.EnsureRootPathIsSet();
			context.SaveChanges();
			return folder;
		}

		protected static File AddFile(DoublePicsEntities context, Folder folder, string name, params long[] slotNumbers)
		{
			var file = context.Files.Create();
			file.Name = name;
			file.ParentFolder = folder;
			// All four timestamps share one DateTime.UtcNow value.
			file.Added = file.LastChecked = file.CreatedUtc = file.ModifiedUtc = DateTime.UtcNow;
			context.Files.Add(file);
			// Each slot number becomes one image slot whose Index is its position in the list,
			// e.g. slot numbers 2 and 3 give slots with Index 0 and 1.
			for (var i = 0; i < slotNumbers.Length; i++)
			{
				var slot = context.ImageSlots.Create();
				slot.SlotNumber = slotNumbers[i];
				slot.Index = i;
				slot.Format = "png";
				slot.File = file;
				context.ImageSlots.Add(slot);
			}

			context.SaveChanges();
			return file;
		}

		protected sealed class Accessor : ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>
		{
			public Accessor(DoublePicsDb db)
				: base(db, "test", e => false, null)
			{
			}

			/// <summary>
			/// Every context, including one made while cloning, is a new context of the same
			/// database.
			/// </summary>
			protected override DoublePicsEntities CreateContextFromConnectionData(DoublePicsDb connectionData, bool isCloning)
			{
				return connectionData.CreateContext();
			}
		}
	}

	[Collection(nameof(PatternFactoryCollection))]
	public class DoublePicsDbTests : CollectionTestBase
	{
		[Fact]
		public void NewCollection_OpensAgain_WithPatternsAndHashGeneratorsRegistered()
		{
			CreateCollection();

			using (var db = new DoublePicsDb(BaseFilename))
			using (var context = db.CreateContext())
			{
				db.InitializeContextAndBuildDictionaries(context, null);

				Assert.NotNull(db.CurrentUser);
				// The factory defaults give exactly the two patterns Pixel-Hash and SQ24, and each
				// has a matching row in the database.
				Assert.Equal(new[] { "Pixel-Hash", "SQ24" }, db.PatternColl.Patterns.Select(p => p.Description).OrderBy(d => d));
				var patterns = context.Patterns.ToList();
				Assert.Equal(db.PatternColl.Patterns.Select(p => p.UniqueId).OrderBy(g => g), patterns.Select(p => p.UniqueId).OrderBy(g => g));
				// Each pattern row has a usage bit of its own: the number of distinct bits equals
				// the number of rows.
				Assert.Equal(patterns.Count, patterns.Select(p => p.UsageBit).Distinct().Count());

				var sources = context.HashSources.ToList();
				Assert.Equal(HashGenerators.AllHashGenerators.Select(g => g.Acronym).OrderBy(a => a), sources.Select(s => s.Acronym).OrderBy(a => a));
				Assert.Contains(sources, s => s.Acronym == "MD5" && s.Active);
				// x & (x - 1) is zero only for zero or a power of two, e.g. 8 & 7 = 0 but 6 & 5 =
				// 4, so each bit mask holds at most one bit.
				Assert.All(sources, s => Assert.Equal(0, s.BitMask & (s.BitMask - 1)));
				Assert.Equal(sources.Count, sources.Select(s => s.BitMask).Distinct().Count());
			}
		}
	}
}
