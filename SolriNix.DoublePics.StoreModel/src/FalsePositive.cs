/*
 * Marks a pair of image slots as a false positive of the similarity search, of a given kind. The
 * pair is keyed by both slot numbers, the lower one always in SlotNumber1 (ImageLower).
 */
namespace SolriNix.DoublePics.StoreModel
{
	using System;
	using System.ComponentModel.DataAnnotations;
	using System.ComponentModel.DataAnnotations.Schema;

	public class FalsePositive
	{
		[Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
		public FalsePositive()
		{
		}

		#region P R I M A R Y   D A T A

		[Key]
		[Column(Order = 0)]
		[ForeignKey(nameof(ImageLower))]
		public virtual long SlotNumber1 { get; set; }

		[Key]
		[Column(Order = 1)]
		[ForeignKey(nameof(ImageHigher))]
		public virtual long SlotNumber2 { get; set; }

		public virtual FalsePositiveKind Kind { get; set; }
		#endregion


		#region N A V I G A T I O N   P R O P E R T I E S

		public virtual ImageSlot ImageLower { get; set; }

		public virtual ImageSlot ImageHigher { get; set; }
		#endregion
	}
}
