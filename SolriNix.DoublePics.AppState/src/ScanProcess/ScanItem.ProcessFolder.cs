/*
 * Lists one folder's files for the scan. Each file is found or created in the folder's file
 * statistics (a new file is skipped when IgnoreNewFiles is set) and checked against the reanalyze
 * mode: unchanged files (same size and dates) are skipped unless the mode asks for them or a hash
 * is missing. Changed files lose their frames. The file is then probed and hashed on the spot;
 * files with a frame extractor are handed back to be queued for the workers, the others are done
 * here. In RegEx movie mode the frame files in the movie frame subfolder whose names match
 * MovieFramesRegex are added as frames of the movie named by their root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolriNix.Common;
using SolriNix.DoublePics.LogicalModel.ScanProcess;
using SolriNix.VirtualFileSystem;

namespace SolriNix.DoublePics.AppState.ScanProcess
{
    public partial class ScanItem
    {
        private IEnumerable<FileProcessingData> ProcessFolder(ScanRunContext scanRunContext, VfsFolderWrapper dirWrapper, FolderStatistics folder)
        {
            var dir = dirWrapper.DataObj;
            foreach (var fileInfo in TryEnumerateFiles(dir))
            {
                if (this.localCancellationSource.IsCancellationRequested)
                    yield break;
                folder.IncTotalFiles();
                var ipd = PrepareFile(folder, fileInfo);
                if (ipd != null)
                    yield return ipd;
            }

            if (MovieDetection != MovieDetectionMode.RegEx)
                yield break;

            var regex = new Regex(string.IsNullOrWhiteSpace(MovieFramesRegex) ? DefaultMovieFramesRegex : MovieFramesRegex, RegexOptions.IgnoreCase);
            var subDirName = string.IsNullOrWhiteSpace(MovieFramesSubDir) ? DefaultMovieFramesSubDir : MovieFramesSubDir;
            var frameDir = dir.EnumerateFolders().FirstOrDefault(di => di.Name.Equals(subDirName, StringComparison.OrdinalIgnoreCase));
            if (frameDir == null)
                yield break;
            foreach (var frameFile in TryEnumerateFiles(frameDir))
            {
                if (this.localCancellationSource.IsCancellationRequested)
                    yield break;
                var match = regex.Match(System.IO.Path.GetFileNameWithoutExtension(frameFile.Name));
                if (!match.Success)
                    continue;
                var ipd = PrepareMovieFrame(folder, frameFile, match, subDirName);
                if (ipd != null)
                    yield return ipd;
            }
        }

        /// <summary>
        /// Null when the file needs nothing or was handled completely here.
        /// </summary>
        private FileProcessingData PrepareFile(FolderStatistics folder, IVfsFile fileInfo)
        {
            var ipd = folder.CreateImageProcessData(fileInfo);
            ipd.File = folder.GetOrCreateFile(fileInfo.Name, fileInfo, ipd, false, IgnoreNewFiles, out bool existed);
            if (ipd.File == null)
            {
                // a new file while new files are ignored
                DisposableHelpers.DisposeAndSetNull(ref ipd);
                folder.IncSkippedUnchanged();
                return null;
            }

            bool changed = existed && !ipd.FileCharacteristicsMatch(fileInfo);
            bool hasFrames = ipd.File.IndexInfo != null && ipd.File.IndexInfo.Count > 0;
            bool reanalyze;
            switch (ReanalyzeMode)
            {
                case ReanalyzeMode.IgnoreChanges:
                    reanalyze = !existed;
                    break;
                case ReanalyzeMode.ChangedFiles:
                    reanalyze = !existed || changed;
                    break;
                case ReanalyzeMode.DataFiles:
                    reanalyze = !existed || changed || !hasFrames;
                    break;
                case ReanalyzeMode.ImageFiles:
                    reanalyze = !existed || changed || hasFrames;
                    break;
                default:
                    reanalyze = true;
                    break;
            }
            bool needsHashRun = ipd.GetNeedsHashRun();
            if (!reanalyze && !needsHashRun)
            {
                DisposableHelpers.DisposeAndSetNull(ref ipd);
                folder.IncSkippedUnchanged();
                return null;
            }

            if (changed)
            {
                folder.SetFileCharacteristics(ipd.File, fileInfo, ipd.FileSize);
                folder.FileInvalidateExistingFrames(ipd.File);
            }
            else if (!needsHashRun)
            {
                ipd.PreventMd5Recalculation();
            }

            return ProbeOrFinish(folder, ipd);
        }

        /// <summary>
        /// The frame file becomes a frame of the movie file named by the regex's root group, at
        /// the frame number of its frame group.
        /// </summary>
        private FileProcessingData PrepareMovieFrame(FolderStatistics folder, IVfsFile frameFile, Match match, string subDirName)
        {
            var movie = folder.GetOrCreateFile(match.Groups["root"].Value, frameFile, null, true, IgnoreNewFiles, out _);
            if (movie == null)
                return null;
            var ipd = folder.CreateImageProcessData(frameFile);
            ipd.File = movie;
            ipd.ForcedMovieFrameIndex = int.Parse(match.Groups["frame"].Value);
            ipd.ExternalRelativePath = subDirName + System.IO.Path.DirectorySeparatorChar + frameFile.Name;
            return ProbeOrFinish(folder, ipd);
        }

        private FileProcessingData ProbeOrFinish(FolderStatistics folder, FileProcessingData ipd)
        {
            var file = ipd.File;
            var problem = ProbeAndHash(folder, ref ipd, out bool cancelled);
            if (cancelled && ipd == null)
            {
                folder.IncProcessingCancelled();
                return null;
            }
            if (problem.HasValue)
                folder.SetProbeProblem(file, problem.Value);
            return ipd;
        }
    }
}
