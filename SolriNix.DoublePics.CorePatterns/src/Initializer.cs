/*
 * Makes the patterns of this library known to pattern collections, and gives a new collection its
 * factory patterns: the square pattern SQ24 and the pixel MD5.
 */
using System;
using SolriNix.DoublePics.Core;

namespace SolriNix.DoublePics.CorePatterns
{
    [CLSCompliant(false)]
    public static class Initializer
    {
        public static void InitializePlugins()
        {
            PatternCollection.InitializePatternFactory(typeof(Initializer).Assembly);
        }

        public static void AddFactoryDefaultPatterns(PatternCollection collection)
        {
            collection.AddNewPattern(new SquarePatternCreationOptions()).Description = "SQ24";
            collection.AddNewPattern(new Md5PatternCreationOptions()).Description = "Pixel-MD5";
        }
    }
}
