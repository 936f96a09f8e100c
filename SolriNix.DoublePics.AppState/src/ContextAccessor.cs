/*
 * Runs the library's database work on the accessor's context thread. Each public method wraps its
 * work in a lambda that ExecuteAgainstContext runs with a WorkContext holding the
 * DoublePicsEntities instance. The recursive methods pass folder trees to RecursiveOperations, and
 * predicates decide which files and folders take part. The owning AppState supplies the processing
 * flag and the search cleanup, so calls that use it must come before Dispose clears it. At
 * shutdown DoSaveChanges saves and then detaches every tracked entity.
 */
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools;
using SolriNix.EF.Tools46;
using JetBrains.Annotations;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using Xceed.FileSystem;
using static SolriNix.DoublePics.LogicalModel.RecursiveOperations;

namespace SolriNix.DoublePics.AppState
{
	public sealed class ContextAccessor : ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>, IDisposable
	{
		/// <summary>
		/// Cleared by Dispose. ExportFilesRecursively and RemoveRecursively copy it into a local so
		/// that their lambdas capture that local.
		/// </summary>
		private AppState owner;

		public ContextAccessor(AppState owner, DoublePicsDb connection, [NotNull] string niceName, [NotNull] Func<Exception, bool> exceptionHandler, System.Threading.Thread guiThread) :
			base(connection, niceName, exceptionHandler, guiThread)
		{
			this.owner = owner;
		}

		public void DeleteExport([NotNull] ServerExport export, [CanBeNull] IProgressCallback pcb)
		{
			pcb.SetProgressText(DbMessage.PleaseWaitNow);
			// The queue entry gets an already translated label, while the lambda sets the progress
			// text again once the work starts on the context thread.
			this.ExecuteAgainstContext(DbMessage.DatabaseEntityDeletingServerExport.Translate2FS(export.Name), context =>
			{
				pcb.SetProgressText(DbMessage.DatabaseEntityDeletingServerExport, export.Name);
				// An export that this context does not track cannot be removed from it, since EF
				// throws on Remove for a detached entity, so the method returns without saving.
				if (context.DB.Entry(export).State == EntityState.Detached)
					return;
				context.DB.ServerExports.Remove(export);
				context.DB.SaveChanges();
			}, AsyncMode.SYNCHRONOUS, DispatcherPriority.Normal);
		}

		public void WorkOnFilesRecursively(
			[NotNull] IFolderStatProvider folder,
			[CanBeNull] IProgressCallback pcb,
			[NotNull] WorkerCallback worker,
			Predicate<File> fileFilter = null,
			AsyncMode asyncMode = AsyncMode.SYNCHRONOUS)
		{
			pcb.SetProgressText(DbMessage.PleaseWaitNow);
			// The work item label is built from the worker delegate's ToString, so it shows the
			// delegate type and not a folder.
			this.ExecuteAgainstContext(FormattableStringFactory.Create("Folder-WorkOnFilesRecursively: {0}", worker), context =>
			{
				pcb.SetProgressText(Message.GatheringInfo);
				RecursiveOperations.WorkOnFilesRecursively(folder, context, pcb, worker, fileFilter);
			}, asyncMode, DispatcherPriority.Normal);
		}

		public int ExportFilesRecursively([NotNull] IFolderStatProvider folder, [CanBeNull] IProgressCallback pcb, [NotNull] FileExportSettings settings, [NotNull] out IList<Tuple<AbstractFile, AbstractFile, Exception>> failedFiles)
		{
			var appState = this.owner;
			// The worker is disposed when the using block ends, right after the int overload below
			// returns. The out parameter hands the worker's FailedFiles list to the caller.
			using (FileExportSettings.InternalWorker internalWorker = settings.CreateWorker())
			{
				failedFiles = internalWorker.FailedFiles;
				// file filter: is it not deleted in the DB and does it really exist in the filesystem?
				return this.WorkOnFilesRecursively(folder, pcb, internalWorker.ChunkCallback, file => appState.IsFlaggedForProcessing(file) && (file.ToVfs()?.Exists ?? false));
			}
		}

		public int WorkOnFilesRecursively([NotNull] IFolderStatProvider folder, [CanBeNull] IProgressCallback pcb, [NotNull] WorkOnFilesCallback worker, Predicate<File> fileFilter = null)
		{
			pcb.SetProgressText(Message.GatheringInfo);

			var result = 0;

			// The result is read after ExecuteAgainstContext returns, so this overload relies on
			// the lambda having run by then. If it has not, the method returns 0.
			this.ExecuteAgainstContext(pcb, context =>
			{
				result = SolriNix.DoublePics.LogicalModel.RecursiveOperations.WorkOnFilesRecursively(folder, context, pcb, worker, fileFilter);
			}, DispatcherPriority.Normal);

			return result;
		}

		public int RemoveRecursively([NotNull] IFolderFilterProvider folder, IProgressCallback pcb, FolderJustCheckInfo justCheckInfo = null, Predicate<Folder> folderFilter = null, Predicate<File> fileFilter = null)
		{
			var appState = this.owner;
			pcb.SetProgressText(Message.GatheringInfo);
			int result = 0;
			this.ExecuteAgainstContext(pcb, context =>
			{
				result = SolriNix.DoublePics.LogicalModel.RecursiveOperations.RemoveRecursively(folder, context, pcb, justCheckInfo, folderFilter, fileFilter);
				// When justCheckInfo is given the walk only checks, and the cleanup below is
				// skipped.
				if (justCheckInfo != null)
					return;
				// From here on cancellation is refused, so the search-result cleanup is not cut
				// off after the removals have happened.
				pcb.NotifyNotCancelableAnyMore();
				pcb.SetProgressText("...cleanup...");
				appState.SearchPreparation.RemoveEmptySearchResults(context.DB);
			}, DispatcherPriority.Normal);
			return result;
		}

		/// <summary>
		/// Only drops the AppState reference.
		/// </summary>
		public void Dispose()
		{
			this.owner = null;
		}

		/// <summary>
		/// Holds a result, and its finalizer cancels the tracked work item if that item is still
		/// queued. Dropping the last reference to an unneeded result therefore also drops its
		/// pending database work.
		/// </summary>
		private sealed class CancelOnFinalizeObjectWrapper<T> : GenericObjectWrapper<T>
		{
			private ContextAccessorWorkItem cawi;

			public CancelOnFinalizeObjectWrapper(T dataObj)
				: base(dataObj)
			{
			}

			~CancelOnFinalizeObjectWrapper()
			{
				cawi?.CancelIfPendingInQueue();
			}

			public void TrackWorkItem(ContextAccessorWorkItem cawi)
			{
				this.cawi = cawi;
			}
		}

		[NotNull]
		public GenericObjectWrapper<TOutput> CreateWeakReferencedAsyncTask<TInput, TOutput>(FormattableString statusText, [CanBeNull] TInput input, [NotNull] Func<WorkContext, TInput, TOutput> transformer, DispatcherPriority priority = DispatcherPriority.Normal)
			where TInput : class
			where TOutput : class
		{
			#region sanity checks
			if (transformer == null)
				throw new ArgumentNullException(nameof(transformer));
			// A delegate with a Target, such as an instance method or a closure, could keep the
			// caller's objects alive from the queue. Only static delegates pass, so the work links
			// to the result through the weak reference alone.
			if (transformer.GetInvocationList().Any(d => d.Target != null))
				throw new ArgumentException("The delegate must be entirely static for the weak-reference to work!", nameof(transformer));
			#endregion

			var result = new CancelOnFinalizeObjectWrapper<TOutput>(null);
			// The continuation holds only this weak reference, so the wrapper can be collected
			// while the work is pending. The continuation runs on the caller's synchronization
			// context, which must exist, and sets DataObj there. Until then DataObj is null.
			WeakReference<GenericObjectWrapper<TOutput>> targetReference = new WeakReference<GenericObjectWrapper<TOutput>>(result);
			ContextAccessorWorkItem workItem;
			this
				.ExecuteAgainstContextAsync(statusText, context => transformer(context, input), true, out workItem, priority)
				.ContinueWith(task =>
				{
					GenericObjectWrapper<TOutput> targetObject;
					if (targetReference.TryGetTarget(out targetObject))
						targetObject.DataObj = task.Result;
				}, TaskScheduler.FromCurrentSynchronizationContext());
			// The work item only exists after the call above returns, so it is attached to the
			// wrapper here.
			result.TrackWorkItem(workItem);

			return result;
		}

		protected override void OnWorkItemDone(ContextAccessorWorkItem cawi, DoublePicsEntities context)
		{
			// The bool is discarded. In EF6, HasChanges runs DetectChanges unless automatic
			// detection is off, so tracked edits are picked up before the base handling.
			context.ChangeTracker.HasChanges();
			base.OnWorkItemDone(cawi, context);
		}

		protected override DoublePicsEntities CreateContextFromConnectionData(DoublePicsDb connectionData, bool isCloning)
		{
			return connectionData.CreateContext();
		}

		protected override int DoSaveChanges(DoublePicsEntities context, bool isShuttingDown)
		{
			int result = context.SaveChanges(true);

			if (isShuttingDown)
			{
				// Lösung aus http://stackoverflow.com/a/8457630
				// Alternativ auch: http://stackoverflow.com/a/36020386
				ObjectContext objectContext = ((IObjectContextAdapter)context).ObjectContext;
				context.ChangeTracker.DetectChanges();
				// Reverse buffers all entries first, so detaching inside the loop does not change
				// the sequence being walked.
				foreach (DbEntityEntry entry in context.ChangeTracker.Entries().Reverse())
				{
					object entity = entry.Entity;
					if (entry.State != EntityState.Unchanged)
						logger.Error("entity '{0}' is dirty ({1}) after SaveChanges!", entity, entry.State);

					IDetachable entityAsDetachable = entity as IDetachable;
					if (entityAsDetachable != null && entityAsDetachable.DetachPreventingUsageCounter != 0)
						logger.Warn("detachable entity {0} has still {1} references!", entityAsDetachable, entityAsDetachable.DetachPreventingUsageCounter);

					// Each detach is tried on its own, so one failure is logged without stopping
					// the rest.
					try {
						objectContext.Detach(entity);
					} catch (Exception ex) {
						logger.Error(ex, "Could not detach: {0}", entity);
					}
				}
			}

			// The count comes from the save, made before any entity was detached.
			return result;
		}

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
	}
}
