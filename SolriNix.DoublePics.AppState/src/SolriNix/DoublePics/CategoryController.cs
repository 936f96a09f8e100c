/*
 * Keeps the list of image categories, the selected category and its editor, and carries out
 * saving, removing a category value and exporting hashes. Reload rebuilds the CategoryInfo list
 * from the database, carries over the statistics and restores the selection by id. Setting
 * SelectedCategory starts an asynchronous editor load, and only the newest load may publish its
 * result. Any change to the list goes through SetCategories or OnCategoriesReloaded, which post
 * the CategoriesReloaded event and the AllCategoryValues notification to the synchronization
 * context. Database work always runs inside AppState.ContextAccessor callbacks, mostly wrapped in
 * RunWithProgress.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Threading;

using JetBrains.Annotations;

using SolriNix.Basal.DataTypes;
using SolriNix.Common;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.DoublePics.AppState.UserFeedback;

using SolriNix.EF.Tools46; using LinqKit;

using NLog;

using Expression = System.Linq.Expressions.Expression;
using ParameterExpression = System.Linq.Expressions.ParameterExpression;

#endregion

namespace SolriNix.DoublePics
{
	namespace AppState
	{
		public class CategoryController :
			PureNotifyPropertyChangedBase
		{

			private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

			internal CategoryController( AppState appState )
			{
				this.AppState = appState;
			}

			public AppState AppState { get; }

			#region Categories

			private CategoryInfo selectedCategory;
			private ObservableCollection<CategoryInfo> categories;
			/// <summary>
			/// Cached property accessor handed to AppState.SetObservable, so replacing the
			/// collection raises a change for Categories.
			/// </summary>
			private static readonly PropCache<CategoryController, ReadOnlyObservableCollection<CategoryInfo>> CategoriesProp =
				Prop<CategoryController, ReadOnlyObservableCollection<CategoryInfo>>( () => cc => cc.Categories );


			/// <summary>
			/// Each get wraps the live collection in a new read-only view, so callers cannot add or
			/// remove items. It returns null before the first load and after Disconnect.
			/// </summary>
			public ReadOnlyObservableCollection<CategoryInfo> Categories => categories == null ? null : new ReadOnlyObservableCollection<CategoryInfo>( categories );

			/// <summary>
			/// Flattens every category's ValueStatistics into one sequence, or an empty one when
			/// nothing is loaded. Its change notice is raised only from OnCategoriesReloaded.
			/// </summary>
			public IEnumerable<CategoryValueStat> AllCategoryValues =>
				categories == null ? Enumerable.Empty<CategoryValueStat>() : categories.SelectMany( ci => ci.ValueStatistics );

			public CategoryInfo SelectedCategory {
				get => selectedCategory;
				// The change is announced before the editor is replaced. A non-null value starts
				// an asynchronous load that sets EditingData later. Null clears the editor at
				// once and discards a pending load. Assigning the same category again reloads it
				// from the database.
				set {
					selectedCategory = value;
					this.OnPropertyChanged( cc => cc.SelectedCategory );
					if (value != null)
						LoadFromDbObject( value );
					else
					{
						Interlocked.Increment( ref loadCycle );
						IsLoading = false;
						EditingData = null;
					}
				}
			}

			private CategoryEditor editingData;

			public CategoryEditor EditingData {
				get => editingData;
				private set => this.ChangeAndNotify( ref editingData, value, cc => cc.EditingData, neverSameValue: true );
			}

			private bool isSaving;

			public bool IsSaving {
				get => isSaving;
				private set => this.ChangeAndNotify( ref isSaving, value, cc => cc.IsSaving, neverSameValue: true );
			}
			
			internal event GenericObjectEventHandler<ICollection<CategoryInfo>> CategoriesReloaded {
				add {
					PrivateCategoriesReloaded += value;
					// A handler added after the list is loaded is called at once with the current
					// collection, so it still sees the initial state.
					if( categories != null ) value.FireIfNotNull( this, categories );
				}
				remove => PrivateCategoriesReloaded -= value;
			}

			private event GenericObjectEventHandler<ICollection<CategoryInfo>> PrivateCategoriesReloaded;

			#endregion  Categories

			#region Hash Export

			public HashSourceInfo SelectedExportHashSource {
				get => selectedExportHashSource;
				set => this.ChangeAndNotify( ref selectedExportHashSource, value, cc => cc.SelectedExportHashSource, neverSameValue: true );
			}
			private HashSourceInfo selectedExportHashSource;

			/// <summary>
			/// to be called by UI -- writes one file per category value into the target directory
			/// </summary>
			public int ExportHashes( string targetDir, IProgressCallback pcb )
			{
				// Fails before any progress text is shown if no hash source is selected.
				if( SelectedExportHashSource == null )
					throw new System.NullReferenceException( "No hash source selected!" );

				pcb.SetProgressText( DbMessage.ReadingCategoriesHashes );

				// The query and all file writing run inside one context call. The result is the
				// number of lines written, which is 0 when no hash matches.
				return AppState.ContextAccessor.ExecuteAgainstContext( $"Export hashes", context =>
				{
					var hashSourceId = SelectedExportHashSource.HashSource.HashId;

					pcb.SetProgressText( Message.RetrievingCategoryHashes );
					// Enabled top assignments are joined with their files' hashes from the
					// selected source. Each row holds the category id, the value index, the hash
					// bytes and the file size.
					var queryHashes = context.DB.ImageCategories
						.WhereIsEnabledAndTop()
						.SelectMany( ic => ic.Image.File.Hashes, ( ic, h ) => new { ic, h } )
						.Where( pair => pair.h.SourceId == hashSourceId )
						.Select( x => new
						{
							x.ic.CategoryId,
							x.ic.CategoryIndex,
							Hash = x.h.Value,
							FileSize = x.ic.Image.File.Size
						} );

					// The count is taken before Distinct. It only sets the progress total and
					// allows an early exit, so it can be larger than the number of lines written.
					var count = queryHashes.CountSQLiteIndexFriendlyWithoutGrouping(System.Threading.CancellationToken.None);
					if( count == 0 )
						return 0;

					// The key packs CategoryId above 16 bits and adds Index. For example, category
					// 3 with index 5 gives 3*65536+5 = 196613. Keys stay distinct only while Index
					// is below 65536.
					var lookup = context.DB.CategoryValues.ToDictionary( cv => ( cv.CategoryId << 16 ) + cv.Index );

					// The ordering keeps each value's rows contiguous, so the loop opens every
					// target file exactly once. Distinct drops identical rows.
					var orderedQueryHashes = queryHashes.Distinct().OrderBy( x => x.CategoryId ).ThenBy( x => x.CategoryIndex ).ThenBy( x => x.Hash ).ThenBy( x => x.FileSize );

					int pos = 0;
					pcb.SetProgressText( "Exporting {0:n0} hashes", count );
					StreamWriter writer = null;
					CategoryValue categoryValue = null;
					foreach( var hash in orderedQueryHashes )
					{
						// After a cancel, the open file is still disposed below, and pos counts
						// only the lines already written.
						if( pcb.IsCanceled )
							break;
						// The post-increment reports progress at rows 1, 257, 513 and so on, which
						// keeps UI updates rare.
						if( pos++ % 256 == 0 )
							pcb.SetProgress( pos, count );
						// A change of category id or index marks the start of a new value: the
						// previous writer is closed and a new file is opened.
						if( categoryValue == null || categoryValue.CategoryId != hash.CategoryId || categoryValue.Index != hash.CategoryIndex )
						{
							DisposableHelpers.DisposeAndSetNull( ref writer );
							// A row whose key has no CategoryValue throws KeyNotFoundException and
							// ends the export.
							categoryValue = lookup[( hash.CategoryId << 16 ) + hash.CategoryIndex];
							// The name is "Name [XmlId].acronym" with a lower-case acronym and
							// invalid characters replaced by '_'. For example, value "A/B" with
							// XmlId x1 and acronym MD5 gives "A_B [x1].md5". CreateText overwrites
							// an existing file.
							var filename = FileSystemTools.ReplaceInvalidFileNameChars( $"{categoryValue.Name} [{categoryValue.XmlId}].{SelectedExportHashSource.HashSource.Acronym.ToLowerInvariant()}", replacement: '_' );
							writer = System.IO.File.CreateText( System.IO.Path.Combine( targetDir, filename ) );
						}
						writer.Write( Hash.BytesToString( hash.Hash ) );
						writer.Write( ' ' );
						// Each line is the hash string, a space and the size as 16 upper-case hex
						// digits. For example, a size of 1024 is written as 0000000000000400.
						writer.Write( hash.FileSize.ToString( "X16" ) );
						writer.WriteLine();
					}
					// Closes the last file, on normal completion and after a cancel alike.
					DisposableHelpers.DisposeAndSetNull( ref writer );
					pcb.SetProgress( pos, count );
					return pos;
				}, priority: DispatcherPriority.Normal );
			}

			#endregion

			#region New Category

			public void InitializeNewCategory()
			{
				// Clearing the selection also clears the editor. The new editor has no source
				// category.
				SelectedCategory = null;
				EditingData = new CategoryEditor( this, null );
			}

			/// <summary>
			/// A new category can be started when not saving and no unsaved new category is open. A
			/// null selection with an existing editor means a new category is already being edited.
			/// </summary>
			public bool CanInitializeNew() => ( SelectedCategory != null || EditingData == null ) && !IsSaving;

			#endregion

			#region Data Access

			/// <summary>
			/// Registers a value created elsewhere with all counts at zero and adds it to its
			/// CategoryInfo. The category must already be in the loaded list, otherwise ci is null.
			/// If the same category is open in the editor, a row is appended so the editor shows
			/// the new value.
			/// </summary>
			internal CategoryValueStat TrackCreatedAdHocCategoryValue( CategoryValue cv, CategoryInfo category )
			{
				var cvi = new CategoryValueStat( cv, category );
				cvi.TrackFolderCount( 0 );
				cvi.TrackHistoryCount( 0 );
				cvi.TrackUsageCount( 0 );

				var ci = categories.SingleOrDefault( info => info.Category == cv.Category );
				ci.AddCategoryValue( cvi );
				CreatedAdHocCategoryValue.FireIfNotNull( this, cvi );
				if( EditingData != null && SelectedCategory != null && SelectedCategory.Category == cv.Category )
					EditingData.Values.Add( EditingData.CreateValueEditor( cv ) );
				return cvi;
			}

			internal event GenericObjectEventHandler<CategoryValueStat> CreatedAdHocCategoryValue;

			/// <summary>
			/// IsSaving is reset in finally, so the flag is cleared even when saving throws.
			/// </summary>
			internal void SaveToDbObject( CategoryEditor data )
			{
				try
				{
					IsSaving = true;
					AppState.UserFeedback.RunWithProgress(
						pcb =>
						{
							pcb.SetProgressText( "saving category '{0}'", data.Name );
							AppState.ContextAccessor.ExecuteAgainstContext( pcb, context =>
							{
								// With no selection this is a new category: a CategoryInfo is
								// built for it, and the entity is attached only if Save left it
								// detached.
								var info = this.selectedCategory;
								var category = data.Save( context.DB );
								if( info == null )
								{
									info = new CategoryInfo( this, category );
									info.FinalizeCounters();
									if( context.DB.Entry( info.Category ).State == EntityState.Detached )
										context.DB.Categories.Add( info.Category );
								}
								context.DB.SaveChanges();
								// The field is set without notification or editor load. Reload
								// then reads it as the last selection, reselects it by id and so
								// loads a fresh editor for the saved category.
								selectedCategory = info;
								EditingData = null;
								Reload( context.DB );
							}, priority: DispatcherPriority.Normal );
						}, title: "DB activity" );
				}
				finally
				{
					IsSaving = false;
				}
			}

			/// <summary>
			/// Reference counts collected in one context pass. They decide which confirmation
			/// question is shown before removal.
			/// </summary>
			private class RefCounters
			{
				public int ConsumingExports { get; set; }
				public int Folders { get; set; }
				public int HashSetEntries { get; set; }
				public int ActiveImages { get; set; }
				public int HistoryImages { get; set; }
			}

			internal bool RemoveOrReplaceWithUserFeedback( CategoryValue toremove )
			{
				var categoryId = toremove.CategoryId;
				// The folder ids are copied before removal because removal clears
				// toremove.Folders. They are needed afterwards to invalidate those folders in the
				// tree snapshot.
				var folderIds = new List<long>( toremove.Folders.Count );
				folderIds.AddRange( toremove.Folders.Select( folder => folder.FolderId ) );
				var result = RemoveOrReplaceWithUserFeedbackInternal( toremove );
				// Single throws unless exactly one loaded CategoryInfo has this category id. When
				// the removed value had Index 0, the whole CategoryInfo is dropped from the list.
				var ci = categories.Single( info => info.Category.CategoryId == categoryId );
				if( result && toremove.Index == 0 )
					categories.Remove( ci );
				if( result )
				{
					var snap = AppState.FolderTreeController.CurrentSnapshot;
					if( snap != null )
						foreach( var folderId in folderIds )
							snap.TryGetFolder( folderId )?.InvalidateFolderCategorization();

					ci.InvalidateValueCount();
					OnCategoriesReloaded();
				}
				return result;
			}

			private bool RemoveOrReplaceWithUserFeedbackInternal( CategoryValue toremove )
			{
				// Counting runs in its own background-priority context, before any question is
				// asked. If it leaves counters null, the method returns false without asking or
				// deleting.
				RefCounters counters = null;
				AppState.UserFeedback.RunWithProgress( 
					pcb => AppState.ContextAccessor.ExecuteAgainstContext( pcb, wc =>
					{
						// db operations must happen inside a database context, so we
						// load the reference counters here
						var activeKind = (short)ImageCategoryHistorySourceType.HACTIVECATEGORY;
						var entry = wc.DB.Entry(toremove);
						entry.Collection( CategoryValue.ConsumingExportsExpression ).LoadIfNotLoaded();
						entry.Collection( CategoryValue.FoldersExpression ).LoadIfNotLoaded();
						entry.Collection( CategoryValue.HashSetEntriesExpression ).LoadIfNotLoaded();
						entry.Collection( CategoryValue.AssignmentsExpression ).LoadIfNotLoaded();

						// Assignments are counted per SourceType. A kind with no entries leaves
						// its count at 0, the default from TryGetValue.
						var kinds = toremove.Assignments.GroupBy( ic => ic.SupersededById == null ? activeKind : (short)ImageCategoryHistorySourceType.HHISTORY ).Select( g => new { Kind = g.Key, Count = g.Count() } ).ToDictionary( a => a.Kind, a => a.Count );
						kinds.TryGetValue( activeKind, out var activeCount );
						kinds.TryGetValue( (short)ImageCategoryHistorySourceType.HHISTORY, out var historyCount );
						var c = new RefCounters();
						c.ConsumingExports = toremove.ConsumingExports.Count;
						c.Folders = toremove.Folders.Count;
						c.HashSetEntries = toremove.HashSetEntries.Count;
						c.ActiveImages = activeCount;
						c.HistoryImages = historyCount;
						counters = c;
					}, priority: DispatcherPriority.Background ) , title: "checking usage" );
				if( counters == null )
					return false;
				bool query;
				// When only history tracks refer to the value, a short question is asked.
				// Otherwise every reference count is listed. Both questions default to No.
				if( counters.ConsumingExports + counters.Folders + counters.HashSetEntries + counters.ActiveImages == 0 )
				{
					query = true;
					AppState.UserFeedback.ShowYesNoQueryMessageBox( 
						ref query, showCancelButton: false, title: TitleOrCaption.DeleteCategory, 
						message: $"There exist only history tracks ({counters.HistoryImages:n0}) for this category value.\r\nContinue with removing?"
					);
				}
				else
				{
					query = false;
					AppState.UserFeedback.ShowYesNoQueryMessageBox( ref query, showCancelButton: false, title: TitleOrCaption.DeleteCategory,
						message:
						$"Value is referenced by {counters.ConsumingExports} exports, {counters.Folders} folders, {counters.HashSetEntries} hashset-entries, {counters.ActiveImages} active images and {counters.HistoryImages} history entries.\r\nReally delete without replacement?"
					);
				}
				if( !query )
					return false;
				// The value is removed with no replacement, so all links are cleared rather than
				// moved.
				AppState.UserFeedback.RunWithProgress( 
					pcb => AppState.ContextAccessor.ExecuteAgainstContext( pcb, wc => 
						RemoveCategoryValue( pcb, wc, toremove, null ),
						priority: DispatcherPriority.Normal ),
						title: null );
				return true;
			}

			/// <summary>
			/// Removes a value in steps: first its assignments, then its links are cleared or moved
			/// to the replacement, then the value and, if it was the last one, its category.
			/// Finally the loaded CategoryInfo is updated.
			/// </summary>
			void RemoveCategoryValue( IProgressCallback pcb, ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext wc, CategoryValue toremove, [CanBeNull] CategoryValue replacement )
			{
				var context = wc.DB;

				// 1. load all references
				var entry = context.Entry( toremove );
				entry.Collection( CategoryValue.ConsumingExportsExpression ).LoadIfNotLoaded();
				entry.Collection( CategoryValue.FoldersExpression ).LoadIfNotLoaded();
				entry.Collection( CategoryValue.HashSetEntriesExpression ).LoadIfNotLoaded();
				entry.Collection( CategoryValue.AssignmentsExpression ).LoadIfNotLoaded();

				// 2. save the latest active track for each image and remove all assignments
				var ups = new Dictionary<long, ImageCategory>( toremove.Assignments.Count );
				// Dictionary.Add throws if two enabled top assignments share an image id, so at
				// most one is expected per image.
				foreach( var ic in toremove.Assignments.Where( ImageCategory.IsEnabledAndTopPredicate ).Where( ic => ic.ImageId != null ) )
				{
					ups.Add( ic.ImageId.Value, ic );
				}
				// The count is taken before RemoveRange and passed to SaveChangesLazy as the
				// number of pending changes.
				var cancount = toremove.Assignments.Count;
				context.ImageCategories.RemoveRange( toremove.Assignments );
				wc.SaveChangesLazy( cancount );

				if( replacement == null )
				{
					// 3. remove direct links and hash set entries
					toremove.Folders.Clear();
					toremove.HashSetEntries.Clear();
				}
				else
				{
					// 3. move direct links and hash set entries to the replacement
					foreach( var fn in toremove.Folders.ToArray() )
					{
						fn.CategoryValue = replacement;
						wc.SaveChangesLazy();
					}
					foreach( var hse in toremove.HashSetEntries.ToArray() )
					{
						hse.CategoryValues.Remove( toremove );
						hse.CategoryValues.Add( replacement );
						wc.SaveChangesLazy( 2 );
					}

					// 4. insert new category value into assignment history
					// but we add no new tracks for images that have tracks on top
					context.Connection.SetPurePrimaryKeyVirtualTableData( ups.Keys );
					var tops =
						from ic in context.Entry( replacement ).Collection( CategoryValue.AssignmentsExpression ).Query().Where( ImageCategory.IsTopExpression )
						where ic.ImageId != null
						select ic;
					var topsByImage = tops.FilterByVirtualPurePrimaryKeys( context, x => x.ImageId.Value ).ToDictionary( ic => ic.ImageId.Value, ic => ic );
					var time = DateTime.UtcNow;
					var pos = 0;
					foreach( var KV in ups )
					{
						pcb.SetProgress( ++pos, ups.Count );
						var imageId = KV.Key;
						var ic0 = KV.Value;
						// An image whose top track on the replacement is already enabled gets no
						// new track. A disabled top track is superseded by the new one. All new
						// tracks share one timestamp and the connection's current user.
						if( topsByImage.TryGetValue( imageId, out var ic1 ) && ic1.IsEnabled )
							continue;
						var ic = context.ImageCategories.Create();
						ic.AutoCreated = ic0.AutoCreated;
						ic.CategoryValue = replacement;
						ic.ImageId = imageId;
						ic.IsEnabled = true;
						ic.TimestampUtc = time;
						ic.User = wc.Accessor.ConnectionData.CurrentUser;
						if( ic1 != null )
						{
							ic1.SupersededBy = ic;
							wc.SaveChangesLazy( 2 );
						}
						else
							wc.SaveChangesLazy();
					}
				}

				// 5. remove consuming exports, the category value and the category it self if this was the last value 
				toremove.ConsumingExports.Clear();
				// The category is read before the value is removed, so its remaining Values count
				// can decide whether the category goes too.
				var category = toremove.Category;
				context.CategoryValues.Remove( toremove );
				if( category.Values.Count == 0 )
					context.Categories.Remove( category );

				context.SaveChanges();
				var info = categories.SingleOrDefault( ci => ci.Category == category );
				info.RemoveCategoryValue( toremove );

			}

			public void Reload( DoublePicsEntities context )
			{
				// Old infos are indexed by id so their statistics carry over. The former selection
				// is added even when it is no longer in the list.
				var oldItems = categories?.ToDictionary(ci => ci.Category.CategoryId) ?? new Dictionary<long, CategoryInfo>();
				var lastSelected = SelectedCategory;
				SelectedCategory = null; // HINT clear possibly selected category 
				if( lastSelected != null && !oldItems.ContainsKey( lastSelected.Category.CategoryId ) )
				{
					// the former category is no longer existing
					oldItems.Add( lastSelected.Category.CategoryId, lastSelected );
				}
				logger.Info( "loading Categories" );
				foreach( var cv in context.CategoryValues )
				{
					// An XmlId that is blank but not null is normalized to null.
					if( cv.XmlId != null && string.IsNullOrWhiteSpace( cv.XmlId ) )
						cv.XmlId = null;
				}
				// When the category feature is off, the list is empty. Otherwise categories are
				// read ordered by SortOrder, then Name, and become CategoryInfo objects in memory.
				var enumerable =
					from c in AppState.FeatureSet.FeatureCategories
						? context.Categories.OrderBy( cat => cat.SortOrder ).ThenBy( cat => cat.Name )
						: Enumerable.Empty<Category>()
					select CreateCategoryInfo( c, oldItems );
				// Ordering by a bool puts false first. The stable sort moves integration-path and
				// magic-server categories to the end and keeps the SortOrder/Name order within
				// each group.
				var filtered = enumerable.OrderBy( ci => ci.BuildsIntegrationPath || ci.IsMagicServerResultCategory );
				SetCategories( filtered );
				logger.Debug( "loaded {0} categories", categories.Count );
				if( lastSelected?.Category != null )
				{
					// Reselects by id. If the category is gone, SingleOrDefault yields null and
					// the editor stays cleared.
					SelectedCategory = categories.SingleOrDefault( ci => ci.Category.CategoryId == lastSelected.Category.CategoryId );
				}
				if( SelectedExportHashSource == null )
					SelectedExportHashSource = AppState.Md5HashSource;
			}

			private CategoryInfo CreateCategoryInfo( Category c, Dictionary<long, CategoryInfo> oldItems )
			{
				// Copies counters from the former info with the same id so reloading does not
				// reset the statistics.
				var ci = new CategoryInfo( this, c );
				if( oldItems.TryGetValue( c.CategoryId, out var former ) )
					ci.CloneStatisticsFrom( former );
				return ci;
			}

			#endregion

			#region Implementation Details

			/// <summary>
			/// Setting the list to null notifies CategoriesReloaded subscribers with null.
			/// </summary>
			internal void Disconnect() => SetCategories( null );

			private void SetCategories( IEnumerable<CategoryInfo> items )
			{
				AppState.SetObservable( this, items, ref categories, CategoriesProp );
				OnCategoriesReloaded();
			}

			void OnCategoriesReloaded()
			{
				// The collection is captured now, so the posted callback reports the list as of
				// this call even if it is replaced before the callback runs. The image-category
				// change notice is sent synchronously.
				var cats = categories;
				AppState.SynchronizationContext.Post(
					_ =>
					{
						this.PrivateCategoriesReloaded.FireIfNotNull( this, cats );
						this.OnPropertyChanged( cc => cc.AllCategoryValues );
						// The hash sets take the reloaded infos of their categories; nothing is saved.
						if( cats != null )
							foreach( var hsi in AppState.HashSets.EmptyIfNull() )
								hsi.CategoriesReloaded( cats );
					}, null );
				AppState.NotifyImageCategoriesChanged( null, this );
			}

			private void LoadFromDbObject( CategoryInfo source )
			{
				// Each call takes a new cycle number, and only the newest may set EditingData. An
				// older load returns null early in the worker or is skipped in the continuation,
				// and IsLoading stays true until the newest load finishes.
				var currentCycle = Interlocked.Increment( ref loadCycle ); // load cycle -- only update last finishing load result
				IsLoading = true;
				var loadTask = AppState.ContextAccessor.ExecuteAgainstContextAsync( $"load category #{source.Category.CategoryId}", context =>
				{
					if( loadCycle != currentCycle )
						return null;
					// The entity is reloaded from the database first, so the editor starts from
					// stored values rather than from unsaved tracked changes.
					context.DB.Entry( source.Category ).Reload();
					return new CategoryEditor( this, source );
				}, false, priority: DispatcherPriority.Normal );
				EditingData = null;
				loadTask.ContinueWith( task =>
				{
					if( loadCycle != currentCycle )
						return;
					// The result is published on AppState.SynchronizedTaskScheduler, so
					// EditingData and IsLoading change on the synchronized context.
					EditingData = task.Result;
					IsLoading = false;
				}, AppState.SynchronizedTaskScheduler );
			}

			private int loadCycle;

			public bool IsLoading {
				get => isLoading;
				private set => this.ChangeAndNotify( ref isLoading, value, cc => cc.IsLoading, neverSameValue: true );
			}
			private bool isLoading;

			#endregion  Implementation Details
		}
	}
}
