/*
 * Entity for a metadata category: it keeps input and display settings, an optional creating user,
 * and the sets of values, hash sets and integrating folders linked to it. The value with Index 0
 * acts as the category's unspecific value, and the UnspecificValue property looks it up through a
 * shared delegate. Validation rejects an empty UniqueId, and CloneStorageValues copies the plain
 * settings into another context.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Linq.Expressions;

namespace SolriNix.DoublePics.StoreModel
{
	/// <summary>
	///     Bezeichnet eine Metadatenkategorie eines bestimmten Datenbestands.
	/// </summary>
	public class Category : Helpers.CloneableStorageBase<Category>, IValidatableObject
	{
		[ObsoleteAttribute("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
		public Category()
		{
		}

		#region Public Properties

		/// <summary>
		///     uint rowid  PRIMARY KEY
		/// </summary>
		[Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
		public virtual long CategoryId { get; set; }

		public virtual Guid UniqueId { get; set; }

		[Required(AllowEmptyStrings = false), MaxLength(200)]
		public virtual string Name { get; set; }

		public virtual bool FreeTextInput { get; set; }
		public virtual bool AllowMultiple { get; set; }
		public virtual byte? NumpadToggle { get; set; }
		public virtual int? Color { get; set; }
		public virtual bool ForceSpecific { get; set; }

		/// <summary>
		///     Hiermit wird die Sortierung festgelegt; negative Zahlen werden zuerst angezeigt.
		/// </summary>
		public virtual int SortOrder { get; set; }

		#endregion Public Properties


		/// <summary>
		///     Der Benutzer, der diesen Eintrag angelegt hat, falls bekannt.
		/// </summary>
		[ForeignKey("CreatorUser")]
		public virtual long? CreatorUserId { get; protected set; }

		/// <summary>
		///     Der Benutzer, der diesen Eintrag angelegt hat, falls bekannt.
		/// </summary>
		public virtual User CreatorUser { get; set; }

		#region NotMapped

		/// <summary>
		/// Starts as an empty set, so a category that was just created never exposes a null
		/// collection.
		/// </summary>
		public virtual ICollection<HashSet> HashSets { get; protected set; } =
			new HashSet<HashSet>();

		public virtual ICollection<CategoryValue> Values { get; protected set; } =
			new HashSet<CategoryValue>();

		[InverseProperty("IntegrationCategory")]
		public virtual ICollection<Folder> IntegrationFolders { get; protected set; } =
			new HashSet<Folder>();

		#endregion NotMapped

		#region NotMapped

		public static readonly Expression<Func<Category, ICollection<CategoryValue>>>
			ValuesExpression = c => c.Values;

		/// <summary>
		/// Returns the one value whose Index is 0, or null when there is none; SingleOrDefault
		/// throws if two values share Index 0. On a proxy, reading Values may first load the whole
		/// collection.
		/// </summary>
		public static readonly Func<Category, CategoryValue>
			UnspecificValueDelegate = c =>
				c.Values.SingleOrDefault(cv => cv.Index == 0);

		[NotMapped]
		public CategoryValue UnspecificValue => UnspecificValueDelegate(this);

		/// <summary>
		/// Example: FreeTextInput false and exactly one entry in Values gives true; a second value
		/// or enabled free text gives false.
		/// </summary>
		[NotMapped]
		internal bool IsPureCheckCategory => !FreeTextInput && Values.Count == 1;

		#endregion NotMapped

		#region further NotMapped stuff

		/// <summary>
		/// Entity Framework calls this during validation before saving; it yields one error naming
		/// UniqueId when it is Guid.Empty and nothing otherwise.
		/// </summary>
		IEnumerable<ValidationResult> IValidatableObject.Validate(ValidationContext validationContext)
		{
			if (this.UniqueId.Equals(Guid.Empty))
				yield return new ValidationResult("UniqueId MUST NOT be Guid.Empty!",
					new[] {"UniqueId"});
		}

		#endregion further NotMapped stuff

		#region Clone support

		/// <summary>
		/// Copies only the scalar settings, UniqueId included, into a new proxy from the target
		/// context; CategoryId, the creator and all related collections stay unset.
		/// </summary>
		public override Category CloneStorageValues(DoublePicsEntities targetContext)
		{
			var c = targetContext.Categories.Create();
			c.UniqueId = this.UniqueId;
			c.AllowMultiple = this.AllowMultiple;
			c.Color = this.Color;
			c.ForceSpecific = this.ForceSpecific;
			c.FreeTextInput = this.FreeTextInput;
			c.Name = this.Name;
			c.NumpadToggle = this.NumpadToggle;
			c.SortOrder = this.SortOrder;
			return c;
		}

		#endregion Clone support
	}
}
