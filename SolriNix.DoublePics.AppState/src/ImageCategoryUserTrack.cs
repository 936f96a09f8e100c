/*
 * Lazily loads the change history of one category for one file and optional slot, grouped by
 * category value, without blocking the caller. The first read of HistoryGroups starts a background
 * database query and returns null. When the query finishes, a PropertyChanged notification makes
 * bindings read the property again, and that read returns the finished list. The loader is created
 * once per instance and is never reset, so later database changes are not picked up.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.DoublePics;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.StoreModel;
using JetBrains.Annotations;
using static SolriNix.Common.PureNotifyPropertyChangedBase;

namespace SolriNix.DoublePics.AppState
{
	public class ImageCategoryUserTrack : PureNotifyPropertyChangedBase
	{
		private readonly AppState appState;
		private readonly long fileId;
		private readonly long? slotNumber;
		private readonly long categoryId;
		/// <summary>
		/// Stays null until the first read of HistoryGroups; after that it marks that the load was
		/// started and holds its result.
		/// </summary>
		private Task<List<CategoryHistoryByValue>> historyLoader;
			

		public ImageCategoryUserTrack(AppState appState, long fileId, long? slotNumber, long categoryId)
		{
			this.appState = appState;
			this.fileId = fileId;
			this.slotNumber = slotNumber;
			this.categoryId = categoryId;
		}

		public List<CategoryHistoryByValue> HistoryGroups
		{
			get
			{
				if (historyLoader == null)
				{
					historyLoader = appState.ContextAccessor.ExecuteAgainstContextAsync(
						DbMessage.SortingAIStatisticsOfCategoryTitle.Translate2FS(),
						context =>
						{
							// The query expressions capture these locals rather than the instance
							// fields.
							var fileID = fileId;
							var slotNr = slotNumber;
							var catId = categoryId;
							return context.DB.ImageCategories
								.Where(ic => ic.FileId == fileID)
								.Where(ic => ic.ImageId == slotNr || (slotNr == null && ic.ImageId == null))
								.Where(ic => ic.CategoryId == catId)
								.OrderByDescending(ic => ic.TimestampUtc)
								.AsEnumerable()
								.GroupBy(ic => ic.CategoryIndex)
								.Select(g => new CategoryHistoryByValue(g))
								.OrderByDescending(chbv => chbv.CurrentlyEnabled)
								.ThenBy(chbv => chbv.CategoryValue.Name)
								.ToList();
						},
						true,
						DispatcherPriority.Normal);

					// The continuation is scheduled on the synchronization context of the thread
					// doing the first read, so that read must happen on a thread that has one,
					// such as the UI thread; the notification then runs on that thread.
					historyLoader.ContinueWith(task => this.OnPropertyChanged(icut => icut.HistoryGroups), TaskScheduler.FromCurrentSynchronizationContext());

					return null;
				}

				// Later reads while the query is still running also return null, and they do not
				// start a second load.
				if (historyLoader.IsCompleted)
				{
					return historyLoader.Result;
				}

				return null;
			}
		}
	}
}
