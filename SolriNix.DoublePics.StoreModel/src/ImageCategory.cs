/*
 * Records that a file, or one image in it, carries a category value, together with user, time,
 * enabled flag and an auto-created flag. Entries form a history: a replaced entry points through
 * SupersededById to its replacement. The current entry for a value is therefore the one with no
 * successor, which the shared expressions and the predicate select.
 */
namespace SolriNix.DoublePics.StoreModel
{
	using SolriNix.EF.Tools;
	using LinqKit;
	using System.Collections.Generic;
	using System.ComponentModel.DataAnnotations;
	using System.ComponentModel.DataAnnotations.Schema;
	using System.Linq.Expressions;

	public class ImageCategory : IImplicitDetachable
	{
		[System.Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
		public ImageCategory()
		{
		}

		#region P R I M A R Y   D A T A

		[Key]
		[DatabaseGenerated(DatabaseGeneratedOption.Identity)]
		public virtual long ImageCategoryId { get; set; }


		[ForeignKey(nameof(File))]
		public virtual long FileId { get; set; }


		[ForeignKey(nameof(Image))]
		public virtual long? ImageId { get; set; }

		/// <summary>
		/// CategoryId and CategoryIndex form the composite foreign key to CategoryValue, ordered by
		/// the Column attributes; their setters are protected, so they follow the CategoryValue
		/// navigation.
		/// </summary>
		[ForeignKey(nameof(CategoryValue))]
		[Column(Order = 0)]
		public virtual long CategoryId { get; protected set; }

		[ForeignKey(nameof(CategoryValue))]
		[Column(Order = 1)]
		public virtual short CategoryIndex { get; protected set; }


		public virtual bool IsEnabled { get; set; }

		public virtual System.DateTime TimestampUtc { get; set; }

		public virtual long UserId { get; set; }


		public virtual bool AutoCreated { get; set; }


		[ForeignKey(nameof(SupersededBy))]
		public virtual long? SupersededById { get; set; }

		#endregion


		#region D E R I V E D   D A T A

		[InverseProperty(nameof(SupersededBy))]
		public virtual ICollection<ImageCategory> SinglePreviousRecord { get; protected set; } = new HashSet<ImageCategory>();


		public virtual ImageCategory SupersededBy { get; set; }
		#endregion


		#region N A V I G A T I O N   P R O P E R T I E S

		public virtual File File { get; set; }

		public virtual ImageSlot Image { get; set; }

		public virtual User User { get; set; }

		[Required]
		public virtual CategoryValue CategoryValue { get; set; }
		#endregion


		#region I M A G E C A T E G O R Y

		[NotMapped]
		IDetachable IImplicitDetachable.Dependency => this.File;


		public static readonly Expression<System.Func<ImageCategory, bool>> IsTopExpression = (ImageCategory ic) => ic.SupersededById == null;
		public static readonly Expression<System.Func<ImageCategory, bool>> IsEnabledAndTopExpression = IsTopExpression.AndExtended(ic => ic.IsEnabled);
		/// <summary>
		/// In-memory twin of IsEnabledAndTopExpression for LINQ to Objects; both must select the
		/// same entries.
		/// </summary>
		public static readonly System.Func<ImageCategory, bool> IsEnabledAndTopPredicate = (ImageCategory ic) => ic.SupersededById == null && ic.IsEnabled;

		public static readonly System.Func<ImageCategory, short> CategoryIndexSelector = (ImageCategory ic) => ic.CategoryIndex;

		#endregion
	}
}
