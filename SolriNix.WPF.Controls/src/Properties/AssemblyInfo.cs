/*
 * Tells WPF that this assembly's default control styles are in themes/generic.xaml, and lets the
 * tests reach the internal view models.
 */
using System.Runtime.CompilerServices;
using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: InternalsVisibleTo("SolriNix.Tests")]
