/*
 * One video frame as the helper left it in the shared buffer: 32 bits per pixel, BGR, rows of
 * width * 4 bytes, with its number and position in the video and an optional transform (rotation)
 * to apply. The buffer is only valid until the helper is told that it has been read, so
 * EnsureBitmapCached copies it into a bitmap before that.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolriNix.VideoSceneDump.Extension.Common
{
	public sealed class FrameBufferInfo
	{
		private readonly IntPtr buffer;
		private readonly int bufferSize;
		private readonly int width;
		private readonly int height;
		private readonly MatrixTransform transform;
		private BitmapSource bitmap;

		public FrameBufferInfo(int frameNumber, IntPtr buffer, int bufferSize, TimeSpan framePosition, int width, int height, MatrixTransform transform)
		{
			FrameNumber = frameNumber;
			FramePosition = framePosition;
			this.buffer = buffer;
			this.bufferSize = bufferSize;
			this.width = width;
			this.height = height;
			this.transform = transform;
		}

		public int FrameNumber { get; }

		public TimeSpan FramePosition { get; }

		/// <summary>
		/// The frame, transformed when a transform was given; built from the buffer on first use.
		/// </summary>
		public BitmapSource Bitmap
		{
			get
			{
				EnsureBitmapCached();
				return bitmap;
			}
		}

		public void EnsureBitmapCached()
		{
			if (bitmap != null)
			{
				return;
			}
			BitmapSource source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, buffer, bufferSize, width * 4);
			bitmap = transform == null ? source : new TransformedBitmap(source, transform);
		}
	}
}
