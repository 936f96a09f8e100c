/*
 * Builds a database with three image files whose slots carry SQ24 patterns stored from synthetic
 * 96×72 pixel arrays, then runs image searches through the search setup. The tests check that the
 * near copy pairs with the original under each usable query optimizer. They also check that
 * flagging the group as false positives removes it from the next run, and that the pixel amount
 * optimizer pairs pictures of equal size. Members turns groups into sorted name lists for
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolriNix.DoublePics.AppState.Search;
using SolriNix.DoublePics.AppState.Search.Optimizers;
using SolriNix.DoublePics.AppState.Search.Preparation;
using SolriNix.DoublePics.AppState.Search.Results;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.CorePatterns;
using SolriNix.DoublePics.LogicalModel.ScanProcess;
using SolriNix.DoublePics.StoreModel;
using SolriNix.Tests.Patterns;
using Xunit;

namespace SolriNix.Tests.Search
{
	/// <summary>
	/// Image searches over three pictures as a scan leaves them: a file each with one slot that
	/// carries the SQ24 pattern of its pixels. a.png and its downsized copy b.png are alike, c.png
	/// is different.
	/// </summary>
	public abstract class ImageSearchTestBase : SearchTestBase
	{
		private const int Width = 96;
		private const int Height = 72;

		/// <summary>
		/// scaleOfA sets the stored size of a.png; 10 gives it a hundred times b.png's pixels.
		/// </summary>
		internal ImageBasedSearchSetup CreatePicturesAndConnect(int scaleOfA = 10)
		{
			CreateCollection();
			// Red ramps from 0 to 255 across the width, green down the height, and blue is x*y
			// modulo 256.
			var picture = Picture((x, y) => Color(x * 255 / Width, y * 255 / Height, (x * y) % 256));
			// Small offsets of 0 to 3 on red and green, and minus y%4 on blue, keep the pattern
			// close to the first one without being equal. Color clamps anything that leaves
			// 0..255.
			var alike = Picture((x, y) => Color(x * 255 / Width + (x + y) % 4, y * 255 / Height + (x * 3) % 4, (x * y) % 256 - (y % 4)));
			// A reversed red ramp, constant green and a vertical blue ramp make this picture far
			// from the other two.
			var different = Picture((x, y) => Color(255 - x * 255 / Width, 128, y * 255 / Height));
			WithAccessor(accessor => accessor.ExecuteAgainstContext($"pictures", context =>
			{
				var db = accessor.ConnectionData;
				var info = db.PatternColl.Patterns.Single(p => p.Description == "SQ24");
				var pattern = context.DB.Patterns.Single(p => p.UniqueId == info.UniqueId);
				var folder = AddFolder(context.DB, null, "pictures");
				foreach (var (name, pixels, scale) in new[] { ("a.png", picture, scaleOfA), ("b.png", alike, 1), ("c.png", different, 1) })
				{
					// Each file takes a fresh image slot number, and its pattern is stored under
					// the same number so that pattern and slot belong together.
					var slotNumber = db.GetNextFreeSlot(SlotNumberSource.Image);
					var slot = AddFile(context.DB, folder, name, slotNumber).Images.Single();
					// With scaleOfA 10, a.png is recorded as 960×720 while its pattern still comes
					// from 96×72 pixels: 691200 pixels against b.png's 6912, a hundred times more.
					slot.Width = Width * scale;
					slot.Height = Height * scale;
					// The usage bits mark the slot as carrying the SQ24 pattern.
					slot.UsageBits = (long)pattern.BitMask;
					((SquarePattern)info.Handler).StorePattern(slotNumber, pixels, Width, Height);
				}
				context.DB.SaveChanges();
			}));
			// Reconnecting loads the folder tree with the rows written straight into the database
			// above.
			Connect();
			var setup = Setup<ImageBasedSearchSetup>();
			setup.SelectedPattern = setup.AvailablePatterns.Single(p => p.Pattern.Description == "SQ24");
			return setup;
		}

		internal static string[][] Members(IEnumerable<ImageGroup> groups)
		{
			// Names are sorted within each group so that hit order does not matter; the order of
			// the groups is kept.
			return groups.Select(g => g.Items.Select(hit => ((IHitItem)hit).File.Name).OrderBy(n => n).ToArray()).ToArray();
		}

		private static Pixel[] Picture(Func<int, int, Pixel> pixelAt)
		{
			// Index i maps row by row to x = i % 96 and y = i / 96, so i = 100 gives (4, 1).
			return Enumerable.Range(0, Width * Height).Select(i => pixelAt(i % Width, i / Width)).ToArray();
		}

		private static Pixel Color(int red, int green, int blue)
		{
			// Clamping before the byte cast keeps values such as -3 or 258 from wrapping around;
			// alpha is always 255.
			return new Pixel { R = (byte)Math.Max(0, Math.Min(255, red)), G = (byte)Math.Max(0, Math.Min(255, green)), B = (byte)Math.Max(0, Math.Min(255, blue)), A = 255 };
		}
	}

	[Collection(nameof(PatternFactoryCollection))]
	public class ImageSearchTests : ImageSearchTestBase
	{
		[Fact]
		public void SimilarPicturesFormOneGroupWithEveryOptimizer_AndAFalsePositiveStaysOutOfTheNextRun()
		{
			var setup = CreatePicturesAndConnect();
			var pattern = setup.SelectedPattern;
			// Movie frames need files of several frames and thumbnail differences embedded thumbnails.
			var optimizers = pattern.ValidOptimizers.Where(o => !(o is MovieFramesQueryOptimizer || o is ThumbDiffQueryOptimizer)).ToList();
			// Pins the set of optimizers the loop covers, so any change to that set fails here
			// rather than going untested.
			Assert.Equal(new[] { nameof(AspectRatioQueryOptimizer), nameof(NoOptimizer), nameof(PixelAmountQueryOptimizer), nameof(SameFolderQueryOptimizer) }, optimizers.Select(o => o.GetType().Name).OrderBy(n => n));

			ImageBasedSearch search = null;
			foreach (var optimizer in optimizers)
			{
				setup.SelectedPattern = pattern;
				pattern.SelectedQueryOptimizer = optimizer;
				search = Run<ImageBasedSearch>(setup);
				// Optimizers that compare each pair both ways give it twice, merged into one meta group.
				Assert.NotEmpty(search.SequentialGroups);
				Assert.All(Members(search.SequentialGroups), members => Assert.Equal(new[] { "a.png", "b.png" }, members));
				Assert.Equal(new[] { "a.png", "b.png" }, Assert.Single(Members(search.Consolidated.MetaGroups)));
			}

			// Marking the group as a false-positive mistake is what the last run, with no
			// optimizer, must honour by returning no groups.
			search.SequentialGroups[0].FlagEntireGroupAsFalsePositives(FalsePositiveKind.FalsePositiveMistake);
			setup.SelectedPattern = pattern;
			pattern.SelectedQueryOptimizer = optimizers.OfType<NoOptimizer>().Single();
			Assert.Empty(Run<ImageBasedSearch>(setup).SequentialGroups);
		}

		[Fact]
		public void PixelAmountOptimizer_ComparesPicturesOfTheSameSize()
		{
			// With scaleOfA 1, a.png and b.png are both 96×72, so they have equal pixel counts.
			var setup = CreatePicturesAndConnect(scaleOfA: 1);
			setup.SelectedPattern.SelectedQueryOptimizer = setup.SelectedPattern.ValidOptimizers.OfType<PixelAmountQueryOptimizer>().Single();
			var search = Run<ImageBasedSearch>(setup);
			Assert.Equal(new[] { "a.png", "b.png" }, Assert.Single(Members(search.Consolidated.MetaGroups)));
		}
	}
}
