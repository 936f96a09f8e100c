/*
 * Serializable record that names one export by its numeric id, the database path and the database
 * GUID.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.Serialization;
using SolriNix.Common;

namespace SolriNix.DoublePics.CS
{
	[DataContract(Namespace = "http://schemas.solrinix.de/doublepics")]
	public class CockpitDetails : PureExtensibleDataObject
	{
		// ReSharper disable once UnusedMember.Global
		public CockpitDetails() { }

		[DataMember]
		public string DatabasePath { get; set; }

		[DataMember]
		public Guid DBGUID { get; set; }

		[DataMember]
		public Int64 ExportId { get; set; }

		/// <summary>
		/// For example, ExportId 7 and path "D:\db" give "Export #7 of 'D:\db'", followed by the
		/// GUID in brackets.
		/// </summary>
		public override string ToString()
		{
			return string.Format("Export #{0} of '{1}' [{2}]", ExportId, DatabasePath, DBGUID);
		}
	}
}
