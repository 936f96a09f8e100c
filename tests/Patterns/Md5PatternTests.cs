/*
 * Defines the xUnit collection that runs the pattern-factory tests on their own, and checks the
 * Pixel-MD5 pattern. Equal pixel arrays give equal MD5 values, a one-step change in one channel
 * gives another value, and the stored values are still there after the collection is closed and
 * created again from the same base name.
 */
using System;
using System.IO;
using System.Linq;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.CorePatterns;
using Xunit;

namespace SolriNix.Tests.Patterns
{
	/// <summary>
	/// Saving and reopening a collection depends on the process-wide pattern factory, which other
	/// tests set to their own creators; this collection runs alone, after the parallel ones.
	/// </summary>
	[CollectionDefinition(nameof(PatternFactoryCollection), DisableParallelization = true)]
	public class PatternFactoryCollection
	{
	}

	[Collection(nameof(PatternFactoryCollection))]
	public class Md5PatternTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "Md5PatternTests_" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		[Fact]
		public void EqualPixelsGiveEqualMd5_KeptAfterReopening()
		{
			Initializer.InitializePlugins();
			var baseFilename = Path.Combine(folder, "pictures");
			// Twelve opaque pixels for a 4×3 picture, e.g. i = 2 gives 0xFF020406.
			var pixels = Enumerable.Range(0, 12).Select(i => new Pixel { Value = 0xFF000000u | (uint)(i * 0x010203) }).ToArray();
			var other = pixels.ToArray();
			// The test expects this one-step change of pixel 5's green channel to alter the MD5.
			other[5].G++;
			Guid first, second, third;

			using (var collection = PatternCollection.Create(baseFilename))
			{
				Initializer.AddFactoryDefaultPatterns(collection);
				collection.SaveSettings();
				var handler = (Md5Pattern)collection.Patterns.Single(p => p.Description == "Pixel-MD5").Handler;
				handler.StorePattern(0, pixels, 4, 3);
				// Slot 1 gets a copy of the same pixels, so the equality does not depend on both
				// slots sharing one array instance.
				handler.StorePattern(1, pixels.ToArray(), 4, 3);
				handler.StorePattern(2, other, 4, 3);
				first = handler.GetAsGuid(0);
				second = handler.GetAsGuid(1);
				third = handler.GetAsGuid(2);
			}

			Assert.Equal(first, second);
			Assert.NotEqual(first, third);
			// Creating from the same base name again opens the saved collection, and GetAsGuid
			// reads each slot's value back from it.
			using (var collection = PatternCollection.Create(baseFilename))
			{
				var handler = (Md5Pattern)collection.Patterns.Single(p => p.Description == "Pixel-MD5").Handler;
				Assert.Equal(new[] { first, second, third }, new long[] { 0, 1, 2 }.Select(handler.GetAsGuid));
			}
		}
	}
}
