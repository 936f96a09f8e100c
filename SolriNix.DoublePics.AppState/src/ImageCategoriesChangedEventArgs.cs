/*
 * Carries the ImageCategoriesChanged payload: the object that started the change, and the Files
 * whose attached category values changed. AffectedFiles is null when only the category list
 * changed. ImageCategoriesController uses Activator to skip its own events and AffectedFiles to
 * test overlap with its selection.
 */
using System;
using System.Collections.Generic;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.AppState
{
	/// <summary>
	///		Contains the event arguments for a <see cref="AppState.ImageCategoriesChanged"/>.
	/// </summary>
	[PublicAPI]
	public sealed class ImageCategoriesChangedEventArgs : EventArgs
	{
		/// <summary>
		///		Initializes a new instance of the <see cref="ImageCategoriesChangedEventArgs"/> class.
		/// </summary>
		/// <param name="activator">Contains the object that initiated the attach operation.  Must not be null.</param>
		/// <param name="affectedFiles">Contains an hash set with all Files that had One or more Category changed.  May be null.</param>
		public ImageCategoriesChangedEventArgs([NotNull] object activator, HashSet<File> affectedFiles)
		{
			Activator = activator;
			// The set is stored by reference, not copied, so handlers see any files added to it
			// while the event is being handled.
			AffectedFiles = affectedFiles;
		}

		/// <summary>
		///		Gets the object that triggered the calculate method.
		/// </summary>
		/// <remarks>
		///		This value mustn't be null.
		/// </remarks>
		[NotNull] public object Activator { get; }

		/// <summary>
		///		Gets the HashSet containing each File that had at least one Attached Category value changed, either as a result of the calculation, or due to an add or remove from the Database.
		/// </summary>
		/// <remarks>
		///		This value can be null, when the event has been fired due to only AllCategories having changed.
		///		<para/>
		///		As it is possible that values are added to this hashset during the notification event handling, the user must not assume that this hash will have a specific size when enumerating it (on which Enumerators can throw exceptions).
		/// </remarks>
		public HashSet<File> AffectedFiles { get; }
	}
}
