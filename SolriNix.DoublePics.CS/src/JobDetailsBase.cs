/*
 * Base for serializable job details that record, at construction, when and where a job was made:
 * timestamp, software name and version, license data, machine, user, domain and DNS host name.
 * Properties have private setters and are filled by the constructor or by data contract
 * deserialization. Unknown XML members are kept through IExtensibleDataObject.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Runtime.Serialization;
using SolriNix.Common;

namespace SolriNix.DoublePics.CS
{
	[DataContract(Namespace = "http://schemas.solrinix.de/doublepics", IsReference = false)]
	public abstract class JobDetailsBase : IExtensibleDataObject
	{
		public const string MailPickupDirectoryName = "MailPickup"; // JobUnzipSubDirectory

		/// <summary>
		/// Computed once per process: the text of the license version holder, or the running
		/// executable's file description when that is missing.
		/// </summary>
		private static readonly string softwareName = LicenseInformation.Default?.VersionHolder
			?.ToString()
			?? Process.GetCurrentProcess().MainModule.FileVersionInfo.FileDescription;

		protected JobDetailsBase()
		{
			CreationTimestamp = DateTimeOffset.Now;
			SoftwareVersion = "5.0016.0520.00135";
			SoftwareName = softwareName;
			var l = LicenseInformation.Default;
			LicenseInfo = l?.LicenseInfoString;
			// Without license information the status defaults to Running, and the other license
			// fields stay null.
			LicenseStatus = l?.LicenseStatus ?? MappedLicenseStatus.Running;
			LicenseHardwareId = l?.CurrentMachineHardwareId;
			MachineName = Environment.MachineName;
			UserName = Environment.UserName;
			UserDomainName = Environment.UserDomainName;
			// An empty host name makes Dns.GetHostEntry resolve the local machine, so its DNS name
			// is recorded. A resolution failure throws out of the constructor.
			HostDnsName = Dns.GetHostEntry(string.Empty)?.HostName;
		}

		[DataMember]
		public DateTimeOffset CreationTimestamp { get; private set; }

		[DataMember]
		public string SoftwareVersion { get; private set; }

		[DataMember]
		public string SoftwareName { get; private set; }

		[DataMember]
		public string LicenseInfo { get; private set; }

		[DataMember]
		public MappedLicenseStatus LicenseStatus { get; private set; }

		[DataMember]
		public string LicenseHardwareId { get; private set; }

		[DataMember]
		public string MachineName { get; private set; }

		[DataMember]
		public string UserName { get; private set; }

		[DataMember]
		public string UserDomainName { get; private set; }

		[DataMember]
		public string HostDnsName { get; private set; }

		/// <summary>
		/// Holds members unknown to this contract, so they survive a read-then-write round trip.
		/// </summary>
		ExtensionDataObject IExtensibleDataObject.ExtensionData { get; set; }
	}
}
