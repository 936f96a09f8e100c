/*
 * The nullable position lets extractors report a percentage alone.
 */
using System;

namespace SolriNix.DoublePics.AppState.ScanProcess
{
   internal delegate void ProgressCallback( double progressPercent, TimeSpan? position );
}
