/*
 * Direction of a usage counter change: one more user (+1) or one user less (-1). The other names
 * are the callers' names for the same two values.
 */
namespace SolriNix.EF.Tools
{
	public enum UsageChange
	{
		Inc = 1,
		Dec = -1,

		Increase = Inc,
		Increment = Inc,
		IncrementOnly = Inc,
		Attach = Inc,
		Used = Inc,

		Decrease = Dec,
		Decrement = Dec,
		Detach = Dec,
		Released = Dec,
	}
}
