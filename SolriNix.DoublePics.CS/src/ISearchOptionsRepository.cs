/*
 * A store of compare options by kind (SearchJobDetails keeps them in its job details): TryGet
 * gives the stored options of the template's kind and option id, or null when there are none.
 */
using SolriNix.DoublePics.Core;

namespace SolriNix.DoublePics.CS
{
	public interface ISearchOptionsRepository
	{
		T TryGet<T>(T defaultTemplate) where T : CompareOptionsBase;
	}
}
