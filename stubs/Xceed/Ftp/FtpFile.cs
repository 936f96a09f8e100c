// Stand-in for Xceed.Ftp.FtpFile: a file on an FTP server.
using System.IO;
using FluentFTP;
using Xceed.FileSystem;

namespace Xceed.Ftp
{
    public class FtpFile : AbstractFile
    {
        private readonly FtpConnection connection;
        private string fullName;

        public FtpFile(FtpConnection connection, string fullName)
        {
            this.connection = connection;
            this.fullName = fullName;
        }

        public override string FullName => fullName;

        public override string Name
        {
            get { return fullName.Substring(fullName.LastIndexOf('/') + 1); }
            set
            {
                var newName = fullName.Substring(0, fullName.LastIndexOf('/') + 1) + value;
                if (Exists)
                    connection.Client.Rename(fullName, newName);
                fullName = newName;
            }
        }

        public override bool Exists => connection.Client.FileExists(fullName);

        public override AbstractFolder ParentFolder => new FtpFolder(connection, fullName.Substring(0, fullName.LastIndexOf('/') + 1));

        /// <summary>Uploads an empty file, creating missing folders.</summary>
        public override void Create()
        {
            connection.Client.UploadBytes(new byte[0], fullName, FtpRemoteExists.Overwrite, true);
        }

        public override void Delete()
        {
            if (Exists)
                connection.Client.DeleteFile(fullName);
        }

        protected override long GetSize()
        {
            return connection.Client.GetFileSize(fullName);
        }

        /// <summary>Downloads the file into a temporary file and reads that.</summary>
        protected override Stream DoOpenRead()
        {
            var buffer = ForwardingStream.CreateTempStream();
            connection.Client.DownloadStream(buffer, fullName);
            buffer.Position = 0;
            return buffer;
        }

        /// <summary>Gathers the data in a temporary file and uploads it when the stream is closed.</summary>
        protected override Stream DoOpenWrite(bool overwrite)
        {
            var buffer = ForwardingStream.CreateTempStream();
            return new ForwardingStream(buffer, () =>
            {
                using (buffer)
                {
                    buffer.Position = 0;
                    connection.Client.UploadStream(buffer, fullName,
                        overwrite ? FtpRemoteExists.Overwrite : FtpRemoteExists.AddToEnd);
                }
            });
        }
    }
}
