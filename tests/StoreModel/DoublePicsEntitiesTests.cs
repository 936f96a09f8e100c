/*
 * Tests the entity model directly against a fresh SQLite database that StoreModelTestDatabase
 * creates and deletes. StoreFolderTree writes a small tree of folders, files, hashes and image
 * slots. The tests read that tree back in a new context, query the files below a folder, and write
 * settings through the context indexer. They also filter by the virtual primary key table, insert
 * hashes through a compiled command, and compare folders by path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using Xunit;
using File = SolriNix.DoublePics.StoreModel.File;

namespace SolriNix.Tests.StoreModel
{
	public class DoublePicsEntitiesTests : IDisposable
	{
		/// <summary>
		/// xUnit makes one instance per test, so each test gets its own database, removed through
		/// Dispose.
		/// </summary>
		private readonly StoreModelTestDatabase database = new StoreModelTestDatabase();

		public void Dispose() => database.Dispose();

		/// <summary>
		/// Stores C: with the sub-folders pics, pics\2020 and other, one file with an MD5 hash and
		/// one image slot in each sub-folder, and gives all folders their RootPath.
		/// </summary>
		private static void StoreFolderTree(DoublePicsEntities context)
		{
			// The MD5 hash source must exist first, since every file hash below refers to its id.
			var md5 = context.HashSources.Create();
			md5.Acronym = HashSource.Md5Acronym;
			md5.Bits = 128;
			md5.Active = true;
			context.HashSources.Add(md5);

			var root = context.Folders.Create();
			root.Name = "C:";
			context.Folders.Add(root);
			var pics = root.GetOrCreateSubFolder("pics", out _, context.Folders);
			var year = pics.GetOrCreateSubFolder("2020", out _, context.Folders);
			var other = root.GetOrCreateSubFolder("other", out _, context.Folders);
			context.SaveChanges();
			foreach (var folder in new[] { root, pics, year, other })
				folder.EnsureRootPathIsSet();

			// Slot numbers count up from 100: a.jpg gets 100, b.jpg 101 and c.jpg 102. The
			// read-back test checks the 100.
			var slotNumber = 100L;
			foreach (var (folder, name) in new[] { (pics, "a.jpg"), (year, "b.jpg"), (other, "c.jpg") })
			{
				var file = context.Files.Create();
				file.Name = name;
				file.ParentFolder = folder;
				file.Added = file.LastChecked = file.CreatedUtc = file.ModifiedUtc = new DateTime(2020, 5, 17, 10, 0, 0, DateTimeKind.Utc);
				file.Size = name.Length;
				context.Files.Add(file);
				// A new GUID's 16 bytes serve as the MD5 value; only its length is checked later.
				file.Hashes.Add(Hash.FindOrCreate(context, md5.HashId, Guid.NewGuid().ToByteArray()));

				var slot = context.ImageSlots.Create();
				slot.SlotNumber = slotNumber++;
				slot.File = file;
				slot.Format = "JPEG";
				slot.Width = 640;
				slot.Height = 480;
				context.ImageSlots.Add(slot);
			}
			context.SaveChanges();
		}

		[Fact]
		public void FolderWithFilesHashesAndImageSlotsIsReadBack()
		{
			using (var context = database.Open())
				StoreFolderTree(context);

			// A second context must read from the database, not from entities the first one still
			// tracks.
			using (var context = database.Open())
			{
				var pics = context.Folders.Single(f => f.Name == "pics");
				var file = pics.Files.Single();
				Assert.Equal("a.jpg", file.Name);
				Assert.Equal(new DateTime(2020, 5, 17, 10, 0, 0, DateTimeKind.Utc), file.ModifiedUtc);
				Assert.Equal(16, file.Md5Hash.Value.Length);
				var slot = file.Images.Single();
				Assert.Equal(100L, slot.SlotNumber);
				// PixelCount comes from width and height: 640 × 480 = 307200.
				Assert.Equal(640 * 480L, slot.PixelCount);
				// The main slot loaded by file id must be the instance the context already tracks.
				Assert.Same(slot, StoreQueries.LoadMainImageSlotFromFileId(context, file.FileId));
				Assert.Equal("C:", pics.ParentFolder.Name);
			}
		}

		[Fact]
		public void RecursiveChildrenExpressionFindsTheFilesBelowAFolder()
		{
			using (var context = database.Open())
				StoreFolderTree(context);

			using (var context = database.Open())
			{
				var pics = context.Folders.Single(f => f.Name == "pics");
				// The expression for pics covers pics and pics\2020, so a.jpg and b.jpg are found
				// and c.jpg under other is not.
				var names = context.Folders.Where(pics.BuildRecursiveChildrenExpression()).SelectMany(f => f.Files).Select(f => f.Name).OrderBy(n => n).ToList();
				Assert.Equal(new[] { "a.jpg", "b.jpg" }, names);
			}
		}

		[Fact]
		public void SettingWrittenThroughTheIndexerIsReadAfterReopening()
		{
			var written = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc);
			using (var context = database.Open())
			{
				// The one-key indexer gives null for a missing setting; the form with true creates
				// the setting.
				Assert.Null(context[DbSetting.CreationDate]);
				context[DbSetting.CreationDate, true].AsDateTime = written;
				context.SaveChanges();
			}

			using (var context = database.Open())
				Assert.Equal(written, context[DbSetting.CreationDate].AsDateTime);
		}

		[Fact]
		public void SettingNamedByAnAliasIsStoredUnderTheFirstDeclaredName()
		{
			using (var context = database.Open())
			{
				// Written through ServerDefaultUri, the value is read back through ServerUri and
				// stored under that key name.
				context[DbSetting.ServerDefaultUri, true].AsString = "http://server:8080/";
				context.SaveChanges();
			}

			using (var context = database.Open())
			{
				Assert.Equal("http://server:8080/", context[DbSetting.ServerUri].AsString);
				Assert.Contains(nameof(DbSetting.ServerUri), context.SettingValues.Select(v => v.Key).ToList());
			}
		}

		[Fact]
		public void QueryFilteredByTheVirtualPrimaryKeyTableReturnsExactlyTheListedRows()
		{
			using (var context = database.Open())
			{
				StoreFolderTree(context);
				var ids = context.Files.OrderBy(f => f.Name).Select(f => f.FileId).ToList();

				// Only the ids of a.jpg and c.jpg, the first and third by name, go into the
				// virtual table, so the filter must drop b.jpg.
				context.Connection.SetPurePrimaryKeyVirtualTableData(new List<long> { ids[0], ids[2] });
				var names = context.Files.FilterByVirtualPurePrimaryKeys(context).Select(f => f.Name).OrderBy(n => n).ToList();

				Assert.Equal(new[] { "a.jpg", "c.jpg" }, names);
			}
		}

		[Fact]
		public void CompiledInsertOrIgnoreHashCommandInsertsAHashOnce()
		{
			using (var context = database.Open())
			{
				StoreFolderTree(context);
				var md5 = context.GetMd5HashId();
				var value = Guid.NewGuid().ToByteArray();

				var first = context.Connection.CompiledCommands.TryInsertHash(md5, value);
				var second = context.Connection.CompiledCommands.TryInsertHash(md5, value);

				// A second insert of the same source and value adds no row: both calls return the
				// same result and one matching hash exists.
				Assert.Equal(first, second);
				Assert.Equal(1, context.Hashes.Count(h => h.SourceId == md5 && h.Value == value));
			}
		}

		[Fact]
		public void FoldersUnderDifferentRootsSortByTheirPaths()
		{
			using (var context = database.Open())
			{
				var a = context.Folders.Create();
				a.Name = "A";
				context.Folders.Add(a);
				var aa = context.Folders.Create();
				aa.Name = "AA";
				context.Folders.Add(aa);
				var b = a.GetOrCreateSubFolder("B", out _, context.Folders);
				context.SaveChanges();

				// B lies under A, so it sorts with A and before the other root AA, and a parent
				// sorts before its child.
				Assert.True(((IComparable)b).CompareTo(aa) < 0);
				Assert.True(((IComparable)aa).CompareTo(b) > 0);
				Assert.True(((IComparable)a).CompareTo(b) < 0);
				Assert.True(((IComparable)b).CompareTo(a) > 0);
			}
		}
	}

	/// <summary>A new empty DoublePics database in its own temp folder, deleted on dispose.</summary>
	public sealed class StoreModelTestDatabase : IDisposable
	{
		/// <summary>
		/// The GUID suffix gives each instance its own folder, so databases of different tests
		/// never share files.
		/// </summary>
		private readonly string directory = Path.Combine(Path.GetTempPath(), "StoreModelTests-" + Guid.NewGuid().ToString("N"));

		public StoreModelTestDatabase()
		{
			Directory.CreateDirectory(directory);
			FileName = Path.Combine(directory, "test.sqlite");
			// as DoublePicsDb.CreateAndInitializeNewDb does it
			using (var context = new DoublePicsEntities(SchemaTools.GetSQLiteConnectionString(FileName, false, sb => sb.FailIfMissing = false)))
			{
				context.InitializeNewEmptyDb(Path.Combine(directory, "test"));
				context.SaveChanges();
			}
		}

		public string FileName { get; }

		/// <summary>Opens the database as the program does: a new context that is checked (and upgraded) first.</summary>
		public DoublePicsEntities Open(ISchemaUpdateProgressCallbacks progress = null)
		{
			var context = new DoublePicsEntities(SchemaTools.GetSQLiteConnectionString(FileName, false));
			try
			{
				// If the check or upgrade throws, the context is disposed before the exception is
				// rethrown. On success the caller owns the context and must dispose it.
				SchemaTools.InitializeContext(context, progress);
				return context;
			}
			catch
			{
				context.Dispose();
				throw;
			}
		}

		public void Dispose()
		{
			// The recursive delete removes the database file together with anything else written
			// in the folder.
			Directory.Delete(directory, true);
		}
	}
}
