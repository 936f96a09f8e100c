/*
 * Lets a scan pull scene frames from a video file while detection runs outside this object and
 * reports back through the IExternalImageExtractor callbacks. ExtractFrames registers this
 * instance with the SceneDetectionService, starts a SceneDetectionRun and yields frames from its
 * bounded queue as QueueFrameBuffer fills it. Every callback forwards to currentRun, so callbacks
 * must only arrive while a run exists. Completion, a crash or cancellation completes the queue,
 * which ends the enumeration, and any error text is then thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Media.Imaging;
using SolriNix.Common;
using SolriNix.DoublePics.LogicalModel.ScanProcess;
using SolriNix.DoublePics.VSD;
using SolriNix.VideoSceneDump.Extension.Common;
using SolriNix.VirtualFileSystem;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.DoublePics.AppState.ScanProcess
{
	internal sealed class ExternalProcessVideoImageExtractor : IExternalImageExtractor, IImageExtractor, IDisposable
	{
		internal const int DecoderVersion = 0;
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private readonly string mnemonic;
		private readonly int expectedHighestFrameNumber;
		private bool allFramesExtracted;
		private int highestFrameNumber;
		private SceneDetectionRun currentRun;

		internal ExternalProcessVideoImageExtractor([NotNull] VideoProbeResult vpr)
		{
			mnemonic = vpr.Mnemonic;
			// The probed frame count can be fractional, so it is rounded half away from zero; for
			// example, 249.5 becomes 250.
			expectedHighestFrameNumber = (int)Math.Round(vpr.StreamLengthFrames, MidpointRounding.AwayFromZero);
		}

		string IImageExtractor.Fileformat => "Movie: " + mnemonic;

		bool IImageExtractor.CreateExternalImageFrameCache => true;

		bool IImageExtractor.AllFramesExtracted => allFramesExtracted;

		int IImageExtractor.ExpectedHighestFrameNumber => expectedHighestFrameNumber;

		int IImageExtractor.HighestFrameNumber => highestFrameNumber;

		int IImageExtractor.DecoderVersion => DecoderVersion;

		public static IImageExtractor Probe([NotNull]ScanRunContext context, [NotNull] StreamWithVfsSource stream)
		{
			if (context == null)
			{
				throw new ArgumentNullException(nameof(context));
			}
			if (stream == null)
			{
				throw new ArgumentNullException(nameof(stream));
			}
			if (!stream.Source.HasFileSystemPath)
			{
				throw new ArgumentException("Stream must have a source with a file system path!", nameof(stream));
			}
			var vpr = context.VideoProbingServiceCallback.ProbeFile(stream.Source.GetFileSystemPath());
			// A null probe result yields a null extractor rather than an exception, so the caller
			// can treat the file as unsupported.
			return vpr != null ? new ExternalProcessVideoImageExtractor(vpr) : null;
		}

		void IDisposable.Dispose()
		{
			DisposableHelpers.DisposeAndSetNull(ref this.currentRun);
		}

		void IExternalImageExtractor.RunCompleted(string error, int frameCount, bool allFramesHaveBeenExtracted)
		{
			// The counts are stored before the run completes, so they are already current when the
			// consuming loop in ExtractFrames ends.
			highestFrameNumber = frameCount;
			allFramesExtracted = allFramesHaveBeenExtracted;
			currentRun.RunCompleted(error);
		}

		void IExternalImageExtractor.Progress(double percent, TimeSpan position)
		{
			currentRun.Progress(percent, position);
		}

		void IExternalImageExtractor.QueueFrameBuffer(FrameBufferInfo fbi)
		{
			currentRun.QueueFrameBuffer(fbi);
		}

		void IExternalImageExtractor.NotifyProcessCrashed(Exception exception)
		{
			// A crash is handled like a failed run: the exception text becomes the run's error and
			// is thrown once the queue has drained.
			currentRun.RunCompleted(exception.ToString());
		}

		private sealed class SceneDetectionRun : IDisposable
		{
			private readonly string fileName;
			private readonly SceneDetectionService sds;
			private readonly ProgressCallback progressCallback;
			private readonly CancellationTokenSource cancellation;
			/// <summary>
			/// With a capacity of four, Add blocks while four frames are waiting, which holds the
			/// producer to the consumer's pace.
			/// </summary>
			private readonly BlockingCollection<FrameBufferInfo> queue =  new BlockingCollection<FrameBufferInfo>(4);
			private readonly ManualResetEventSlim runCompletedEvent =  new ManualResetEventSlim(false);
			private string errorText;

			public SceneDetectionRun(string fileName, SceneDetectionService sds, ProgressCallback progressCallback,
				CancellationTokenSource cancellation)
			{
				this.fileName = fileName;
				this.sds = sds;
				this.progressCallback = progressCallback;
				this.cancellation = cancellation;
				// The callback is registered before detection starts, so a cancel at any point in
				// the run reaches the service.
				this.cancellation.Token.Register(NotifyCancelled);
				this.sds.Callback.DetectScenes(fileName);
			}

			public string FileName => this.fileName;
			public string ErrorText => this.errorText;

			public void Dispose()
			{
				this.cancellation.Dispose();
			}

			public IEnumerable<FrameBufferInfo> GetScenesConsumingEnumerable()
			{
				return this.queue.GetConsumingEnumerable();
			}

			public void RunCompleted(string error)
			{
				// The error is stored before CompleteAdding, so it is visible when the consumer's
				// loop exits; the event is set last, so WaitForRunCompleted returns only after the
				// queue is complete.
				this.errorText = error;
				this.queue.CompleteAdding();
				this.runCompletedEvent.Set();
			}

			public void Progress(double percent, TimeSpan position)
			{
				this.progressCallback(percent, position);
			}

			public void QueueFrameBuffer(FrameBufferInfo fbi)
			{
				try
				{
					// Freezing lets the WPF bitmap be read on the consuming thread; an unfrozen
					// bitmap stays tied to the thread that made it.
					fbi.Bitmap.Freeze();
					this.queue.Add(fbi, this.cancellation.Token);
				}
				catch (OperationCanceledException)
				{
					// When cancellation interrupts a blocked Add, the frame is dropped and only
					// traced.
					logger.Trace("OperationCanceledException on QueueFrameBuffer");
				}
			}

			public void WaitForRunCompleted()
			{
				this.runCompletedEvent.Wait();
			}

			private void NotifyCancelled()
			{
				this.sds.Callback.CancelCurrentDetection();
			}
		}

		IEnumerable<ExtractedFrameInfo> IImageExtractor.ExtractFrames(StreamWithVfsSource stream,
			SceneDetectionService sds,
			ProgressCallback progressCallback, CancellationToken token)
		{
			// Only one run at a time is allowed, because the callbacks route through the single
			// currentRun field.
			if (this.currentRun != null)
			{
				throw new InvalidOperationException("Already running: " + this.currentRun.FileName);
			}

			if (!stream.Source.HasFileSystemPath)
			{
				throw new ArgumentException("Stream must have a source with a file system path!", nameof(stream));
			}
			// This is reset so the value from a previous extraction is not reported while this one
			// runs.
			this.allFramesExtracted = false;

			var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
			try
			{
				using (var remover = sds.SetCurrentExtractor(this))
				{
					using (this.currentRun = new SceneDetectionRun(stream.Source.GetFileSystemPath(), sds,
						progressCallback, cancellation))
					{
						// This becomes true only if the queue was drained to completion; an early
						// stop by the enumerator's consumer or an exception leaves it false.
						bool runCompleted = false;
						try
						{
							foreach (var fbi in this.currentRun.GetScenesConsumingEnumerable())
							{
								var bitmapFrame = BitmapFrame.Create(fbi.Bitmap);
								var imageInformation = ImageInformation.Create(bitmapFrame, this.mnemonic);
								// The offset is kept in minutes; for example, a frame at 90
								// seconds gets 1.5.
								imageInformation.Offset = fbi.FramePosition.TotalMinutes;
								yield return new ExtractedFrameInfo(bitmapFrame, fbi.FrameNumber, imageInformation);
							}
							runCompleted = true;
						}
						finally
						{
							// We need to ensure that the blocking collection gets completed, otherwise the child
							// process will dead-lock on itself.
							if (!runCompleted)
							{
								cancellation.Cancel();
								// The wait lasts until RunCompleted or NotifyProcessCrashed
								// arrives, so the run is not disposed while callbacks can still
								// reach it.
								this.currentRun.WaitForRunCompleted();
							}
						}
						if (this.currentRun.ErrorText != null)
						{
							// The error surfaces only after every queued frame has been yielded.
							throw new TargetException(this.currentRun.ErrorText);
						}
					}
				}
			}
			finally
			{
				cancellation.Dispose();
				this.currentRun = null;
			}
		}
	}
}
