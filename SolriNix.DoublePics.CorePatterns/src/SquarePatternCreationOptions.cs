/*
 * The definition of a square pattern as a pattern collection stores it: the picture is cut into
 * Size x Size squares. The default is the factory pattern "SQ24" of 24 x 24 squares.
 */
using System;
using System.Runtime.Serialization;
using SolriNix.DoublePics.Core;

namespace SolriNix.DoublePics.CorePatterns
{
    [DataContract(Namespace = "http://schemas.solrinix.de/doublepics")]
    [CLSCompliant(false)]
    public sealed class SquarePatternCreationOptions : PatternHandlerCreatorFromOptions<SquarePatternCreationOptions, SquarePattern>
    {
        public SquarePatternCreationOptions()
        {
            Size = 24;
        }

        [DataMember]
        public int Size { get; private set; }

        public override string GetFullOptionsPrefix() => "SQ" + Size;

        public override bool Equals(SquarePatternCreationOptions other) => other.Size == Size;

        public override SquarePattern CreatePatternHandler(FileCreator fileCreator) => new SquarePattern(this, fileCreator);
    }
}
