/*
 * A saved similarity search run by one user, with a description, a start time, an optional end
 * time, success and deletion flags, and its options as XML text. Its results are the
 * ImageSearchGroup rows in Groups, which use this SearchId as the first part of their key.
 */
namespace SolriNix.DoublePics.StoreModel
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel.DataAnnotations;
	using System.ComponentModel.DataAnnotations.Schema;

	/// <summary>
	/// A series of queries (grouped and sorted) to find similar images in the database to the given source.
	/// </summary>
	public class ImageSearch
	{
		[Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
		public ImageSearch()
		{
		}

		#region P R I M A R Y   D A T A

		[Key]
		[DatabaseGenerated(DatabaseGeneratedOption.Identity)]
		public virtual long SearchId { get; set; }

		public virtual long UserId { get; set; }

		[MaxLength(1000)]
		public virtual string Description { get; set; }

		public virtual DateTime Started { get; set; }

		/// <summary>
		/// Nullable, unlike Started, so a search row can exist before an end time is set.
		/// </summary>
		public virtual DateTime? Ended { get; set; }

		public virtual bool CompletedSuccessfully { get; set; }

		public virtual bool MarkedForDeletion { get; set; }

		public virtual string OptionsXml { get; set; }
		#endregion


		#region D E R I V E D   D A T A

		public virtual ICollection<ImageSearchGroup> Groups { get; protected set; } = new HashSet<ImageSearchGroup>();

		#endregion


		#region N A V I G A T I O N   P R O P E R T I E S

		[Required]
		public virtual User User { get; set; }
		#endregion
	}
}
