/*
 * Bit flags that record where an image probe's data came from and whether frame decoding is
 * running. They use only the top bits, 27 to 31, of an int.
 */
using System;


namespace SolriNix.DoublePics.StoreModel
{
    /// <summary>
    /// 1 &lt;&lt; 31 is the int sign bit, so FrameDecodingInProgress, and any value that contains
    /// it such as All, is negative.
    /// </summary>
    [Flags]
    public enum DecoderFlags
    {
        /// <summary>For nothing</summary>
        None = 0,

        /// <summary>For frame decoding in progress (just a flag value, not mapped to DB column!)</summary>
        FrameDecodingInProgress = 1 << 31,

        #region Herkunft der Probe-Daten

        /// <summary>Bit indicating that image probe has been created using data from ImageDecoder</summary>
        AllFramesDecoded = 1 << 30,

        /// <summary>Bit indicating that the used image data has been probed by our logic</summary>
        ProbedImage = 1 << 29,

        /// <summary>Bit indicating that image probe has been created using data from movie decoder</summary>
        ProbedMovie = 1 << 28,

        /// <summary>Is used for ExportImport user only: If set, probe has been updated with server (Uri probe) data</summary>
        HasServerSearchResult = 1 << 27,

        /// <summary>Flags for both probers</summary>
        AllProbes = ProbedImage | ProbedMovie,

        #endregion

        /// <summary>
        /// The union of every named bit. AllProbes adds nothing here because its bits are already
        /// included.
        /// </summary>
        All = FrameDecodingInProgress | AllFramesDecoded | ProbedImage | ProbedMovie | HasServerSearchResult,

        // names the callers use
        ExistingFramesValid = AllFramesDecoded,
        ProbingMask = AllProbes,
        MayContainImage = ProbedImage,
        MayContainMultipleFrames = ProbedMovie,
        GDIPlus = ProbedImage,
        FFmpeg = ProbedMovie,
        MovieFrame = ProbedMovie,
        HighQualityProblem = HasServerSearchResult
    }
}
