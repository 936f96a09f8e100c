/*
 * Lets the tests build a folder's bulk of delayed changes directly: the scan's folder class
 * resolves its folder through MediaManager, whose drive tracking (WMI) does not run under Mono.
 */
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("SolriNix.Tests")]
