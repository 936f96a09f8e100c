/*
 * Links one hash to one hash set under a composite key of both ids, with an optional file size and
 * the category values attached to that pairing. For detaching, the entry counts as pinned exactly
 * while its Hash reference is loaded, and a detach removes only this entry, not Hash or HashSet.
 */
namespace SolriNix.DoublePics.StoreModel
{
	using SolriNix.EF.Tools;
	using System;
	using System.Collections.Generic;
	using System.ComponentModel.DataAnnotations;
	using System.ComponentModel.DataAnnotations.Schema;

	[Table(TableName)]
	public class HashSetEntry : IDetachable
	{
		public const string TableName = "HashSetEntries";

		#region P R I M A R Y   D A T A

		[Key]
		[Column(Order = 0)]
		public virtual long HashSetId { get; set; }

		[Key]
		[Column(Order = 1)]
		public virtual long HashId { get; set; }

		[Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
		public HashSetEntry()
		{
		}

		public virtual long? FileSize { get; set; }

		#endregion


		#region D E R I V E D   D A T A

		public virtual ICollection<CategoryValue> CategoryValues { get; protected set; } = new HashSet<CategoryValue>();

		#endregion


		#region N A V I G A T I O N   P R O P E R T I E S

		public virtual Hash Hash { get; set; }

		public virtual HashSet HashSet { get; set; }
		#endregion


		#region I D E T A C H A B L E

		[NotMapped]
		int IDetachable.DetachPreventingUsageCounter
		{
			// Yields 1 when Hash is loaded and 0 otherwise, so the counter follows the loaded
			// reference instead of explicit counting.
			get => Hash == null ? 0 : 1;
		}

		int IDetachable.ChangeUsageCounter(UsageChange direction, string debugReason)
		{
			throw new NotSupportedException("Is implicitly tracking 'Hash' reference loaded state.");
		}

		void IDetachable.DoRecursiveDetach(Action<object> detachProc)
		{
			detachProc(this);
		}

		#endregion
	}
}
