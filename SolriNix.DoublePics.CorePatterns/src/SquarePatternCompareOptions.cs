/*
 * The tolerances of a square pattern comparison. A square whose colour differs by more than
 * ColorTolerance (the sum of its red, green and blue differences) is an error; two patterns are
 * similar when they have at most ErrorTolerance errors and the summed difference of all squares is
 * at most TotalTolerance. The defaults are those of server jobs: 55080 is one eighth of the
 * largest total difference of the 24 x 24 squares. The unturned picture is always tried;
 * Orientations adds the quarter turns to try as well, each of which costs one more comparison.
 */
using System.Linq;
using System.Runtime.Serialization;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.Public.DoublePics.REST.Types;

namespace SolriNix.DoublePics.CorePatterns
{
    [DataContract(Namespace = "http://schemas.solrinix.de/doublepics")]
    public sealed class SquarePatternCompareOptions : CompareOptionsBase, IApplyDataMemberValues<SquarePatternCompareOptions>
    {
        internal static readonly ImageOrientation[] QuarterTurns = { ImageOrientation.Rotate0, ImageOrientation.Rotate90, ImageOrientation.Rotate180, ImageOrientation.Rotate270 };

        private int colorTolerance = 16;
        private int errorTolerance = 5;
        private int totalTolerance = 55080;
        private ImageOrientation orientations = ImageOrientation.Rotate0;

        [DataMember]
        public int ColorTolerance
        {
            get => colorTolerance;
            set => this.ChangeAndNotify(ref colorTolerance, value);
        }

        [DataMember]
        public int ErrorTolerance
        {
            get => errorTolerance;
            set => this.ChangeAndNotify(ref errorTolerance, value);
        }

        [DataMember]
        public int TotalTolerance
        {
            get => totalTolerance;
            set => this.ChangeAndNotify(ref totalTolerance, value);
        }

        [DataMember]
        public ImageOrientation Orientations
        {
            get => orientations;
            set => this.ChangeAndNotify(ref orientations, value);
        }

        public override string HelpContextId => "SquarePattern";

        public override string ShortStringRepresentation => $"C:{ColorTolerance} E:{ErrorTolerance} T:{TotalTolerance} O:{string.Join("/", Enumerable.Range(0, QuarterTurns.Length).Where(i => IsTried(QuarterTurns[i])).Select(i => i * 90))}";

        public override int ExpectedMaximumTotalTolerance => TotalTolerance;

        public override int GetCompareCounterMultiplicator() => QuarterTurns.Count(IsTried);

        internal bool IsTried(ImageOrientation quarterTurn) => quarterTurn == ImageOrientation.Rotate0 || (Orientations & quarterTurn) != 0;

        public void ApplyFrom(SquarePatternCompareOptions source)
        {
            ColorTolerance = source.ColorTolerance;
            ErrorTolerance = source.ErrorTolerance;
            TotalTolerance = source.TotalTolerance;
            Orientations = source.Orientations;
        }
    }
}
