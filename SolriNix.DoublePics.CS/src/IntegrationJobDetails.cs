/*
 * Job details for an integration job. On top of the common machine and license snapshot they add
 * the job identification, a description, the source database GUID and an optional root folder id.
 * All are set once in the constructor and serialized as data members.
 */
using System;
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.CS
{
	[DataContract(Namespace = "http://schemas.solrinix.de/doublepics")]
	public class IntegrationJobDetails : JobDetailsBase
	{
		public IntegrationJobDetails([NotNull] string jobIdentification, [NotNull] string description,
			Guid sourceDbGuid, long? rootFolderId)
		{
			JobIdentification = jobIdentification;
			Description = description;
			SourceDbGuid = sourceDbGuid;
			RootFolderId = rootFolderId;
		}

		[DataMember]
		[NotNull]
		public string JobIdentification { get; private set; }

		[DataMember]
		[NotNull]
		public string Description { get; private set; }

		[DataMember]
		public Guid SourceDbGuid { get; private set; }

		[DataMember]
		public long? RootFolderId { get; private set; }
	}
}
