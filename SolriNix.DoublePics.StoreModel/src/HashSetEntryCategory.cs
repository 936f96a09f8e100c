/*
 * Names the columns of the HashSetEntryCategories link table between hash set entries and category
 * values. Entity Framework maps that table as the many-to-many link of HashSetEntryConfig, so this
 * class is not an entity; CompiledSqliteCommands writes its rows directly.
 */
namespace SolriNix.DoublePics.StoreModel
{
	public sealed class HashSetEntryCategory
	{
		public long HashSetId { get; set; }

		public long HashId { get; set; }

		public long CategoryId { get; set; }

		public short CategoryIndex { get; set; }
	}
}
