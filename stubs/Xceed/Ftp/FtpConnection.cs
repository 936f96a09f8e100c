// Stand-in for Xceed.Ftp.FtpConnection: a connection to an FTP server, handed on to FluentFTP.
// It connects on first use, so the settings made right after construction apply.
using System;
using System.IO;
using FluentFTP;

namespace Xceed.Ftp
{
    public class FtpConnection : IDisposable
    {
        private readonly string hostName;
        private readonly string userName;
        private readonly string password;
        private FtpClient client;

        public FtpConnection(string hostName, string userName, string password)
        {
            this.hostName = hostName;
            this.userName = userName;
            this.password = password;
        }

        /// <summary>Receives the FTP commands and replies, one per line.</summary>
        public TextWriter TraceWriter { get; set; }

        public bool PassiveTransfer { get; set; } = true;

        internal FtpClient Client
        {
            get
            {
                if (client == null)
                {
                    client = new FtpClient(hostName, userName, password);
                    client.Config.DataConnectionType = PassiveTransfer
                        ? FtpDataConnectionType.AutoPassive
                        : FtpDataConnectionType.AutoActive;
                    client.LegacyLogger = (level, message) => TraceWriter?.WriteLine(message);
                    client.Connect();
                }
                return client;
            }
        }

        public void Dispose()
        {
            client?.Dispose();
            client = null;
        }
    }
}
