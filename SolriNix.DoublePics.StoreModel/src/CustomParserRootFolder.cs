/*
 * Root folder whose content comes from a custom parser rather than the file system. It stores the
 * parser GUID, a required unique key of at most 100 characters, free XML data and, optionally, the
 * user who registered it. It reports itself as not file-system based, uses the key as its short
 * description and text form, and writes its path as the root folder's name between asterisks.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;
using SolriNix.Common;
using SolriNix.Public.DoublePics.REST.Types;
using System.Diagnostics.CodeAnalysis;

namespace SolriNix.DoublePics.StoreModel
{
	[Table(TableName)]
	public class CustomParserRootFolder : RootFolder
	{
		public const string TableName = "CustomParserRootFolders";

		[ObsoleteAttribute("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
		public CustomParserRootFolder()
		{
		}

		#region Primitive type properties
		public virtual Guid ParserGUID { get; set; }
		#endregion

		#region Nativ type properties
		[Required(AllowEmptyStrings = false), MaxLength(100)]
		public virtual string UniqueKey { get; set; }
		public virtual string XmlData { get; set; }
		/// <summary>
		/// Der Benutzer, der diese Integration eingetragen hat, falls bekannt.
		/// </summary>
		[ForeignKey("IntegrationCreatorUser")]
		public virtual long? IntegrationCreatorUserId { get; protected set; }
		#endregion

		#region NotMapped
		/// <summary>
		/// Der Benutzer, der diese Integration eingetragen hat.
		/// </summary>
		public virtual User IntegrationCreatorUser { get; set; }

		public override bool IsFileSystem { get { return false; } }
		public override string ShortDescription { get { return UniqueKey; } }
		#endregion

		public override string ToString()
		{
			// Example: key "scan1" and parser GUID g give "scan1[g]", with the GUID in its default
			// hyphenated form.
			return UniqueKey + @"[" + ParserGUID + @"]";
		}

		#region Clone support

		/// <summary>
		/// Copies the parser GUID, key and XML data into a new proxy from the target context; the
		/// creating user is not copied.
		/// </summary>
		public override RootFolder CloneStorageValues(DoublePicsEntities targetContext)
		{
			var c = targetContext.CustomParserRootFolders.Create();
			c.ParserGUID = this.ParserGUID;
			c.UniqueKey = this.UniqueKey;
			c.XmlData = this.XmlData;
			return c;
		}

		#endregion Clone support

		protected internal override void BuildFullPath(StringBuilder sb)
		{
			var rootFolder = Folder;

			sb.Append(@"*");

			// Example: a folder whose NonNullName is "Box" produces "*Box*".
			sb.Append(rootFolder.NonNullName);

			sb.Append(@"*");
		}
	}
}
