/*
 * Describes one hash algorithm by a unique acronym, bit width, bit mask and active flag, and owns
 * the hashes computed with it. Cloning into another context copies only Bits and Acronym; HashId,
 * Active, BitMask and Hashes keep the new instance's defaults.
 */
namespace SolriNix.DoublePics.StoreModel
{
	using SolriNix.DoublePics.StoreModel.Helpers;
	using System.Collections.Generic;
	using System.ComponentModel.DataAnnotations;
	using System.ComponentModel.DataAnnotations.Schema;
	using System.Linq.Expressions;

	public class HashSource : CloneableStorageBase<HashSource>
	{
		[System.Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
		public HashSource()
		{
		}

		#region P R I M A R Y   D A T A

		[Key]
		[DatabaseGenerated(DatabaseGeneratedOption.Identity)]
		public virtual long HashId { get; set; }

		/// <summary>
		/// Number of bits of the calculated hash value.
		/// </summary>
		public virtual short Bits { get; set; }

		public virtual bool Active { get; set; }

		/// <summary>
		/// The unique index allows at most one source per acronym, such as the one named by
		/// Md5Acronym.
		/// </summary>
		[Required(AllowEmptyStrings = false)]
		[MaxLength(32)]
		[Index(IsUnique = true)]
		public virtual string Acronym { get; set; }

		public virtual long BitMask { get; set; }

		public const string Md5Acronym = "MD5";

		#endregion


		#region D E R I V E D   D A T A

		public virtual ICollection<Hash> Hashes { get; protected set; } = new HashSet<Hash>();

		public static readonly Expression<System.Func<HashSource, ICollection<Hash>>> HashesExpression = (hs => hs.Hashes);

		#endregion


		public override HashSource CloneStorageValues(DoublePicsEntities targetContext)
		{
			// Created through the target context's set, so the copy can be a change-tracking proxy
			// of that context.
			var cloned = targetContext.HashSources.Create();
			cloned.Bits = this.Bits;
			cloned.Acronym = this.Acronym;

			return cloned;
		}
	}
}
