/*
 * Describes one imported database's counts and identity as a data contract. It loads this from XML
 * with DataContractSerializer and copies it into a REST PerDbInfo. Only the members marked
 * DataMember are read from the file, so Location and HashAcronyms must be set by the caller after
 * loading. CopyToREST passes HashAcronyms on as it stands.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using SolriNix.Common;
using SolriNix.DoublePics.CS.Properties;
using SolriNix.Public.DoublePics.REST.Types;

namespace SolriNix.DoublePics.CS
{
	/// <summary>
	/// Infodatei, die manche Kunden den DoublePics-Jobs mitgeben.
	/// </summary>
	[DataContract(Namespace = "http://schemas.solrinix.de/doublepics")]
	public class DatabaseInfo : PureExtensibleDataObject
	{
		/// <summary>
		/// Dieser Dateiname wird verwendet, wenn keine andere
		/// explizit angegeben wurde.
		/// </summary>
		public const string DefaultFilename = "DatabaseInfo.xml";

		// ReSharper disable once UnusedMember.Global
		public DatabaseInfo() { }

		#region Exported Data Members

		[DataMember]
		public string Ident { get; set; }

		[DataMember]
		public Guid? DBGUID { get; set; }

		[DataMember]
		public int FileCount { get; set; }

		[DataMember]
		public int ImageCount { get; set; }

		[DataMember]
		public int CategoryCount { get; set; }

		[DataMember]
		public int CategoryWithXmlIdCount { get; set; }

		/// <summary>
		/// If set, anonymization has been activated by the client
		/// </summary>
		[DataMember]
		public bool IsAnonymized { get; set; }

		#endregion



		#region Other Data Members

		/// <summary>
		/// Ort, an dem die Datei geöffnet wurde.
		/// </summary>
		public string Location { get; set; }

		/// <summary>
		/// Die Liste der benutzten Hash-Algorithmen
		/// </summary>
		public ICollection<string> HashAcronyms { get; set; }

		#endregion



		#region Virtual Properties

		public string ContentText
		{
			// The resource text receives the four counts as placeholders 0 to 3, in this order.
			get { return string.Format(Resources.DatabaseInfoContentText, FileCount, ImageCount, CategoryCount, CategoryWithXmlIdCount); }
		}

		#endregion



		#region Serialization

		public static DatabaseInfo LoadFrom(string fileName)
		{
			// The using block disposes the reader, and with it the file, once the object has been
			// read.
			using (XmlReader reader = XmlReader.Create(fileName))
			{
				return LoadFrom(reader);
			}
		}

		public static DatabaseInfo LoadFrom(XmlReader reader)
		{
			// Throws if the root element is not a DatabaseInfo contract in the namespace set by
			// the DataContract attribute. Members marked DataMember but absent from the XML keep
			// their defaults.
			return (DatabaseInfo)CreateSerializer().ReadObject(reader);
		}

		#endregion


		/// <summary>
		/// rest must not be null. Location is not copied.
		/// </summary>
		public void CopyToREST(PerDbInfo rest)
		{
			rest.Ident = Ident;
			rest.DBGUID = DBGUID;
			rest.FileCount = FileCount;
			rest.ImageCount = ImageCount;
			rest.CategoryCount = CategoryCount;
			rest.CategoryWithXmlIdCount = CategoryWithXmlIdCount;
			rest.HashAcronyms = HashAcronyms;
			rest.IsAnonymized = IsAnonymized;
		}

		private static DataContractSerializer CreateSerializer()
		{
			return new DataContractSerializer(typeof(DatabaseInfo));
		}
	}
}
