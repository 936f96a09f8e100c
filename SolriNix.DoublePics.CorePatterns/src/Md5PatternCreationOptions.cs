/*
 * The definition of the pixel MD5 pattern as a pattern collection stores it; it has no settings,
 * so a collection holds at most one.
 */
using System;
using System.Runtime.Serialization;
using SolriNix.DoublePics.Core;

namespace SolriNix.DoublePics.CorePatterns
{
    [DataContract(Namespace = "http://schemas.solrinix.de/doublepics")]
    [CLSCompliant(false)]
    public sealed class Md5PatternCreationOptions : PatternHandlerCreatorFromOptions<Md5PatternCreationOptions, Md5Pattern>
    {
        public override string GetFullOptionsPrefix() => "MD5";

        public override bool Equals(Md5PatternCreationOptions other) => true;

        public override Md5Pattern CreatePatternHandler(FileCreator fileCreator) => new Md5Pattern(fileCreator);
    }
}
