/*
 * How a queued work item relates to the thread that queued it (see ContextAccessorWorkItem).
 */
namespace SolriNix.EF.Tools
{
	public enum ContextAccessorThreadImpact
	{
		/// <summary>Queued without the caller waiting for it.</summary>
		DependentAsync,
		/// <summary>Run inline on the accessor thread, inside another work item.</summary>
		NestedProcessing,
		/// <summary>Queued by the user interface thread, which waits for it.</summary>
		AsyncUpdate,
		/// <summary>Queued by another thread, which waits for it.</summary>
		OnOtherThread,
	}
}
