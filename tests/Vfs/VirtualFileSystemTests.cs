/*
 * Builds a temporary folder holding a plain file and a zip archive, then reads both through the
 * virtual file system. A disk folder wrapper lists and opens the plain file. An Xceed zip medium
 * opens the archive, reached through that same wrapper, and exposes the entry inside it. The test
 * checks that each opened stream reports its source file, and checks sizes, paths and the parent
 * chain of each file.
 */
using System;
using System.IO;
using System.Linq;
using SolriNix.VirtualFileSystem;
using SolriNix.VirtualFileSystem.Interop.AlphaFS;
using SolriNix.VirtualFileSystem.Interop.Xceed;
using Xceed.FileSystem;
using Xceed.Zip;
using Xunit;

namespace SolriNix.Tests.Vfs
{
	public class VirtualFileSystemTests
	{
		[Fact]
		public void DiskFileAndZippedFile_AreEnumeratedAndReadWithTheirSource()
		{
			// A GUID in the folder name gives each run its own folder, which the finally block
			// deletes again.
			var dir = Path.Combine(Path.GetTempPath(), "vfs-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			try
			{
				File.WriteAllBytes(Path.Combine(dir, "b.jpg"), new byte[] { 1, 2, 3, 4, 5 });
				// The archive gets one entry under an album folder, so the zipped file sits two
				// levels below the archive's root.
				var archive = new ZipArchive(new DiskFile(Path.Combine(dir, "pictures.zip")));
				// The using block closes the entry stream before the archive is opened again
				// through the virtual file system.
				using (var output = archive.CreateFile(@"album\a.jpg", true).OpenWrite(true))
					output.Write(new byte[] { 7, 8, 9 }, 0, 3);

				var disk = new LongPathVfsFolder(dir);
				var diskFile = disk.EnumerateFiles().Single(f => f.Name == "b.jpg");
				using (var stream = diskFile.OpenRead())
				{
					// The stream's Source is the very file object that opened it, not a copy.
					Assert.Same(diskFile, stream.Source);
					Assert.Equal(5, stream.Length);
				}
				Assert.Equal(5, diskFile.Size);
				Assert.Equal(Path.Combine(dir, "b.jpg"), diskFile.GetFileSystemPath());
				// Walking up from the file's folder ends at a root whose path is the drive root of
				// the temp folder.
				Assert.Equal(Path.GetPathRoot(dir), diskFile.ParentFolder.GetRoot().GetFileSystemPath());

				using (var medium = new XceedZipFileMedium(disk.GetFile("pictures.zip")))
				{
					var zipped = medium.RootFolder.EnumerateFolders().Single().EnumerateFiles().Single();
					using (var stream = zipped.OpenRead())
					{
						Assert.Same(zipped, stream.Source);
						var content = new MemoryStream();
						stream.CopyTo(content);
						Assert.Equal(new byte[] { 7, 8, 9 }, content.ToArray());
					}
					Assert.Equal("a.jpg", zipped.Name);
					Assert.Equal(3, zipped.Size);
					// An entry inside the zip has no file system path, unlike the disk file.
					Assert.False(zipped.HasFileSystemPath);
					// The chain from the entry's folder upward holds just two names: the album
					// folder, then the archive's root, which carries the archive's name.
					Assert.Equal(new[] { "album", "pictures.zip" }, zipped.ParentFolder.EnumerateTowardsRoot().Select(f => f.Name));
				}
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}
	}
}
