/*
 * Keeps one ImageCategoryController per category (the items of this collection) in step with the
 * user's current image selection. AttachToSelection stores the new selection, mirrors its Files
 * into a hash set and cancels any queued attach. It then either attaches every child on the
 * calling thread, or queues the work as an AttachContext on the ContextAccessor and clears
 * pendingAttach on the dispatcher once the task finishes. OnNotifyImageCategoriesChanged re-runs
 * the attach when another activator reports changes to files that overlap the selection.
 * Selection-related property changes are raised after every attach.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.DoublePics.AppState
{
	/// <summary>
	///		Controller for attaching selected FileInformations to all Category.
	/// </summary>
	/// <remarks>
	///		This class is a controller between the ImageCategoriesBar and ImageCategoryController.
	/// </remarks>
	[PublicAPI]
	public partial class ImageCategoriesController : ObservableCollection<ImageCategoryController>
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		///		Contains the context object for an attach operation that has been queued but not yet picked up by the ContextAccessor
		///		thread.  Since AttachToSelection will always cancel the pending operation, this will normally be null.
		/// </summary>
		private AttachContext pendingAttach;

		/// <summary>
		///		The set of Files that we're using as the input for calculation by the imgcat pipeline.  Compared with AffectedFiles.
		/// </summary>
		private readonly HashSet<File> selectedFiles = new HashSet<File>();

		/// <summary>
		///		Contains the calculated selection (immutable array).
		/// </summary>
		/// <remarks>The default is an empty array, not null.</remarks>
		private ImmutableArray<FileInformation> selection = ImmutableArray<FileInformation>.Empty;

		/// <summary>
		///		Initializes a new instance of the <see cref="ImageCategoriesController"/> class.
		/// </summary>
		/// <param name="appState"></param>
		public ImageCategoriesController(AppState appState)
		{
			// The CategoriesReloaded subscription is a strong reference and is only undone by
			// DisconnectFromEvents. ImageCategoriesChanged goes through WeakEventManager, so
			// AppState does not keep this controller alive through that event.
			AppState = appState;

			// hook into the event to get informed about possible changes to the imgcat's lists
			appState.CategoryController.CategoriesReloaded += CategoryControllerOnCategoriesReloaded;

			// hook into the AppState for informing others about own changes
			WeakEventManager<AppState, ImageCategoriesChangedEventArgs>.AddHandler(appState, nameof(appState.ImageCategoriesChanged), OnNotifyImageCategoriesChanged);
		}

		/// <summary>
		///		Gets the AppState object using this instance.
		/// </summary>
		public AppState AppState { get; }

		/// <summary>
		///		Gets whether the user has selected more than one Image.
		/// </summary>
		public bool IsMultiSelection => selection.Length > 1;
		
		/// <summary>
		///		Gets the number of images selected by the user.
		/// </summary>
		public int SelectionCount => selection.Length;

		/// <summary>
		///		Gets the File that is selected by the user, or null if zero or multiple files are selected.
		/// </summary>
		public FileInformation SingleSelectedFile => (selection.Length == 1) ? selection.Single() : null;

		/// <summary>
		///		Gets whether a deferred AttachToSelection operation is still in progress.
		/// </summary>
		/// <value>
		///		This is true immediately after AttachToSelection is called for a situation where the work was done on the
		///		ContextAccessor thread (i.e. asynchronously) if the operation has been queued but not yet completed.
		/// <para/>
		///		This becomes false once all of the ImageCategoryControllers have their AttachedFiles and already-attached Files.
		/// <para/>
		///		If the work was done synchronously (without queuing it) this will never be true.
		/// </value>
		public bool IsAttaching => pendingAttach != null;

		/// <summary>
		///		Cycles the Category Value state of a Category that has the specified numpad number associated with it.
		/// </summary>
		/// <param name="numpadValue">
		///		Contains the value typed on the numpad (1, 2, 3, 5, ...)
		/// </param>
		/// <remarks>
		///		If no Category exists with the specified value as a numpad value, nothing is done.
		///		<para/>
		///		Also nothing is done if there is no selection, i.e. an empty selection.
		/// </remarks>
		public void ToggleNumpadCategory(byte numpadValue)
		{
			// A numpad key does nothing while no image is selected.
			if(selection.Length == 0)
				return;

			// Every category whose NumpadToggle equals the value is toggled, so two categories
			// sharing a number both cycle.
			foreach(var category in this)
				if(category.Source.Category.NumpadToggle == numpadValue)
					category.ToggleNumpadCategory();
		}

		#region Internal methods

		/// <summary>
		///		Attaches the specified array of FileInformation to all Categories.
		/// </summary>
		/// <param name="newSelection">
		///		The new selection.  This value can be null or empty, which indicates that the user didn't select anything.
		/// </param>
		/// <returns>The <see cref="FileInformation"/> array that was previously selected.</returns>
		internal ImmutableArray<FileInformation> AttachToSelection(ImmutableArray<FileInformation>? newSelection)
		{
			try
			{
				var oldSelection = selection;

				// A null argument becomes the empty array, so selection never holds a default
				// array and Length is always safe to read.
				selection = newSelection ?? ImmutableArray<FileInformation>.Empty;
				// selectedFiles is rebuilt to match selection exactly, because
				// OnNotifyImageCategoriesChanged uses it for its overlap test.
				selectedFiles.Clear();
				selectedFiles.UnionWith(selection.Select(fi => fi.File));

				// remove the pending attach thing, whether it is pending or complete
				DisposableHelpers.DisposeAndSetNull(ref pendingAttach);

				// do it on the current thread if there's no ContextAccessor
				if(SelectionCount == 0 || AppState.ContextAccessor == null)
				{
					// On this synchronous path the children get a null dispatcher, and
					// pendingAttach is already null, so IsAttaching reports false.
					foreach(var category in this) category.AttachToSelection(selection, null);
					return oldSelection;
				}

				// otherwise run it in the ContextAccessor thread where it belongs
				var pending = pendingAttach = new AttachContext(this, out var task);
				task.ContinueWith(
					t =>
					{
						// A canceled task was replaced by a newer attach, which now owns
						// pendingAttach, so there is nothing to clear.
						if(t.IsCanceled)
							return;

						// The reset and the IsAttaching notification are marshalled to the
						// dispatcher at Input priority instead of running on the worker thread.
						AppState.Dispatcher?.InvokeAsync(() =>
						{
							// If the action already ran, then pendingAttach == null, and thus the current pendingAttach may not be for this case.
							// But in that case IsAttaching will be false anyway, so there's no point in telling the world that it changed.
							if(pendingAttach != pending) return;
							pendingAttach = null;
							OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsAttaching)));
						}, DispatcherPriority.Input);
					}
				);

				return oldSelection;
			}
			finally
			{
				// These run on both paths, and also when an exception escapes, so bindings always
				// re-read all four properties.
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsMultiSelection)));
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(SelectionCount)));
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(SingleSelectedFile)));
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsAttaching)));
			}
		}

		/// <summary>
		/// Only the strong subscription needs removing; the weak ImageCategoriesChanged handler
		/// does not hold this instance.
		/// </summary>
		internal void DisconnectFromEvents()
		{
			AppState.CategoryController.CategoriesReloaded -= CategoryControllerOnCategoriesReloaded;
		}

		#endregion
		#region Event handling

		private void OnNotifyImageCategoriesChanged(object sender, ImageCategoriesChangedEventArgs e)
		{
			// Handle the Notify event thing
			logger.Trace("OnNotifyImageCategoriesChanged {0} for {1}", e.AffectedFiles?.Count ?? 0, e.Activator);
			// Events are ignored while nothing is selected, and when this controller raised them
			// itself.
			if(selection.Length == 0 || e.Activator == this) return;
			// Null AffectedFiles means only the category list changed, so the attach always
			// re-runs. Otherwise Overlaps is called on the larger set, so the smaller one is
			// enumerated: 1000 affected files against 3 selected means 3 lookups. No overlap means
			// the selection is unaffected.
			if(e.AffectedFiles != null &&
				!((e.AffectedFiles.Count > selectedFiles.Count) ? e.AffectedFiles.Overlaps(selectedFiles) : selectedFiles.Overlaps(e.AffectedFiles))
				)
				return;

			// Re-attaches the unchanged selection to refresh the children; the returned old
			// selection is not needed here.
			AttachToSelection(selection);
		}

		#endregion
		#region QueuedAttachOperation class

		/// <summary>
		///		This class is used for attaching FIs and ripping out the work from the main thread.
		/// </summary>
		private sealed class AttachContext : IDisposable
		{
			/// <summary>
			///		This contains the direct children that should be called.
			/// </summary>
			private readonly ImageCategoryController[] children;

			/// <summary>
			///		Contains the selection object,
			/// </summary>
			private readonly ImmutableArray<FileInformation> selection;

			/// <summary>
			///		Contains the WorkItem object that is used with the AppState.ContextAccessor.
			/// </summary>
			private readonly SolriNix.EF.Tools.ContextAccessorWorkItem cawi;

			/// <summary>
			/// Dispose sets this flag on the calling thread, and the queued work reads it between
			/// children. Once it is set, the remaining children are skipped and the work returns
			/// false.
			/// </summary>
			private bool isCancelled;

			/// <summary>
			///		Initializes a new instance of the <see cref="AttachContext"/> class.
			/// </summary>
			/// <param name="owner"></param>
			/// <param name="task">will be set to the Task that has been queued.</param>
			public AttachContext([NotNull] ImageCategoriesController owner, out Task task)
			{
				// Children and selection are snapshotted so the queued work is not affected by
				// later changes to the collection or to owner.selection.
				children = owner.ToArray();
				selection = owner.selection;
				logger.Debug("attaching to {0} FIs (async in ContextAccessor)", owner.SelectionCount);

				var appState = owner.AppState;

				// Unlike the synchronous path, each child receives the dispatcher here. cawi is
				// kept so Dispose can pull the item back out of the queue.
				task = appState.ContextAccessor.ExecuteAgainstContextAsync($"ICsC attach {owner.SelectionCount} files", wc =>
				{
					foreach(var child in children)
					{
						// The flag is checked only before each child, so a child that is already
						// attaching runs to completion.
						if(isCancelled) return false;
						child.AttachToSelection(selection, appState.Dispatcher);
					}

					return true;
				}, true, out cawi, DispatcherPriority.Normal);
			}

			/// <summary>
			/// Cancels both ways: a still-queued item is dropped, and a running loop stops at its
			/// next child.
			/// </summary>
			void IDisposable.Dispose()
			{
				isCancelled = true;
				cawi.CancelIfPendingInQueue();
			}
		}

		#endregion
	}
}
