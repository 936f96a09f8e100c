/*
 * Interfaces of SolriNix.Common whose implementations live in this assembly (GroupCount,
 * GenericSelectableObject, TreeViewFixedNodeItem, the bounding check of AsAsyncPreloaded) or in the
 * parts that use it (the localized message tables).
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace SolriNix.Common
{
	public interface IGroupCount
	{
		object Key { get; }

		int Count { get; }
	}

	public interface IGroupCount<out T>
	{
		T Key { get; }

		int Count { get; }
	}

	public interface IGenericSelectableObject<out T>
	{
		event EventHandler SelectedChanged;

		T Data { get; }

		bool Selected { get; }
	}

	public interface ITreeViewFixedNodeItem
	{
		object Source { get; }

		object TemplateKey { get; }

		IEnumerable Items { get; }

		int ItemCount { get; }
	}

	public interface ITreeViewFixedNodeItem<out TSource, out TColl> : ITreeViewFixedNodeItem
	{
		new TSource Source { get; }

		new IEnumerable<TColl> Items { get; }
	}

	/// <summary>
	/// Limits how far a background feeder may run ahead: CanAdd decides whether one more input item
	/// may be converted and queued, the Notify methods track the queued items.
	/// </summary>
	public interface IBoundingCheck<in TIn, in TOut>
	{
		bool CanAdd(TIn item);

		void NotifyAdded(TOut item);

		void NotifyRemoved(TOut item);
	}

	/// <summary>
	/// A table of message texts (format patterns) keyed by the members of an enum.
	/// </summary>
	public interface ILocalizedMessages<TEnum>
	{
		string this[TEnum key] { get; }
	}
}
