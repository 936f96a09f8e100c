/*
 * Contact and return details of the person who packages a job, serialized as a data contract;
 * RootPath is not a data member and stays local. Validate checks the email first and the reference
 * number second. Either problem is reported as a WarningException with a localized message.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net.Mail;
using System.Runtime.Serialization;
using SolriNix.Common;
using SolriNix.DoublePics.CS.Properties;

namespace SolriNix.DoublePics.CS
{
	[DataContract(Namespace = "http://schemas.solrinix.de/doublepics")]
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
	public class PackagerDetails : PureExtensibleDataObject
	{
		[DataMember]
		public string ReferenceNumber { get; set; }

		[DataMember]
		public string Organization { get; set; }

		[DataMember]
		public string PersonInCharge { get; set; }

		[DataMember]
		public string Email { get; set; }

		[DataMember]
		public string Telephone { get; set; }

		[DataMember]
		public PackagerReturnType ReturnType { get; set; }

		[DataMember]
		public string Memo { get; set; }

		public string RootPath { get; set; }

		public override string ToString()
		{
			return string.Format("Ref#{0} by {1} ({2})", ReferenceNumber, PersonInCharge, Email);
		}

		public void Validate()
		{
			try
			{
				// Any failure here, whether a missing @ or a MailAddress format error, is
				// rewrapped below with the resource text and the original message.
				if (!(Email ?? string.Empty).Contains("@")) throw new Exception("@ fehlt!");
				var ma = new MailAddress(Email);
				if (ma == null) throw new NullReferenceException("MailAddress constructed null (impossible)!");
			}
			catch (Exception ex)
			{
				throw new WarningException(Resources.EmailInvalid + " -> " + ex.Message);
			}

			// Reference numbers made only of whitespace are rejected just like empty ones.
			if (string.IsNullOrWhiteSpace(ReferenceNumber))
			{
				throw new WarningException(Resources.ReferenceNumberNeeded);
			}
		}
	}
}
