/*
 * Adds the callbacks an external run reports back: completion with error and counts, progress,
 * queued frame buffers and crashes.
 */
using System;
using SolriNix.VideoSceneDump.Extension.Common;

namespace SolriNix.DoublePics.AppState.ScanProcess
{
   internal interface IExternalImageExtractor : IImageExtractor
   {
      void RunCompleted( string error, int frameCount, bool allFramesExtracted );

      void Progress( double percent, TimeSpan position );

      void QueueFrameBuffer( FrameBufferInfo fbi );

      void NotifyProcessCrashed( Exception exception );
   }
}
