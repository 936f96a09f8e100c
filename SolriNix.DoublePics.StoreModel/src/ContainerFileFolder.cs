/*
 * Entity that marks a folder as the content of a container file. It shares its primary key with
 * the folder row and records the containing file and the parser GUID used for it. BuildFullPath
 * writes this location into a caller's StringBuilder.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;

namespace SolriNix.DoublePics.StoreModel
{
	[Table(TableName)]
	public class ContainerFileFolder
	{
		public const string TableName = "ContainerFileFolders";

		[ObsoleteAttribute("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
		public ContainerFileFolder()
		{
		}

		#region Primitive type properties
		/// <summary>
		/// Der Primärschlüssel DIESES(!) <see cref="ContainerFileFolder" />-Eintrags ist identisch mit dem Primärschlüssel des "Ordner"-Anteils.
		/// </summary>
		[Key, ForeignKey("Folder"), DatabaseGenerated(DatabaseGeneratedOption.None)]
		public virtual long FolderId { get; set; }
		public virtual long FileId { get; set; }
		public virtual Guid ParserGUID { get; set; }
		#endregion

		#region NotMapped
		public virtual File File { get; set; }
		[Required]
		public virtual Folder Folder { get; set; }
		#endregion

		internal void BuildFullPath(StringBuilder sb, long? relativeFolderId)
		{
			// If the file, the folder or its parent is not loaded, a fixed placeholder is written,
			// so the builder always receives some text.
			if (File != null && Folder != null && Folder.ParentFolder != null)
			{
				sb.Append(@"cff://[");
				var parentFolder = Folder.ParentFolder;
				parentFolder.BuildFullPath(sb, '~', relativeFolderId);
				sb.Append(File.Name);
				sb.Append(@"]:");
				sb.Append(ParserGUID);
			}
			else
			{
				sb.Append(@"???CFF???");
			}
		}

	}
}
