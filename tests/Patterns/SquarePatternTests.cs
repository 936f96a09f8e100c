/*
 * Checks SQ24 comparisons on synthetic pictures. A slightly changed copy matches with a small
 * difference that is not zero, and a strongly different picture does not match. A copy turned by
 * 90 degrees matches only once that orientation is allowed in the options. The four pictures are
 * stored in slots 0 to 3 of one collection and compared through two locked slot handles, the
 * second moved between slots with SelectSlot.
 */
using System;
using System.IO;
using System.Linq;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.CorePatterns;
using SolriNix.Public.DoublePics.REST.Types;
using Xunit;

namespace SolriNix.Tests.Patterns
{
	public class SquarePatternTests : IDisposable
	{
		private const int Width = 96;
		private const int Height = 72;

		private readonly string folder = Path.Combine(Path.GetTempPath(), "SquarePatternTests_" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		[Fact]
		public void SlightlyDifferentPicturesAreSimilar_TurnedPictureOnlyWhenAllowed()
		{
			// Red rises across the width, green down the height, and blue follows x * y, so the
			// picture varies in every direction.
			var picture = Picture(Width, Height, (x, y) => Color(x * 255 / Width, y * 255 / Height, (x * y) % 256));
			// Up to 3 off in every channel, as after saving the picture again.
			var slightlyDifferent = Picture(Width, Height, (x, y) => Color(x * 255 / Width + (x + y) % 4, y * 255 / Height + (x * 3) % 4, (x * y) % 256 - (y % 4)));
			// Red runs the other way and green is fixed at 128, so this picture has little in
			// common with the first.
			var stronglyDifferent = Picture(Width, Height, (x, y) => Color(255 - x * 255 / Width, 128, y * 255 / Height));
			// Turned clockwise: the left column becomes the top row.
			var turned = Picture(Height, Width, (x, y) => picture[(Height - 1 - x) * Width + y]);

			using (var collection = PatternCollection.Create(Path.Combine(folder, "pictures")))
			{
				Initializer.AddFactoryDefaultPatterns(collection);
				var handler = (SquarePattern)collection.Patterns.Single(p => p.Description == "SQ24").Handler;
				handler.StorePattern(0, picture, Width, Height);
				handler.StorePattern(1, slightlyDifferent, Width, Height);
				handler.StorePattern(2, stronglyDifferent, Width, Height);
				handler.StorePattern(3, turned, Height, Width);

				var options = handler.CreateOptions();
				// The first handle stays on slot 0, and the second starts without a slot and is
				// pointed at each candidate in turn.
				using (var first = handler.GetLockedSlotHandle(0))
				using (var second = handler.GetLockedSlotHandle(null))
				{
					second.SelectSlot(1);
					Assert.True(handler.Compare(first, second, options, out var difference, out var orientation));
					// The slight changes have to show as a difference of at least 1 that stays
					// within the default options' total tolerance.
					Assert.InRange(difference, 1, options.TotalTolerance);
					Assert.Equal(ImageOrientation.Rotate0, orientation);

					second.SelectSlot(2);
					Assert.False(handler.Compare(first, second, options, out _, out _));

					second.SelectSlot(3);
					// With the default orientations the turned picture does not match, but after
					// allowing Rot90 it matches with difference 0 and is reported as Rotate90.
					Assert.False(handler.Compare(first, second, options, out _, out _));
					options.Orientations = SquaresOrientation.Rot90;
					Assert.True(handler.Compare(first, second, options, out difference, out orientation));
					Assert.Equal(0, difference);
					Assert.Equal(ImageOrientation.Rotate90, orientation);
				}
			}
		}

		private static Pixel[] Picture(int width, int height, Func<int, int, Pixel> pixelAt)
		{
			// Pixels are stored row by row: index i is column i % width and row i / width, e.g.
			// width 96 and i = 100 give x = 4, y = 1.
			return Enumerable.Range(0, width * height).Select(i => pixelAt(i % width, i / width)).ToArray();
		}

		private static Pixel Color(int red, int green, int blue)
		{
			// Each channel is clamped to 0..255 before the byte cast, so offsets such as 0 - 3 =
			// -3 become 0 instead of wrapping to 253.
			return new Pixel { R = (byte)Math.Max(0, Math.Min(255, red)), G = (byte)Math.Max(0, Math.Min(255, green)), B = (byte)Math.Max(0, Math.Min(255, blue)), A = 255 };
		}
	}
}
