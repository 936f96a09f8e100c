/*
 * Records where the picture of an image slot is kept outside its file: a path relative to the
 * file's folder ("*" for a preview embedded in the file), with the MD5 and size of that picture.
 * It shares its key with the slot.
 */
namespace SolriNix.DoublePics.StoreModel
{
	using System;
	using System.ComponentModel.DataAnnotations;
	using System.ComponentModel.DataAnnotations.Schema;

	public class ExternalImageFrame
	{
		[Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
		public ExternalImageFrame()
		{
		}

		#region P R I M A R Y   D A T A

		[Key]
		[ForeignKey(nameof(Image))]
		[DatabaseGenerated(DatabaseGeneratedOption.None)]
		public virtual long SlotNumber { get; set; }

		[MaxLength(1000)]
		public virtual string RelativePath { get; set; }

		public virtual Guid Md5 { get; set; }

		public virtual long Size { get; set; }
		#endregion


		#region N A V I G A T I O N   P R O P E R T I E S

		[Required]
		public virtual ImageSlot Image { get; set; }
		#endregion
	}
}
