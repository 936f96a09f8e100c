/*
 * Keeps per-user settings for the job folder, the interchange archive password and the reply
 * address in one shared instance. When no job folder has been stored, it fills in a default one.
 */
using System;
using System.IO;
using SolriNix.HierarchicalSettings;
using SolriNix.Public.Basics;

namespace SolriNix.DoublePics.CS
{
	public class ClientServerSettings : HierarchicalSettingsBase<ClientServerSettings>
	{
		public static ClientServerSettings Singleton { get; } = new ClientServerSettings();

		private readonly IConfig<GenericFolderConnection> jobDirectory;
		private readonly IConfig<string> interchangeZipPassword;
		private readonly IConfig<string> returnEmail;

		ClientServerSettings()
			: base(VersionHolder.Instance, null)
		{
			// Registration must come before the JobDirectory check below, since that property
			// reads the registered config. The job folder is registered for the local user, while
			// the other two are registered for the roaming user.
			RegisterLocalUser(out jobDirectory, x => x.JobDirectory);
			RegisterRoamingUser(out interchangeZipPassword, x => x.InterchangeZipPassword, "<default-interchange-zip-password>");
			RegisterRoamingUser(out returnEmail, x => x.ReturnEmail);
			// The default is assigned through the setter, so it is written into the config.
			if (JobDirectory == null)
				JobDirectory = new GenericFolderConnection
				{
					Mode = FolderMode.Unc,
					Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolriNix", "DoublePics", "SERVER", "Jobs")
				};
		}

		public GenericFolderConnection JobDirectory
		{
			get { return jobDirectory.Value; }
			set { jobDirectory.Value = value; }
		}

		public string InterchangeZipPassword
		{
			get { return interchangeZipPassword.Value; }
			set { interchangeZipPassword.Value = value; }
		}

		public string ReturnEmail
		{
			get { return returnEmail.Value; }
			set { returnEmail.Value = value; }
		}
	}
}
