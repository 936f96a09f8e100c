/*
 * One result row of an ImageSearch: the image at one position inside a numbered group, with its
 * hit scope, an optional total difference and its orientation. Rows are keyed by search, group
 * number and index in group. Detaching is never blocked by these rows and affects only the row
 * itself.
 */
using SolriNix.EF.Tools;
using SolriNix.Public.DoublePics.REST.Types;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolriNix.DoublePics.StoreModel
{
	[Table(TableName)]
	public class ImageSearchGroup : IDetachable
	{
		public const string TableName = "ImageSearchGroups";

		#region P R I M A R Y   D A T A

		/// <summary>
		/// Maps to SQLite's implicit rowid, which gives a generated number outside the key; the
		/// setter is protected.
		/// </summary>
		[Column("rowid")]
		[DatabaseGenerated(DatabaseGeneratedOption.Identity)]
		public virtual long ImageSearchGroupID { get; protected set; }

		[Key]
		[Column(Order = 0)]
		public virtual long SearchId { get; set; }

		[Key]
		[Column(Order = 1)]
		public virtual long GroupNumber { get; set; }

		[Key]
		[Column(Order = 2)]
		public virtual int IndexInGroup { get; set; }

		public virtual long SlotNumber { get; set; }

		public virtual HitScope HitScope { get; set; }

		public virtual int? TotalDifference { get; set; }

		public virtual ImageOrientation Orientation { get; set; }
		#endregion


		#region N A V I G A T I O N   P R O P E R T I E S

		public virtual ImageSearch Search { get; set; }

		public virtual ImageSlot Image { get; set; }
		#endregion


		[Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
		public ImageSearchGroup()
		{
		}


		[NotMapped]
		int IDetachable.DetachPreventingUsageCounter => 0;

		void IDetachable.DoRecursiveDetach(Action<object> detachProc)
		{
			detachProc(this);
		}


		/// <summary>
		/// Usage counting is not supported here, so callers must not change the counter of these
		/// rows.
		/// </summary>
		int IDetachable.ChangeUsageCounter(UsageChange direction, string debugReason) => throw new NotSupportedException();
	}
}
