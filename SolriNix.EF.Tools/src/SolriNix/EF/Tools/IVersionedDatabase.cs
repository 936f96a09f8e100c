/*
 * A context whose database carries a schema version (CurrentVersion, stored in the database) and
 * knows the version its code expects (CodeVersion); used by DatabaseVersionManager.
 */
namespace SolriNix.EF.Tools
{
	public interface IVersionedDatabase
	{
		int CurrentVersion { get; set; }

		int CodeVersion { get; }
	}
}
