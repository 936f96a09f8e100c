/*
 * Contract for pulling frames from a media stream. It reports the file format, frame counters, the
 * decoder version and whether all frames were extracted. It yields a sequence of
 * ExtractedFrameInfo while reporting progress and honoring a cancellation token.
 */
using System.Collections.Generic;
using SolriNix.VideoSceneDump.Extension.Common;
using SolriNix.VirtualFileSystem;

namespace SolriNix.DoublePics.AppState.ScanProcess
{
   internal interface IImageExtractor
   {
      string Fileformat { get; }

      bool CreateExternalImageFrameCache { get; }
      bool AllFramesExtracted { get; }
      /// <summary>
      /// The expected and actual highest frame numbers are reported separately.
      /// </summary>
      int ExpectedHighestFrameNumber { get; }
      int HighestFrameNumber { get; }
      int DecoderVersion {get;}

      /// <param name="progressCallback">
      ///    A Delegate which avoids dependence on the UI-Framework to communicate with it. The first
      ///    parameter is a double from 0-100 which describes the progress in percent, the second describes the time span
      ///    of the current position if available.
      /// </param>
      IEnumerable<ExtractedFrameInfo> ExtractFrames( StreamWithVfsSource stream,
         SceneDetectionService sds,
         ProgressCallback progressCallback,
         System.Threading.CancellationToken cancellationToken );
   }
}
