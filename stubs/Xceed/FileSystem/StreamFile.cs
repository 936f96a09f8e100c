// Stand-in for Xceed.FileSystem.StreamFile: a file whose content is a given seekable stream. The
// streams it opens leave that stream open.
using System;
using System.IO;

namespace Xceed.FileSystem
{
    public class StreamFile : AbstractFile
    {
        private readonly Stream stream;

        public StreamFile(Stream stream)
        {
            this.stream = stream;
        }

        /// <summary>The file name of a FileStream, else empty; it cannot be changed.</summary>
        public override string Name
        {
            get { return stream is FileStream fileStream ? Path.GetFileName(fileStream.Name) : string.Empty; }
            set { throw new NotSupportedException("A StreamFile cannot be renamed."); }
        }

        public override string FullName => stream is FileStream fileStream ? fileStream.Name : string.Empty;

        /// <summary>True while the stream is open.</summary>
        public override bool Exists => stream != null && (stream.CanRead || stream.CanWrite);

        public override AbstractFolder ParentFolder => null;

        /// <summary>Empties the stream.</summary>
        public override void Create()
        {
            stream.SetLength(0);
        }

        public override void Delete()
        {
            throw new NotSupportedException("A StreamFile cannot be deleted.");
        }

        protected override long GetSize()
        {
            return stream.Length;
        }

        protected override Stream DoOpenRead()
        {
            stream.Position = 0;
            return new ForwardingStream(stream, null);
        }

        protected override Stream DoOpenWrite(bool overwrite)
        {
            if (overwrite)
                stream.SetLength(0);
            stream.Seek(0, SeekOrigin.End);
            return new ForwardingStream(stream, null);
        }
    }
}
