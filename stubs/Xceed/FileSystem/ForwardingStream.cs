// Part of the Xceed stand-in: a stream that forwards to another one and runs an action when it is
// closed, instead of closing the inner stream itself.
using System;
using System.IO;

namespace Xceed.FileSystem
{
    internal sealed class ForwardingStream : Stream
    {
        private readonly Stream inner;
        private Action onClose;

        public ForwardingStream(Stream inner, Action onClose)
        {
            this.inner = inner;
            this.onClose = onClose;
        }

        /// <summary>A read/write scratch stream in a temporary file that is removed when closed.</summary>
        public static Stream CreateTempStream()
        {
            return new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite,
                FileShare.None, 81920, FileOptions.DeleteOnClose);
        }

        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => inner.CanWrite;
        public override long Length => inner.Length;

        public override long Position
        {
            get { return inner.Position; }
            set { inner.Position = value; }
        }

        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => inner.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            var action = onClose;
            onClose = null;
            base.Dispose(disposing);
            if (disposing)
                action?.Invoke();
        }
    }
}
