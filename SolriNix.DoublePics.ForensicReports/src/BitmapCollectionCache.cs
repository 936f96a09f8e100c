/*
 * Stores many encoded images back to back in one temporary file and hands out lazy bitmaps that
 * decode from a read-only memory-mapped view of it. Calls must come in order: every Append first,
 * then FinishedAppendingPrepareForBitmapCreation once, and only then any Bitmap read. Dispose
 * releases bitmaps and views, then the mapping and the file stream, then deletes the file.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.IO.MemoryMappedFiles;
using SolriNix.Common;
using SolriNix.DoublePics.CS;

namespace SolriNix.DoublePics.ForensicReports
{
	public sealed class BitmapCollectionCache : IDisposable
	{
		private readonly FileInfo fi = new FileInfo(Path.GetTempFileName());
		private readonly ConcurrentStack<BitmapCreator> disposables = new ConcurrentStack<BitmapCreator>();
		private FileStream stream;
		private MemoryMappedFile mmf;

		public BitmapCollectionCache()
		{
			stream = fi.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
		}

		public ILazyLoadedBitmap Append(MemoryStream data)
		{
			long offset;

			// The lock serialises concurrent appends so each copy lands at its own offset; appends
			// of 100 and 50 bytes get offsets 0 and 100.
			lock (stream)
			{
				if (mmf != null)
				{
					throw new InvalidOperationException(
						"Cannot append after FinishedAppendingPrepareForBitmapCreation has been called!"
					);
				}

				offset = stream.Position;
				data.Position = 0;

				data.CopyTo(stream);
			}

			var creator = new BitmapCreator(this, offset, data.Length);

			disposables.Push(creator);

			return creator;
		}

		public void FinishedAppendingPrepareForBitmapCreation()
		{
			lock (stream)
			{
				if (stream.Length > 0)
				{
					// With nothing appended the file is empty and no mapping is made; leaveOpen
					// keeps the file stream open for Dispose to close.
					mmf = MemoryMappedFile.CreateFromFile(stream, null, 0, MemoryMappedFileAccess.Read, null, HandleInheritability.None, true);
				}
			}
		}

		public void Dispose()
		{
			if (!fi.Exists)
			{
				return;
			}

			foreach (var creator in disposables)
			{
				creator.Dispose();
			}

			disposables.Clear();

			DisposableHelpers.DisposeAndSetNull(ref mmf);

			DisposableHelpers.DisposeAndSetNull(ref stream);

			fi.Delete();
		}

		private sealed class BitmapCreator : ILazyLoadedBitmap, IDisposable
		{
			private readonly long offset;
			private readonly long size;
			private BitmapCollectionCache cache;
			private MemoryMappedViewStream stream;
			private Bitmap bitmap;

			public BitmapCreator(BitmapCollectionCache cache, long offset, long size)
			{
				this.cache = cache;
				this.offset = offset;
				this.size = size;
			}

			public Bitmap Bitmap => bitmap ?? (bitmap = CreateBitmap());

			public void Dispose()
			{
				DisposableHelpers.DisposeAndSetNull(ref bitmap);

				DisposableHelpers.DisposeAndSetNull(ref stream);

				cache = null;
			}

			private Bitmap CreateBitmap()
			{
				if (cache.mmf == null)
				{
					throw new InvalidOperationException(
						"Can only create BitMaps after FinishedAppendingPrepareForBitmapCreation has been called!"
					);
				}

				// The view stream is kept in a field because GDI+ reads a bitmap's source stream
				// for the bitmap's whole lifetime.
				stream = cache.mmf.CreateViewStream(offset, size, MemoryMappedFileAccess.Read);

				return new Bitmap(stream);
			}
		}
	}
}
