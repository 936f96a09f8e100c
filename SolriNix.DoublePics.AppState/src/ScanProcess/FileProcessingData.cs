/*
 * Holds the per-file state of one scan item: the opened stream, the probed frame extractor,
 * computed hashes and any error met along the way. The stream is opened lazily and at most once,
 * and ProbeImage, ComputeHashes and FileSize all read through it. Locking on the VFS file object
 * guards the stream, the cancellation flag and the running token source, so a cancel request from
 * another thread can reach an ongoing hash run. Setting File increments the folder's usage count
 * for that file and Dispose decrements it, so every instance must be disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using SolriNix.Common;
using SolriNix.Common.Hashing;
using SolriNix.DoublePics.Core.Hashing;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.LogicalModel.ScanProcess;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools;
using SolriNix.VirtualFileSystem;
using NLog;

namespace SolriNix.DoublePics.AppState.ScanProcess {
	
	internal sealed partial class FileProcessingData : FileProcessingProgressInfo, IDisposable {
		internal const int ImageDecoderVersion = ImageFileImageExtractor.DecoderVersion;
		internal const int MovieDecoderVersion = 0;
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		private static readonly ThreadLocal<Random> random = new ThreadLocal<Random>(CreateRandom);

		private readonly IVfsFile streamSource;
		[JetBrains.Annotations.CanBeNull]
		private StreamWithVfsSource stream;
		private bool triedCreateStream;
		private byte[] computedMd5;
		private ScanFileStatistics file;
		private byte[] indexMd5;

		private IImageExtractor extractor;
		private bool cancellationRequested;
		private CancellationTokenSource currentLocalCancellationTokenSource;

		public FileProcessingData(IVfsFile streamSource, FolderStatistics folderStat) {
			this.streamSource = streamSource;
			Folder = folderStat;
		}

		public override string ShortName => this.streamSource.Name;
		public override string LongName => this.streamSource.ToString();

		/// <summary>
		/// For reparse points the stream is opened to get the real length. Otherwise an already
		/// open stream's length is used, then the file's size, and -1 when the file does not exist.
		/// </summary>
		public override long FileSize {
			get {
				lock (this.streamSource) {
					if (this.streamSource.IsReparsePoint) {
						TryCreateStream();
					}
					return (this.stream != null) && this.stream.CanRead ? this.stream.Length
						   : this.streamSource.Exists ? this.streamSource.Size : -1;
				}
			}
		}

		public override bool CanCancelImageExtractor => Extractor != null && Extractor.ExpectedHighestFrameNumber > 0;

		[JetBrains.Annotations.CanBeNullAttribute]
		public StreamWithVfsSource Stream {
			[DebuggerStepThrough]
			get {
				TryCreateStream();
				return this.stream;
			}
		}

		public ScanFileStatistics File {
			get => this.file;
			internal set {
				this.file = value;
				if (value != null) {
					Folder.NotifyFileUsage(value, UsageChange.Increment);
				}
			}
		}

		public FolderStatistics Folder { get; }
		public IImageExtractor Extractor { get => this.extractor; private set => this.extractor = value; }
		public int ForcedMovieFrameIndex { get; internal set; }
		public string ExternalRelativePath { get; set; }
		public Tuple<Exception, ScanErrorSource> ImageProbeException { get; private set; }
		public IHashStorageFile HashStorageFile { get; private set; }

		/// <summary>
		/// Sets the flag and cancels any hash run in progress under the same lock that
		/// ComputeHashes uses to check the flag, so a request either stops the run before it starts
		/// or cancels its linked token.
		/// </summary>
		public override bool TriggerCancelRequest {
			get {
				lock (this.streamSource) {
					return this.cancellationRequested;
				}
			}
			set {
				lock (this.streamSource) {
					this.cancellationRequested = value;
					if (this.currentLocalCancellationTokenSource != null) {
						this.currentLocalCancellationTokenSource.Cancel();
					}
				}
				this.OnPropertyChanged(fpd => fpd.TriggerCancelRequest);
			}
		}

		/// <summary>
		/// Drops the usage count added by the File setter; setting File to null afterwards does not
		/// increment it again.
		/// </summary>
		void IDisposable.Dispose() {
			lock (this.streamSource) {
				this.stream?.Dispose();
			}
			DisposableHelpers.DisposeIfDisposableAndSetNull(ref this.extractor);
			if (File != null) {
				Folder.NotifyFileUsage(File, UsageChange.Decrement);
				File = null;
			}
		}

		public bool FileCharacteristicsMatch(IVfsFile fileInfo) {
			// For the file this instance wraps, the size comes from FileSize, which may open the
			// stream; for any other file it is the file's size, or 0 if it is missing.
			var size = ReferenceEquals(fileInfo, this.streamSource) ? FileSize : fileInfo.Exists ? fileInfo.Size : 0;
			var file = File;
			lock (file) {
				return file.FileCharacteristicsMatch(fileInfo, size);
			}
		}

		/// <summary>
		/// Records in probes which decoders were tried. A failure to open the stream, already
		/// stored in ImageProbeException, leaves no extractor. An empty stream gets no extractor
		/// and the format "DATA".
		/// </summary>
		public void ProbeImage(ScanItem scanItem, out DecoderFlags probes) {
			probes = DecoderFlags.None;
			try {
				var stream = Stream;
				if (ImageProbeException != null) {
					Extractor = null;
					return;
				}
				Extractor = stream.Length > 0 ? ImageFileImageExtractor.Probe(stream) : null;
				probes |= DecoderFlags.GDIPlus;
				// The video extractor is tried only when no image decoder matched, internal movie
				// detection is on, the file has a real file-system path and is not empty.
				if (Extractor == null && scanItem.MovieDetection == MovieDetectionMode.Internal && stream.Source.HasFileSystemPath && stream.Length > 0) {
					Extractor = ExternalProcessVideoImageExtractor.Probe(Folder.ScanRunContext, stream);
					probes |= DecoderFlags.FFmpeg;
				}
				this.Fileformat = Extractor != null ? Extractor.Fileformat : "DATA";
				ImageProbeException = null;
			}
			catch (Exception ex) {
				logger.Info(ex, "image load problem ({0}) for {1}", ex.Message, File.Name);
				ImageProbeException = Tuple.Create(ex, ScanErrorSource.ReadImage);
			}
		}

		/// <summary>
		/// Returns null when there is no stream, cancellation was requested before the run, or
		/// hashing failed; a successful MD5 is cached in computedMd5 and later calls return it
		/// without reading.
		/// </summary>
		public byte[] ComputeHashes(CancellationToken cancellationToken) {
			if (this.computedMd5 != null) {
				return this.computedMd5;
			}
			if (Stream == null) {
				return null;
			}
			var streamPosition = Stream.Position;
			try {
				lock (this.streamSource) {
					if (this.cancellationRequested) {
						return null;
					}
					this.currentLocalCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
				}
				var cts = this.currentLocalCancellationTokenSource;
				Progress = 0;
				Stream.Position = 0;

				// For a forced movie frame only an MD5 of the whole stream is computed; it is not
				// cached and the folder's hashes are not updated.
				if (ForcedMovieFrameIndex > 0) {
				    using (var md5 = MD5.Create()) {
				        this.indexMd5 = md5.ComputeHash(Stream);
				    }
				    return this.indexMd5;
				}
				// One storage per configured hash source, all filled in a single pass over the
				// stream with progress reported as bytes read divided by length.
				var hashTools = Folder.ScanRunContext.HashSources.ToDictionary(t => t.Item1, t => new HashValueStorage(t.Item2));

				Stream.Position = 0;
				// Logs files above 50,000,000 bytes; for example, 104,857,600 bytes is logged as
				// 100 MiB.
				if (Stream.Length > 50000000) {
					logger.Trace("calculating hashes for large ({0} MiB) file: {1}", Stream.Length / 1048576.0, Stream.Source);
				}
				var hashJobs = new List<HashJob>(hashTools.Count);
				foreach (var t in hashTools.Values) {
					hashJobs.Add(t.CreateHashJob());
				}
				HashTools.ComputeHash(hashJobs, Stream, cts.Token, pos => Progress = (double)pos/Stream.Length);
				
				Folder.SetFileHashes(File, hashTools);

				var appState = Folder.ScanRunContext.AppState;
				// Backup needs a hash-tree storage, the folder's backup setting and a computed
				// hash for the storage's own hash source.
				if (appState.HashTreeStorage != null && Folder.ScanItem.BackupToHashTreeStorage) {
					var storeHashTreeHash = hashTools[appState.HashTreeStorageHashSource.HashSource];
					if (storeHashTreeHash.CurrentHash != null) {
						var sw = Stopwatch.StartNew();
						var hash = storeHashTreeHash.CurrentHash;
                        HashStorageFile = appState.HashTreeStorage.IntegrateAndReturnStorageLocation(Stream, false, ref hash);
						logger.Debug("HTS [{0:n1}ms]: {1} <- {2}", sw.Elapsed.TotalMilliseconds, HashStorageFile.Base54Name, Stream.Source);
					}
				}

				var storeMd5 = hashTools[appState.Md5HashSource.HashSource];
				return this.computedMd5 = storeMd5.CurrentHash;
			}
			catch (Exception ex) {
				logger.Error(ex, "calculating hash failed: {0}", Stream.Source);
				ImageProbeException = Tuple.Create(ex, ScanErrorSource.ComputeHash);
				DisposableHelpers.DisposeIfDisposableAndSetNull(ref this.extractor);
				return null;
			}
			finally {
				lock (this.streamSource) {
					DisposableHelpers.DisposeAndSetNull(ref this.currentLocalCancellationTokenSource);
				}
				Stream.Position = streamPosition;
				Progress = null;
			}
		}

		/// <summary>
		/// A run is needed when the MD5 or any active hash is missing. With backup enabled it is
		/// also needed when the hash-tree hash is missing, or when the storage exists but holds no
		/// file for that hash.
		/// </summary>
		public bool GetNeedsHashRun() {
			if (this.ForcedMovieFrameIndex > 0) {
                return false;
            }

            var result = File.Md5 == null || !Folder.HasAllActiveHashes(File);
			if (result || !Folder.ScanItem.BackupToHashTreeStorage) {
				return result;
			}
			if (File.HashTreeHash == null) {
				return true;
			}
			var hashTreeStorage = Folder.ScanRunContext.AppState.HashTreeStorage;
			if (hashTreeStorage != null) {
				result = hashTreeStorage.GetStorageFile(File.HashTreeHash) == null;
			}
			return result;
		}

		/// <summary>
		/// Seeds the cache with the stored MD5 so ComputeHashes returns it without reading the
		/// file.
		/// </summary>
		internal void PreventMd5Recalculation() => this.computedMd5 = File.Md5;

		internal void SetFailed([JetBrains.Annotations.NotNullAttribute] Tuple<Exception, ScanErrorSource> error) {
			if (error == null) {
				throw new ArgumentNullException(nameof(error));
			}
			if (error.Item1 == null) {
				throw new ArgumentNullException("error.Item1");
			}
			Folder.SetScanStatus(File, DecoderFlags.None, error);
		}

		/// <summary>
		/// The open is tried only once: the flag is set in finally, so a failed open is not retried
		/// and its error stays recorded as an open-file error.
		/// </summary>
		private void TryCreateStream() {
			lock (this.streamSource) {
				if (this.triedCreateStream) {
					return;
				}
				try {
					this.stream = this.streamSource.OpenRead(FileShare.Read, false);
				}
				catch (Exception ex) {
					logger.Warn(ex, "file '{0}' in '{1}' failed to open.", this.streamSource.Name, TryGetDirectoryName());
					this.ImageProbeException = Tuple.Create(ex, ScanErrorSource.OpenFile);
				}
				finally {
					this.triedCreateStream = true;
				}
			}
		}

		/// <summary>
		/// Serializes creation and waits 100 ms so that instances created on different threads are
		/// not built at the same moment.
		/// </summary>
		private static Random CreateRandom() {
			lock (random) {
				Thread.Sleep(100);
				return new Random();
			}
		}

		/// <summary>
		/// Overwrites any existing file and copies from the memory stream's current position, so
		/// the caller must position it first.
		/// </summary>
		private static void WriteExernalFrame(MemoryStream frameStream, FileInfo targetFi) {
			var directory = targetFi.Directory;
			Debug.Assert(directory !=  null);
			if (!directory.Exists) {
                directory.Create();
			}
			using (var fs = targetFi.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.Read)) {
				frameStream.CopyTo(fs);
			}
		}

		/// <summary>
		/// Returns "*" when the frame is stored or already present. A hash-storage preview slot
		/// takes priority; otherwise the frame goes to a ".wdp" file named from the MD5. Exceptions
		/// are turned into null only once that file name is known; earlier ones reach the caller.
		/// </summary>
		private string TryStoreExternalFrame(MemoryStream frameStream, int index, byte[] md5) {
			FileInfo targetFi = null;
			try {
				var hashStorageFile = HashStorageFile;
				var imageFile = hashStorageFile?.GetPreviewImageFile(index);
				if (imageFile != null) {
					if (!imageFile.Exists) {
						hashStorageFile.InsertPreviewImageFile(frameStream, index);
					}
					return "*";
				}
				
				targetFi = new FileInfo(Folder.ScanRunContext.AppState.PatternCollection.GetMd5StoreFileName(md5, ".wdp"));
				if (!targetFi.Exists) {
					WriteExernalFrame(frameStream, targetFi);
				}
				else if (targetFi.Length != frameStream.Length) {
					logger.Error("MD5-collision with different filesize ({0}:{1}) but same hash '{2}'!", frameStream.Length, targetFi.Length, md5.ToHexString());
				}
				return "*";
			}
			catch (Exception ex) when (targetFi != null) {
				logger.Warn(ex, "Could not create external frame '{0}': {1}", targetFi, ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Used only to build log text, so any exception becomes a descriptive string instead of
		/// being thrown.
		/// </summary>
		private string TryGetDirectoryName() {
			try {
				return this.streamSource.ParentFolder.Name;
			}
			catch (Exception ex) {
				// ReSharper disable once UseStringInterpolation
				return $"[EX({ex.GetType().FullName}): {ex.Message}]";
			}
		}
	}
}
