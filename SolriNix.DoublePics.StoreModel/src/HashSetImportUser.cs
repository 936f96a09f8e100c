/*
 * Reference-tracking user that stands for the import of a hash set. It carries the id of the
 * required hash set, a two-letter discriminator token and a short usage label. SetReferenceValue
 * stores an id in HashSetId, and BuildQueryExpression returns a lambda that reads this id from any
 * User.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq.Expressions;

namespace SolriNix.DoublePics.StoreModel
{
	public class HashSetImportUser : ReferenceTrackingUser
	{
		internal const string DiscriminatorToken = @"HS";

		[ObsoleteAttribute("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
		public HashSetImportUser()
		{
		}

		#region Primitive properties

		[ForeignKey("RelatedHashSet")]
		public virtual long HashSetId { get; set; }

		#endregion

		#region NotMapped

		[Required]
		public virtual HashSet RelatedHashSet { get; set; }

		#endregion NotMapped

		public override string ShortUsageName
		{
			get { return @"HashSet-Import"; }
		}

		protected override string Token
		{
			get { return DiscriminatorToken; }
		}

		internal override void SetReferenceValue(long id)
		{
			this.HashSetId = id;
		}

		internal override Expression<Func<User, long>> BuildQueryExpression()
		{
			// Built by hand as user => (user as HashSetImportUser).HashSetId, so the lambda
			// accepts a plain User; the property is resolved through its getter method.
			var parameter = Expression.Parameter(typeof (User), @"user");
			return Expression.Lambda<Func<User, long>>(
				Expression.Property(Expression.TypeAs(parameter, typeof (HashSetImportUser)),
					typeof (HashSetImportUser).GetMethod(@"get_HashSetId")), parameter);
		}
	}
}
