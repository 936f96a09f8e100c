/*
 * The post-connect step, run inside the context accessor once the database is initialised: it
 * reads the database's identity, gives every known hash generator its hash source and reads them,
 * sets up the hash tree storage from the configured folders, pairs the database's patterns with
 * the collection's handlers, fills the four observable collections and reloads the controllers.
 * With the server feature and a configured, enabled server, the server connection is built, its
 * status read and, as configured, filters and categories are synchronised. Finally the folder
 * tree is reloaded (blocking in wait mode), and on the synchronization context the connect
 * notification ends and ReconnectComplete is raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.FolderContentSearch;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.AppState
{
	public partial class AppState
	{
		private void ConnectedEvent(DoublePicsEntities context, bool waitMode)
		{
			this.DbGuid = context.DBGUID;
			// Every hash generator the program knows gets its hash source (MD5 switched on), also
			// in databases made without them.
			HashGenerators.FillInMissingGenerators(context);
			context.SaveChanges();
			var dbHashSources = context.HashSources.OrderBy(hs => hs.HashId).ToList();
			this.hashNames = dbHashSources.ToDictionary(hs => hs.HashId, hs => hs.Acronym);
			var hashSourceInfos = dbHashSources.Select(hs => new HashSourceInfo(this, hs)).ToList();
			this.Md5HashSource = hashSourceInfos.SingleOrDefault(hsi => hsi.HashSource.Acronym == "MD5");
			this.HashTreeStorageHashSource = hashSourceInfos.SingleOrDefault(hsi => hsi.HashSource.Acronym == Core.Hashing.HashTreeStorage.HashAcronym);

			this.Configuration.Reload(context, out var hashStoragePaths);
			var storageRoots = hashStoragePaths.EmptyIfNull().Where(p => !String.IsNullOrWhiteSpace(p)).ToList();
			this.HashTreeStorage = storageRoots.Count == 0 ? null : new Core.Hashing.HashTreeStorage(storageRoots[0], storageRoots.Skip(1));

			// Only patterns whose definition the collection holds with a handler take part.
			var patternCollection = this.Connection.PatternColl;
			this.PatternsWithHandlers = context.Patterns.ToList()
				.Select(p => new { Pattern = p, Info = patternCollection[p.UniqueId] })
				.Where(x => x.Info?.Handler != null)
				.ToDictionary(x => x.Pattern, x => x.Info);
			this.PatternsWithThumbs = this.PatternsWithHandlers
				.Where(kv => kv.Value.Handler.ThumbnailKind > PatternHandlerThumbnailKind.WithoutThumbnails)
				.ToDictionary(kv => kv.Key, kv => kv.Value);
			this.OnPropertyChanged(app => app.PatternCollection);

			this.SetHashSources(hashSourceInfos);
			this.CategoryController.Reload(context);
			var categories = this.CategoryController.Categories?.ToDictionary(ci => ci.Category.CategoryId) ?? new Dictionary<Int64, CategoryInfo>();
			this.SetHashSets(context.HashSets.ToList()
				.Select(hs => new HashSetInfo(this, hs, hs.CategoryId.HasValue ? categories.TryGetValue(hs.CategoryId.Value).Value : null))
				.ToList());
			this.SetServerExports(this.FeatureSet.FeatureServerConnection
				? context.ServerExports.ToList().Select(se => new ServerExportInfo(se, this)).ToList()
				: new List<ServerExportInfo>());

			if (this.FeatureSet.FeatureServerConnection && !this.Configuration.DisableServer.Value && !String.IsNullOrWhiteSpace(this.Configuration.ServerUri.Value)) {
				this.ServerConnection = new ServerConnection(this, context);
				if (this.ServerConnection.Communicator != null) {
					try {
						this.ServerConnection.ReloadStatus(context);
						if (this.ServerConnection.Status != null) {
							if (this.Configuration.SyncFilters.Value) {
								this.ServerConnection.SynchronizeFilters(context);
							}
							if (this.Configuration.SyncCategories.Value) {
								this.ServerConnection.SynchronizeCategories(context);
								this.CategoryController.Reload(context);
							}
						}
					} catch (Exception ex) {
						logger.Warn(ex, "server synchronization failed: {0}", ex.Message);
						this.ServerConnection.TrackAdditionalError(ex);
					}
				}
			}

			// Built after the server synchronisation, so the filters it brings in are listed too.
			var userId = this.Connection.CurrentUser?.UserId;
			this.SetStoredFilters(context.StoredFilters.Where(sf => sf.UserId == userId).ToList()
				.Select(sf => new StoredFilterInfo(sf, this.FolderTreeController))
				.ToList());

			this.SearchPreparation.Reload(context);
			this.FolderTreeController.Reload(waitMode, false);

			this.SynchronizationContext.Post(_ => {
				DisposableHelpers.DisposeAndSetNull(ref this.connectionBusyNotification);
				this.OnPropertyChanged(app => app.IsConnected);
				this.ReconnectComplete.Fire(this);
			}, null);
		}
	}
}
