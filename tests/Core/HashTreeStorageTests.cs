/*
 * Tests HashTreeStorage, which stores content under its Keccak-512 hash. Integrating the same
 * content twice keeps a single data file and records each source name as a reference with a
 * counter. A repeated name raises its counter instead of adding an entry, and an unknown hash
 * finds nothing. Each test uses its own temporary folder, with the storage rooted in a subfolder
 * so that the source files sit outside the storage tree.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SolriNix.DoublePics.Core.Hashing;
using SolriNix.VirtualFileSystem.Interop.AlphaFS;
using Xunit;

namespace SolriNix.Tests.Core
{
	public class HashTreeStorageTests : IDisposable
	{
		/// <summary>
		/// Keccak-512 (original padding, not SHA3-512) of "picture bytes", computed with a separate
		/// Keccak implementation in Python.
		/// </summary>
		private const string PictureKeccak512 = "52642267a78623e9e8afd6e33777a6fb9afbb51a9bf6118660abe808dfa154d12d36d24eb59224b56fa4f40630fd707bceb37de9bea7944c92c35b7affd339ab";

		private readonly string folder = Path.Combine(Path.GetTempPath(), "HashTreeStorageTests_" + Guid.NewGuid().ToString("N"));
		private readonly string root;
		private readonly HashTreeStorage storage;

		public HashTreeStorageTests()
		{
			root = Path.Combine(folder, "root");
			Directory.CreateDirectory(root);
			storage = new HashTreeStorage(root);
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		[Fact]
		public void IntegratingTheSameContentTwice_KeepsOneCopyWithTwoReferences()
		{
			byte[] hash = null;
			var first = Integrate("a.jpg", ref hash);
			byte[] secondHash = null;
			var second = Integrate("b.jpg", ref secondHash);

			Assert.Equal(PictureKeccak512, BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant());
			Assert.Equal(hash, secondHash);
			// The same content gives the same hash and the same storage location.
			Assert.Equal(first.BaseFolderPath, second.BaseFolderPath);
			var found = storage.GetStorageFile(hash);
			Assert.Equal(first.Base54Name, found.Base54Name);
			// References appear in the order of integration, each name counted once here.
			Assert.Equal(new[] { "a.jpg:1", "b.jpg:1" }, found.References.Select(r => r.FileName + ":" + r.IntegrationCounter));
			var dataFile = Assert.Single(Directory.GetFiles(root, "data", SearchOption.AllDirectories));
			Assert.Equal("picture bytes", File.ReadAllText(dataFile));
		}

		[Fact]
		public void IntegratingUnderAKnownName_RaisesItsCounterInPlace()
		{
			byte[] hash = null;
			Integrate("a.jpg", ref hash);
			Integrate("b.jpg", ref hash);
			Integrate("b.jpg", ref hash);
			var found = Integrate("b.jpg", ref hash);

			// Three integrations under b.jpg leave a single b.jpg entry with counter 3.
			Assert.Equal(new[] { "a.jpg:1", "b.jpg:3" }, found.References.Select(r => r.FileName + ":" + r.IntegrationCounter));
		}

		[Fact]
		public void IntegratingWithSeveralReferences_RaisesTheRepeatedOneInPlace()
		{
			byte[] hash = null;
			var found = Integrate("a.jpg", ref hash, new HashStorageSourceReference("a.jpg"), new HashStorageSourceReference("b.jpg"), new HashStorageSourceReference("b.jpg"));

			// The duplicate b.jpg within one call counts 2 on a single entry, and a.jpg counts 1.
			Assert.Equal(new[] { "a.jpg:1", "b.jpg:2" }, found.References.Select(r => r.FileName + ":" + r.IntegrationCounter));
		}

		[Fact]
		public void UnknownHash_IsNotFound()
		{
			Assert.Null(storage.GetStorageFile(new byte[64]));
		}

		/// <summary>
		/// Callers pass hash by ref and read the computed hash back through it.
		/// </summary>
		private HashStorageFileBase Integrate(string name, ref byte[] hash, params HashStorageSourceReference[] references)
		{
			var source = Path.Combine(folder, name);
			// Written as UTF-8 without a byte order mark, so the stored data file reads back as
			// exactly "picture bytes" and its hash matches PictureKeccak512.
			File.WriteAllText(source, "picture bytes", new UTF8Encoding(false));
			using (var input = new LongPathVfsFile(source).OpenRead(FileShare.Read))
				return storage.IntegrateAndReturnStorageLocation(input, false, ref hash, references);
		}
	}
}
