/*
 * Joins a sequence of streams into one forward-only readable stream. Sources are pulled from the
 * enumerator only when reading reaches them. With disposeStreams set, each source is disposed as
 * soon as it is used up. Writing, seeking, Length, Position and Flush all throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SolriNix.Common
{
    public class UnionStream : Stream
    {
        private readonly Boolean disposeStreams;
        private readonly IEnumerator<Stream> enumerator;
        /// <summary>
        /// finished becomes true once the enumerator has no more sources; started becomes true at
        /// the first Read.
        /// </summary>
        private Boolean finished;
        private Boolean started;

        public UnionStream(IEnumerable<Stream> sources, Boolean disposeStreams)
        {
            this.disposeStreams = disposeStreams;
            this.enumerator = sources.GetEnumerator();
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// One call returns bytes from a single source only: with sources of 3 and 5 bytes and a
        /// count of 10, successive calls return 3, 5 and then 0.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!this.TrySeekNextStream(false))
            {
                return 0;
            }

            Int32 read;
            do
            {
                // A zero result means the current source is used up, so the loop moves to the next
                // one; empty sources are skipped this way.
                read = this.enumerator.Current.Read(buffer, offset, count);
            }
            while (read == 0 && count > 0 && this.TrySeekNextStream(true));
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            // Only the source currently being read is disposed here; sources that were never
            // reached are not touched.
            if (!this.finished && this.started && this.enumerator.Current != null && this.disposeStreams)
            {
                this.enumerator.Current.Dispose();
            }

            this.enumerator.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// force is true when the current source is used up and must be replaced even though it is
        /// not null.
        /// </summary>
        private Boolean TrySeekNextStream(Boolean force)
        {
            if (this.finished)
            {
                return false;
            }

            // The loop also repeats while Current is null, so null entries in the sequence are
            // skipped.
            while (!this.started || this.enumerator.Current == null || force)
            {
                force = false;
                // The previous source is disposed before the enumerator moves past it.
                if (this.started && this.enumerator.Current != null && this.disposeStreams)
                {
                    this.enumerator.Current.Dispose();
                }

                this.started = true;
                if (!this.enumerator.MoveNext())
                {
                    this.finished = true;
                    return false;
                }
            }

            return true;
        }
    }
}
