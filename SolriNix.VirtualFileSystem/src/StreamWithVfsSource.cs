/*
 * A stream together with the virtual file it was opened from. All stream calls go to the inner
 * stream, and disposing this stream disposes the inner one.
 */
using System.IO;

namespace SolriNix.VirtualFileSystem
{
    public class StreamWithVfsSource : Stream
    {
        /// <summary>
        /// This stream owns the inner stream: disposing this stream also disposes it.
        /// </summary>
        private readonly Stream inner;

        public StreamWithVfsSource(Stream inner, IVfsFile source)
        {
            this.inner = inner;
            Source = source;
        }

        /// <summary>
        /// May be null; ToString then falls back to the base text.
        /// </summary>
        public IVfsFile Source { get; }

        public override bool CanRead => inner.CanRead;

        public override bool CanSeek => inner.CanSeek;

        public override bool CanWrite => inner.CanWrite;

        public override long Length => inner.Length;

        public override long Position
        {
            get => inner.Position;
            set => inner.Position = value;
        }

        public override void Flush()
        {
            inner.Flush();
        }

        /// <summary>
        /// Returns whatever the inner stream returns, including 0 at the end of the stream.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return inner.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return inner.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            inner.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            inner.Write(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            // The inner stream is disposed only on an explicit Dispose (disposing true), not on a
            // finalizer pass.
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }

        public override string ToString()
        {
            // When Source is null, base.ToString gives the type name.
            return Source?.ToString() ?? base.ToString();
        }
    }
}
