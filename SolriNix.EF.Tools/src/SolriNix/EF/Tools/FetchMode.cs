/*
 * How entities are fetched for a query: NoTracking loads them without attaching them to the
 * context's change tracker.
 */
namespace SolriNix.EF.Tools
{
	public enum FetchMode
	{
		NoTracking,
	}
}
