/*
 * Assembly attributes: the tests may use the internal members (CockpitLicense's edition source).
 */
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("SolriNix.Tests")]
