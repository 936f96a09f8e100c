/*
 * Reads a stream once and computes several hashes of it in parallel. Each job gets its own task
 * and a bounded queue, and every chunk read is added to all of the queues. A linked cancellation
 * source lets either the caller's token or a failure inside this method stop all tasks. On success
 * each job's writer receives its hash. On cancellation no writer is called and the method returns
 * without throwing. The original position of a seekable stream is always restored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace SolriNix.Common.Hashing
{
	public static class HashTools
	{
		private const int BufferSize = 512 * 1024;

		public static void ComputeHash(IList<HashJob> jobs, Stream input, CancellationToken cancellationToken, Action<long> progressCallback = null)
		{
			using (var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
			{
				var localCancellationToken = cancellationSource.Token;
				
				var queues = new BlockingCollection<Chunk>[jobs.Count];
				var threads = new Task[jobs.Count];

				// Only seekable streams report positions, so only they drive progress reporting
				// and get their position restored.
				long? origInputPos = input.CanSeek 
					? (long?)input.Position 
					: null; 

				try
				{
					for (int jobIdx = 0; jobIdx < jobs.Count; jobIdx++)
					{
						// A capacity of 2 keeps the reader at most two chunks ahead of the slowest
						// job, which bounds memory to a few buffers per job.
						var queue = queues[jobIdx] = new BlockingCollection<Chunk>(2);
						var job = jobs[jobIdx];
						threads[jobIdx] = Task.Factory.StartNew(() =>
						{
							try
							{
							using (var hash = job.Generator.InitializeStreamTransform())
							{
								try
								{
									// Progress is reported once per job for each chunk, from
									// worker tasks, so with three jobs the callback runs three
									// times per chunk, possibly at the same time.
									foreach (var chunk in queue.GetConsumingEnumerable(localCancellationToken))
									{
										if (progressCallback != null && chunk.Position.HasValue)
											progressCallback(chunk.Position.Value);

										hash.StreamTransformBlock(chunk.Buffer, chunk.Length);
									}
								}
								catch (OperationCanceledException)
								{}

								// A cancelled job skips the writer, so partial hashes are never
								// reported.
								if (localCancellationToken.IsCancellationRequested)
									return; // jump out
								job.Writer(hash.GetStreamResultHash());
							}
							}
							catch (Exception)
							{
								// A failed job cancels the others and unblocks the reader.
								cancellationSource.Cancel();
								throw;
							}
						});
					}

					int read;
					long readSum = 0;

					do
					{
						// Reaching this check means the caller's token or a failed queue add was
						// cancelled. The method waits for the tasks and returns normally.
						if (localCancellationToken.IsCancellationRequested)
						{
							// read interrupt
							var fs = input as FileStream;
							logger.Warn("cancel " + (fs != null ? fs.Name : input.ToString()) + " after " + readSum);
							Task.WaitAll(threads);
							return; // jump out
						}
						
						// Every chunk gets its own buffer because several tasks read it
						// concurrently; reusing one buffer would overwrite data still being
						// hashed.
						var buffer = new byte[BufferSize];
						readSum += read = input.Read(buffer, 0, BufferSize);
						// Position is taken after the read, so it is the number of bytes consumed
						// so far. For example, the first full chunk from position 0 reports
						// 524288.
						var chunk = new Chunk(buffer, read, input.CanSeek 
							? (long?)input.Position 
							: null);

						try
						{
							foreach (var queue in queues)
								queue.Add(chunk, localCancellationToken);
						}
						catch (OperationCanceledException)
						{}
					} 
					while (read == BufferSize);

					// Completing the queues lets each consuming loop finish, so the tasks can
					// produce their results.
					foreach (var queue in queues)
						queue.CompleteAdding();

					Task.WaitAll(threads);
				}
				catch (Exception ex)
				{
					logger.Debug(ex, "cancelling threads...");
					// Any failure, including a task fault surfaced by WaitAll, cancels the
					// remaining tasks before the exception is rethrown.
					cancellationSource.Cancel();
					Task.WaitAll(threads);
					logger.Debug(ex, "... threads cancelled");
					throw;
				}
				finally
				{
					if (origInputPos.HasValue)
						input.Position = origInputPos.Value;  // reset stream pos
				}
			}
		}

		#region Nested types

		/// <summary>
		/// One read's data, shared read-only by all job queues. Length marks the valid bytes in
		/// Buffer, and Position is the stream position after the read, or null.
		/// </summary>
		private sealed class Chunk
		{
			public Chunk(byte[] buffer, int length, long? position)
			{
				this.buffer = buffer;
				this.length = length;
				this.position = position;
			}

			public long? Position
			{
				get { return position; }
			}

			public int Length
			{
				get { return length; }
			}

			public byte[] Buffer
			{
				get { return buffer; }
			}

			private readonly byte[] buffer;
			private readonly int length;
			private readonly long? position;
		}

		#endregion

		#region Logger

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		#endregion
	}
}
