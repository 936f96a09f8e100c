/*
 * The square pattern of a picture: the frame is cut into Size x Size squares (each covering whole
 * pixels; a frame narrower than Size repeats pixels), and each square keeps the rounded average of
 * its red, green and blue. A slot holds Size * Size * 3 bytes, square by square, row by row.
 * Comparing walks the squares of the first pattern against the squares of the second one turned
 * by each quarter turn the options allow. A turn stops counting once it has more errors or a
 * larger total than allowed, so the total difference of a dissimilar pair is where counting
 * stopped. The similar turn with the smallest total wins; without one, the smallest total. The
 * thumbnail is the grid of average colours.
 */
using System;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.CorePatterns.Storage;
using SolriNix.Public.DoublePics.REST.Types;

namespace SolriNix.DoublePics.CorePatterns
{
    [CLSCompliant(false)]
    public sealed class SquarePattern : SlotFilePatternHandler<SquarePatternCompareOptions>
    {
        private readonly int size;
        private readonly string creatorOptionsId;

        internal SquarePattern(SquarePatternCreationOptions creationOptions, FileCreator fileCreator)
            : base(fileCreator, "SQPT", creationOptions.Size * creationOptions.Size * 3)
        {
            size = creationOptions.Size;
            creatorOptionsId = creationOptions.GetFullOptionsPrefix();
        }

        public override PatternHandlerThumbnailKind ThumbnailKind => PatternHandlerThumbnailKind.Standard;

        public override SquarePatternCompareOptions CreateOptions() => new SquarePatternCompareOptions { CompareRelevantCreatorOptionsID = creatorOptionsId };

        public override unsafe bool Compare(MemoryLaneOffsets first, MemoryLaneOffsets second, SquarePatternCompareOptions options, out int totalDifference, out ImageOrientation orientation)
        {
            byte* firstSquares = first.Offsets[0];
            byte* secondSquares = second.Offsets[0];
            var similar = false;
            totalDifference = int.MaxValue;
            orientation = ImageOrientation.None;
            foreach (var quarterTurn in SquarePatternCompareOptions.QuarterTurns)
            {
                if (!options.IsTried(quarterTurn))
                    continue;
                var turnSimilar = CompareTurned(firstSquares, secondSquares, quarterTurn, options, out var difference);
                if (turnSimilar && !similar || turnSimilar == similar && difference < totalDifference)
                {
                    similar = turnSimilar;
                    totalDifference = difference;
                    orientation = quarterTurn;
                }
            }
            return similar;
        }

        public override unsafe Pixel[] GetThumbnailPixels(long slotNumber, out int width)
        {
            var pixels = new Pixel[size * size];
            using (var slot = GetLockedSlotHandle(slotNumber))
            {
                byte* square = slot.Offsets[0];
                for (var i = 0; i < pixels.Length; i++, square += 3)
                    pixels[i] = new Pixel { R = square[0], G = square[1], B = square[2], A = 255 };
            }
            width = size;
            return pixels;
        }

        protected override unsafe void WritePattern(Pixel[] pixels, int width, int height, byte* slot)
        {
            for (var row = 0; row < size; row++)
            {
                int top = row * height / size, bottom = Math.Max((row + 1) * height / size, top + 1);
                for (var column = 0; column < size; column++)
                {
                    int left = column * width / size, right = Math.Max((column + 1) * width / size, left + 1);
                    long red = 0, green = 0, blue = 0;
                    for (var y = top; y < bottom; y++)
                        for (var x = left; x < right; x++)
                        {
                            var pixel = pixels[y * width + x];
                            red += pixel.R;
                            green += pixel.G;
                            blue += pixel.B;
                        }
                    long count = (bottom - top) * (right - left);
                    byte* square = slot + (row * size + column) * 3;
                    square[0] = (byte)((red + count / 2) / count);
                    square[1] = (byte)((green + count / 2) / count);
                    square[2] = (byte)((blue + count / 2) / count);
                }
            }
        }

        /// <summary>
        /// The second picture is taken as the first one turned clockwise by quarterTurn, so the
        /// square (column, row) of the first is compared with the square it turned into.
        /// </summary>
        private unsafe bool CompareTurned(byte* first, byte* second, ImageOrientation quarterTurn, SquarePatternCompareOptions options, out int totalDifference)
        {
            var last = size - 1;
            var errors = 0;
            totalDifference = 0;
            for (var row = 0; row < size; row++)
                for (var column = 0; column < size; column++)
                {
                    int secondColumn, secondRow;
                    switch (quarterTurn)
                    {
                        case ImageOrientation.Rotate90:
                            secondColumn = last - row;
                            secondRow = column;
                            break;
                        case ImageOrientation.Rotate180:
                            secondColumn = last - column;
                            secondRow = last - row;
                            break;
                        case ImageOrientation.Rotate270:
                            secondColumn = row;
                            secondRow = last - column;
                            break;
                        default:
                            secondColumn = column;
                            secondRow = row;
                            break;
                    }
                    byte* a = first + (row * size + column) * 3;
                    byte* b = second + (secondRow * size + secondColumn) * 3;
                    var difference = Math.Abs(a[0] - b[0]) + Math.Abs(a[1] - b[1]) + Math.Abs(a[2] - b[2]);
                    totalDifference += difference;
                    if (difference > options.ColorTolerance)
                        errors++;
                    if (errors > options.ErrorTolerance || totalDifference > options.TotalTolerance)
                        return false;
                }
            return true;
        }
    }
}
