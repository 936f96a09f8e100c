/*
 * Holds the serializable settings for a job drop target, which is either an FTP server or a local
 * or UNC folder, and raises change notifications for mode, passive mode and folder. OpenConnection
 * turns these settings into an Xceed AbstractFolder plus an IDisposable that owns the underlying
 * connection. Callers keep the disposable alive while they use the folder and dispose it
 * afterwards. ToString gives a readable location that job writers use as the target path.
 */
using System;
using System.Runtime.Serialization;
using SolriNix.Common;
using JetBrains.Annotations;
using Xceed.FileSystem;
using Xceed.Ftp;
using NLog;
using Environment = System.Environment;


namespace SolriNix.DoublePics.CS
{
	[DataContract(Namespace = "urn:schemas-solrinix-de:common")]
	public class GenericFolderConnection : PureNotifyPropertyChangedBase
	{
		private FolderMode mode;
		/// <summary>
		/// FTP transfers use passive mode unless the stored setting turns it off.
		/// </summary>
		private bool passiveMode = true;
		private string folder;

		[DataMember]
		public FolderMode Mode
		{
			get { return mode; }
			set { this.ChangeAndNotify(ref mode, value); }
		}

		[DataMember]
		public string Server { get; set; }

		[DataMember]
		public string User { get; set; }

		[DataMember]
		public string Password { get; set; }

		[DataMember]
		public bool PassiveMode
		{
			get { return passiveMode; }
			set { this.ChangeAndNotify(ref passiveMode, value); }
		}

		[DataMember]
		public string Folder
		{
			get { return folder; }
			set { this.ChangeAndNotify(ref folder, value); }
		}

		/// <summary>
		/// For FTP the returned disposable is the FtpConnection the folder depends on, so disposing
		/// it ends access to the folder. For UNC it is an empty disposable. Any other mode throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public IDisposable OpenConnection([NotNull] out AbstractFolder folder)
		{
			IDisposable result = null;
			try
			{
				switch (Mode)
				{
				case FolderMode.Ftp:
					var ftpC = new FtpConnection(Server, User, Password)
					{
						TraceWriter = new LoggerStreamWriter(LogManager.GetLogger("FTP"), LogLevel.Trace),
						PassiveTransfer = PassiveMode
					};
					result = ftpC;
					folder = new FtpFolder(ftpC, Folder);
					break;
				case FolderMode.Unc:
					try
					{
						// Environment variables in the folder are expanded, and a null folder
						// counts as empty. If DiskFolder construction throws, the error is logged
						// as a warning and then rethrown to the caller.
						folder = new DiskFolder(Environment.ExpandEnvironmentVariables(Folder ?? string.Empty));
					}
					catch(Exception e)
					{
						LogManager.GetCurrentClassLogger().Warn(e, "Folder creation failed: {0}", e.Message);
						folder = null;
						throw;
					}
					result = Disposable.Empty;
					break;
				default: throw new ArgumentOutOfRangeException();
				}
			}
			catch
			{
				result.DisposeExplicitly();
				throw;
			}
			return result;
		}

		public override string ToString()
		{
			return GetDetails(Mode);
		}

		private string GetDetails(FolderMode folderMode)
		{
			switch (folderMode)
			{
			case FolderMode.Ftp: return string.Format("ftp://{0}/{1}/", Server, Folder);
			case FolderMode.Unc: return Environment.ExpandEnvironmentVariables(Folder ?? string.Empty);
			default: throw new ArgumentOutOfRangeException("folderMode", folderMode, "Unhandled switch-case");
			}
		}
	}
}
