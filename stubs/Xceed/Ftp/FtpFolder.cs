// Stand-in for Xceed.Ftp.FtpFolder: a folder on an FTP server; a relative name starts at the
// login folder.
using System.Collections.Generic;
using System.Linq;
using FluentFTP;
using Xceed.FileSystem;

namespace Xceed.Ftp
{
    public class FtpFolder : AbstractFolder
    {
        private readonly FtpConnection connection;
        private string fullName;

        public FtpFolder(FtpConnection connection, string fullName)
        {
            this.connection = connection;
            this.fullName = fullName ?? string.Empty;
        }

        public override string FullName => fullName;

        public override string Name
        {
            get
            {
                var trimmed = fullName.TrimEnd('/');
                return trimmed.Substring(trimmed.LastIndexOf('/') + 1);
            }
            set
            {
                var trimmed = fullName.TrimEnd('/');
                var newName = trimmed.Substring(0, trimmed.LastIndexOf('/') + 1) + value;
                if (Exists)
                    connection.Client.Rename(trimmed, newName);
                fullName = newName;
            }
        }

        /// <summary>The login folder always exists.</summary>
        public override bool Exists => fullName.Length == 0 || connection.Client.DirectoryExists(fullName);

        public override AbstractFolder ParentFolder
        {
            get
            {
                var trimmed = fullName.TrimEnd('/');
                return trimmed.Length == 0 ? null : new FtpFolder(connection, trimmed.Substring(0, trimmed.LastIndexOf('/') + 1));
            }
        }

        public override void Create()
        {
            connection.Client.CreateDirectory(fullName, true);
        }

        public override void Delete()
        {
            if (Exists)
                connection.Client.DeleteDirectory(fullName);
        }

        protected override AbstractFile GetChildFile(string name)
        {
            return new FtpFile(connection, Combine(name));
        }

        protected override AbstractFolder GetChildFolder(string name)
        {
            return new FtpFolder(connection, Combine(name));
        }

        protected override IEnumerable<FileSystemItem> EnumerateChildren()
        {
            return connection.Client.GetListing(fullName)
                .Where(item => item.Type == FtpObjectType.File || item.Type == FtpObjectType.Directory)
                .Select(item => item.Type == FtpObjectType.File
                    ? (FileSystemItem)new FtpFile(connection, Combine(item.Name))
                    : new FtpFolder(connection, Combine(item.Name)));
        }

        private string Combine(string name)
        {
            return fullName.Length == 0 ? name : fullName.TrimEnd('/') + "/" + name;
        }
    }
}
