/*
 * Lets the tests reach the scan's internal classes, such as the run context that starts the video
 * helper processes.
 */
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("SolriNix.Tests")]
