/*
 * How a pattern handler gets its data files: the collection names each file after its base path,
 * the pattern prefix and the given suffix, and opens it.
 */
using System.IO;

namespace SolriNix.DoublePics.Core
{
    public delegate FileStream FileCreator(string suffix);
}
