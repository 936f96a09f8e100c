/*
 * Wraps an ImageGroup for the result view. It snapshots the group's file infos, applies the
 * parent's hit sort order to the default view of the group's items, and offers previous and next
 * commands that move through the parent's view of all groups, fetched lazily on first need. It
 * derives the group's distinct category values and coloured categories. It turns the current
 * multi-selection into an immutable array of file infos for the parent's category panel, and
 * forwards false-positive changes for the selected images to the group.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Data;
using System.Windows.Input;

using SolriNix.Common;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.DoublePics.CSTypes;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.WPF.Controls;

using NLog;

namespace SolriNix.DoublePics.AppState.Search.Results
{
	[CLSCompliant(false)]
	public class ImageGroupWrapper : GenericObjectWrapper<ImageGroup>
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Fixed-size copy taken at construction; it also serves as the lock for building
		/// DistinctCategories.
		/// </summary>
		private readonly FileInformationBase[] fileInfos;

		private static readonly Func<ImageHit, IEnumerable<ImageCategory>> categoriesSelectorDelegate = ih => ih.Image.ImageCategories;
		private static readonly Func<ImageCategory, CategoryValue> categoryValueSelectorDelegate = ic => ic.CategoryValue;
		private static readonly Func<CategoryValue, Category> categorySelectorDelegate = cv => cv.Category;
		private static readonly Func<Category, Boolean> categoryColorPredicate = c => c.Color != null;

		private ObservableCollection<Object> multiSelection;
		private ListCollectionView groupsCollectionView;

		private List<CategoryValue> distinctCategories;

		// exclusively internal
		internal ImageGroupWrapper(ImageGroup group, ResultController parent) : base(group)
		{
			Parent = parent;
			// Parent must already be set here, since the sort settings are read from it.
			ApplyHitsSortOrder();

			Int32 fileInfosLength = group.Items.Count;
			fileInfos = new FileInformationBase[fileInfosLength];

			for (Int32 a = 0; a < fileInfosLength; a++)
			{
				fileInfos[a] = group.Items[a].FileInfo;
			}
		}

		#region Public properties
		public ICommand PreviousGroupCommand
		{
			get
			{
				EnsureCollectionViewCreated();

				// Declared as null first so the execute lambda can capture the command and refresh
				// its own enabled state after moving; each get builds a new command.
				DirectCommand command = null;

				command = new DirectCommand(
					_ => {
						groupsCollectionView.MoveCurrentToPrevious();
						command.OnCanExecuteChanged();
						Parent.NotifyListBoxesShouldSynchronize();
					},
					_ => groupsCollectionView.CurrentPosition > 0
				);

				return command;
			}
		}

		public ICommand NextGroupCommand
		{
			get
			{
				EnsureCollectionViewCreated();

				DirectCommand command = null;

				command = new DirectCommand(
					_ => {
						groupsCollectionView.MoveCurrentToNext();
						command.OnCanExecuteChanged();

						Parent.NotifyListBoxesShouldSynchronize();
					},
					_ => {
						// Enabled while a next item exists: position 3 of 5 gives 4 < 5, true;
						// position 4 gives false. The count is taken from the source collection,
						// not from the view.
						IList sourceCollection = (IList)groupsCollectionView.SourceCollection;
						
						return groupsCollectionView.CurrentPosition + 1 < sourceCollection.Count;
					}
				);

				return command;
			}
		}

		public ResultController Parent {get;}

		public HitListKind HitListKind
		{
			get
			{
				return ResultController.GetHitListKindFor(this);
			}
		}

		public Boolean LessThan10Items
		{
			get
			{
				return DataObj.Items.Count < 10;
			}
		}

		public ObservableCollection<Object> MultiSelection
		{
			get
			{
				return multiSelection;
			}
			set
			{
				multiSelection = value;
				this.OnPropertyChanged(igw => igw.MultiSelection);
			}
		}

		public List<CategoryValue> DistinctCategories
		{
			get
			{
				lock (fileInfos)
				{
					if (distinctCategories == null)
					{
						// Capacity comes from the group's distinct key count; the values are
						// deduplicated with Distinct under the lock, then cached for the wrapper's
						// lifetime.
						distinctCategories = new List<CategoryValue>(DataObj.DistinctCategoryCount);
						IEnumerable<CategoryValue> categoryValues = DataObj.Items.OfType<ImageHit>()
							.SelectMany(categoriesSelectorDelegate)
							.Where(ImageCategory.IsEnabledAndTopPredicate)
							.Select(categoryValueSelectorDelegate);

						distinctCategories.AddRange(categoryValues.Distinct());
					}
				}

				return distinctCategories;
			}
		}

		public List<Category> DistinctCategoriesWithColor
		{
			get
			{
				// Recomputed on every get; a category reached through several of its values
				// appears once.
				return DistinctCategories.Select(categorySelectorDelegate).Where(categoryColorPredicate).Distinct().ToList();
			}
		}
		#endregion
		#region Internal methods
		public void MultiSelectionOnCollectionChanged(IEnumerable<ImageHitBase> removedItems, IEnumerable<ImageHitBase> addedItems)
		{
			// Removed and added items feed only this trace; the selection is always rebuilt whole
			// from MultiSelection.
			logger.Trace("MultiSelectionOnCollectionChanged: -{0} / +{1}", removedItems?.Count() ?? 0, addedItems?.Count() ?? 0);

			ImmutableArray<FileInformation>? immutableSelection;

			if (multiSelection?.Count > 0)
			{
				ImmutableArray<FileInformation>.Builder builder = ImmutableArray.CreateBuilder<FileInformation>(multiSelection.Count);
				// Only hits whose FileInfo is a FileInformation are taken, so the builder may end
				// up below its initial capacity.
				builder.AddRange(multiSelection.OfType<ImageHitBase>()
					.Select(ih => new { ih, fi = ih.FileInfo as FileInformation })
					.Where(b => b.fi != null)
					.Select(b => b.fi));
				// MoveToImmutable requires Count to equal Capacity, hence the trim.
				builder.Capacity = builder.Count;
				immutableSelection = builder.MoveToImmutable();
			}
			else
			{
				// An empty or missing selection is passed on as null, not as an empty array.
				immutableSelection = null;
			}

			Parent.Categories.AttachToSelection(immutableSelection);
		}

		public Int32 ApplyFalsePositiveChangeOnSelection(FalsePositiveKind kind)
		{
			// MultiSelection must be set, or this dereferences null.
			ReadOnlyCollection<ImageSlot> images = (from ih in MultiSelection.OfType<ImageHit>() select ih.Image).ToList().AsReadOnly();
			return DataObj.ChangeFalsePositiveKind(images, kind);
		}

		internal IList<T> GetAllGroupsSorted<T>() where T : IHitGroup
		{
			EnsureCollectionViewCreated();

			// Returns a copy in view order; the cast throws if a view item is not a T.
			List<T> coll = new List<T>(groupsCollectionView.Count);
			coll.AddRange(groupsCollectionView.Cast<T>());

			return coll;
		}

		internal Boolean ApplyHitsSortOrder()
		{
			ICollectionView hitListCV = CollectionViewSource.GetDefaultView(DataObj.Items);
			// A null sort order falls back to the empty collection; the result says whether
			// ApplyTo reported a change.
			return (Parent.HitSortOrder ?? NamedSortDescriptionCollection.Empty).ApplyTo(hitListCV, Parent.InvertHitSortOrder);
		}
		#endregion

		private void EnsureCollectionViewCreated()
		{
			if (groupsCollectionView != null)
			{
				return;
			}

			// Fetched once and kept for the wrapper's lifetime.
			groupsCollectionView = Parent.GetSourceCollectionViewFor(DataObj);
		}
	}
}
