/*
 * Stores the exception message raised while analysing one image with one pattern, linked to the
 * scan error it belongs to. The composite key of SlotNumber and PatternId allows only one error
 * row per image and pattern.
 */
namespace SolriNix.DoublePics.StoreModel
{
	using System.ComponentModel.DataAnnotations;
	using System.ComponentModel.DataAnnotations.Schema;

	/// <summary>
	/// Auftreten eines Ausnahmefehlers während der Analyse des Bildes (<see cref="ImageSlot"/>) mit einem gewissen Muster (<see cref="Pattern"/>)
	/// </summary>
	public class ImagePatternError : IScanErrorHolder
	{
		[System.Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
		public ImagePatternError()
		{
		}

		#region P R I M A R Y   D A T A

		[Key]
		[Column(Order = 0)]
		public virtual long SlotNumber { get; set; }

		[Key]
		[Column(Order = 1)]
		public virtual long PatternId { get; set; }


		/// <summary>
		/// Foreign key of the required ScanError navigation, paired with it by name.
		/// </summary>
		public virtual long ScanErrorId { get; set; }

		/// <summary>
		/// Erhaltene Nachricht der Ausnahme (<see cref="System.Exception.Message"/>)
		/// </summary>
		public virtual string Message { get; set; }
		#endregion


		#region N A V I G A T I O N   P R O P E R T I E S

		[Required]
		public virtual Pattern Pattern { get; set; }

		[Required]
		public virtual ImageSlot Image { get; set; }

		[Required]
		public virtual ScanError ScanError { get; set; }
		#endregion
	}
}
