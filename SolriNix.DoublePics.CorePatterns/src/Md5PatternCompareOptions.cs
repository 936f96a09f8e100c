/*
 * The options of the pixel MD5 comparison, which has nothing to tune: two slots match when their
 * MD5 is the same. Equal pixels are the same in every group, so a picture lands in one group only.
 */
using System.Runtime.Serialization;
using SolriNix.DoublePics.Core;

namespace SolriNix.DoublePics.CorePatterns
{
    [DataContract(Namespace = "http://schemas.solrinix.de/doublepics")]
    public sealed class Md5PatternCompareOptions : CompareOptionsBase, IApplyDataMemberValues<Md5PatternCompareOptions>
    {
        public override string HelpContextId => "Md5Pattern";

        public override string ShortStringRepresentation => "-";

        public override int ExpectedMaximumTotalTolerance => 1;

        public override bool ImagesCanOccurInMultipleGroups => false;

        public override int GetCompareCounterMultiplicator() => 1;

        public void ApplyFrom(Md5PatternCompareOptions source)
        {
        }
    }
}
