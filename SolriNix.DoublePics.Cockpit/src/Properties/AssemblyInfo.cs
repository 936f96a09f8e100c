/*
 * Assembly attributes: the tests may use the internal members (CockpitLicense's edition source).
 * Product, version and copyright come from VersionHolder; the About window and the bug reports
 * read them from the program's file version information.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using SolriNix.DoublePics.Cockpit;

[assembly: InternalsVisibleTo("SolriNix.Tests")]
[assembly: AssemblyTitle(VersionHolder.CombinedSuiteAndAppName)]
[assembly: AssemblyProduct(VersionHolder.SuiteName)]
[assembly: AssemblyCompany(VersionHolder.CompanyName)]
[assembly: AssemblyCopyright(VersionHolder.CopyrightString)]
[assembly: AssemblyVersion(VersionHolder.AssemblyFileVersion)]
[assembly: AssemblyFileVersion(VersionHolder.AssemblyFileVersion)]
[assembly: AssemblyInformationalVersion(VersionHolder.InformationalVersion)]
