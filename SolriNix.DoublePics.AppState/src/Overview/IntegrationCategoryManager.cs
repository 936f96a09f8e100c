/*
 * Builds a browsable tree of one category's integration structure from the server and keeps the
 * selection and its detail object in step with it. Refresh starts BuildViewModel in the
 * background, exposes the pending task through Structure, and then restores the previous selection
 * by FolderId once the new tree exists. The lookup tables valueDict and folderIdDict are rebuilt
 * on every refresh and shared with the nested node classes. Their rename, move and delete commands
 * call the server, update the local database and then call Refresh on the owning manager, so the
 * tree is always rebuilt from the server afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools46;
using SolriNix.Public.DoublePics.REST.Types.Categories;
using SolriNix.Public.DoublePics.REST.Types.Integration;
using SolriNix.WPF.Controls;
using ICSharpCode.TreeView;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.DoublePics.AppState.Overview
{
    [CLSCompliant(false)]
    public class IntegrationCategoryManager : PureNotifyPropertyChangedBase, IDisposable
    {
        /// <summary>
        /// Server-side id of the integration category, resolved once in the constructor and passed
        /// to every rename, move and delete call.
        /// </summary>
        private readonly long integrationCategoryServerId;
        private TaskMonitor<WrappingSharpTreeNode> structure;
        private WrappingSharpTreeNode                              selectedNode;
        /// <summary>
        /// Maps XmlId to the first value node that carries it. Refresh sets it to null until the
        /// new tree is built, so readers must await task first, as FocusValue does.
        /// </summary>
        private Dictionary<string, WrappingSharpTreeNode>          valueDict;
        /// <summary>
        /// Maps FolderId to its node for reselection after a rebuild. Refresh does not clear it, so
        /// it keeps the previous tree's entries until BuildViewModel replaces it.
        /// </summary>
        private Dictionary<long, WrappingSharpTreeNode>            folderIdDict;
        /// <summary>
        /// The latest build started by Refresh; FocusValue awaits it before using valueDict.
        /// </summary>
        private Task<WrappingSharpTreeNode>                        task;
        private object                                             selectedNodeDetails;

        public IntegrationCategoryManager(CategoryInfo source)
        {
            this.source               = source;
            var serverConnection = this.AppState.ServerConnection;
            // The constructor resolves the server id before Refresh, because BuildViewModel needs
            // it to load the integration points.
            integrationCategoryServerId = serverConnection.GetIntegrationCategoryServerId(source.Category);
            this.Refresh();
        }

        public event EventHandler SelectedNodeChangedByCode;

        /// <summary>
        /// Each read creates a new command; the Task that Refresh returns is discarded here.
        /// </summary>
        public ICommand RefreshCommand =>
            new DirectCommand(
                              () =>
                              {
                                  this.Refresh();
                              });

        public ICommand SelectNodeCommand =>
            new DirectCommand(
                              arg => this.SelectNode((WrappingSharpTreeNode)arg),
                              arg => arg is WrappingSharpTreeNode);

        private CategoryInfo source;

        public CategoryInfo Source
        {
            get
            {
                // Follows the Successor chain to its newest CategoryInfo and stores it, so later
                // reads are cheap. A change notification is raised only when the chain actually
                // moved.
                if (source.Successor == null) return source;

                while (source.Successor != null) source = source.Successor;
                this.OnPropertyChanged(icm => icm.Source);
                return source;
            }
        }

        [NotNull]
        public TaskMonitor<WrappingSharpTreeNode> Structure
        {
            get => this.structure;
            private set
                => this.ChangeAndNotify(ref this.structure, value, icm => icm.Structure);
        }

        /// <summary>
        /// Cached once for the type and reused on every set, instead of passing a new expression
        /// each time as Structure does.
        /// </summary>
        private static readonly PropCache<IntegrationCategoryManager, WrappingSharpTreeNode> SelectedNodeProp =
            Prop<IntegrationCategoryManager, WrappingSharpTreeNode>(() => icm => icm.SelectedNode);

        public WrappingSharpTreeNode SelectedNode
        {
            get => this.selectedNode;
            set
            {
                // Setting the same node again does nothing, so details are rebuilt only on a real
                // change.
                if (!this.ChangeAndNotify(ref this.selectedNode, value, SelectedNodeProp)) return;
                // Replacing the details hands the previous object to the SelectedNodeDetails
                // setter, which disposes it.
                this.SelectedNodeDetails = this.GetModelDetails();
            }
        }

        private static readonly PropCache<IntegrationCategoryManager, object> SelectedNodeDetailsProp =
            Prop<IntegrationCategoryManager, object>(() => icm => icm.SelectedNodeDetails);

        public object SelectedNodeDetails
        {
            get => this.selectedNodeDetails;
            private set
            {
                // The previous details are kept so they can be disposed only after the new value
                // has been stored and announced.
                var old = this.selectedNodeDetails;
                if (!this.ChangeAndNotify(ref this.selectedNodeDetails, value, SelectedNodeDetailsProp))
                    return;
                DisposableHelpers.DisposeIfDisposableAndSetNull(ref old);
            }
        }

        /// <summary>
        /// Goes through Source, so it always uses the controller of the newest successor.
        /// </summary>
        internal AppState AppState => this.Source.CategoryController.AppState;

        /// <summary>
        /// Only the current details object is released; the tree and its tasks are left as they
        /// are.
        /// </summary>
        public void Dispose() => DisposableHelpers.DisposeIfDisposableAndSetNull(ref this.selectedNodeDetails);

        /// <summary>
        /// Waits for the running build, then looks the XmlId up. If it is missing, one extra
        /// refresh is done before giving up with a WarningException. Example: a value created after
        /// the last build is found only after the second lookup.
        /// </summary>
        internal async void FocusValue(string xmlId)
        {
            await this.task;
            var focus = this.valueDict;
            if (!focus.TryGetValue(xmlId, out var node))
            {
                await this.Refresh();
                focus = this.valueDict;
            }
            if (!focus.TryGetValue(xmlId, out node))
                throw new WarningException($"There is no category value with XmlID '{xmlId}'!");
            this.SelectNode(node);
        }

        private void SelectNode([NotNull] WrappingSharpTreeNode node)
        {
            // The node is also expanded, so the selection is visible.
            if (node == null) throw new ArgumentNullException(nameof(node));

            logger.Trace("select node with model {0}", node.Model);
            node.IsExpanded = true;
            this.SelectedNode = node;
            // The event is raised through the app dispatcher so listeners, such as the view
            // scrolling to the node, run on the UI thread.
            SolriNixNullSafeEventHandlerFireHelperForWpf.FireSynchronized(this.SelectedNodeChangedByCode, this.AppState.Dispatcher, this);
        }


        private        Task            Refresh()
        {
            // The old selection's model is captured before clearing, because only its FolderId
            // survives into the new tree.
            var oldNode = this.SelectedNode?.Model as IIntegrationStructureCommons;
            // Clearing the selection first disposes the old details and keeps the view from
            // showing a node of the outgoing tree.
            this.SelectedNode = null;
            this.valueDict    = null;
            this.task         = this.BuildViewModel();
            this.Structure    = this.task.CreateMonitor();

            return this.task.ContinueWith(t =>
            {
                // If a node was already selected, for example by FocusValue, that choice wins and
                // nothing is restored.
                if (this.SelectedNode != null) return;

                // Runs once: it selects the node with the old FolderId if the new tree still has
                // it, otherwise the root returned by the build.
                while (true)
                {
                    if (oldNode != null
                     && this.folderIdDict.TryGetValue(oldNode.FolderId, out var oldFolder))
                    {
                        this.SelectNode(oldFolder);
                        break;
                    }

                    this.SelectNode(t.Result);
                    break;
                }
            }, this.AppState.SynchronizedTaskScheduler);
        }

        private async Task<WrappingSharpTreeNode> BuildViewModel()
        {
            // With ConfigureAwait(false) the rest of the build runs off the UI thread; only the
            // continuation in Refresh goes back to it.
            var intPoints =
                await this.AppState.ServerConnection.Communicator.GetIntegrationPointsAsync(
                                integrationCategoryServerId, true)
                        .ConfigureAwait(false);
            // The root wraps the CategoryInfo itself rather than an integration model, so both
            // lookup tables skip it and always start from its children.
            var root = new WrappingSharpTreeNode(this.Source, this);
            root.Children.AddRange(intPoints.Select(
                                                    node => new IntegrationStructureNode(node, this)));
            // Several nodes with the same XmlId are grouped and only the first is kept, so the
            // table never rejects duplicates.
            this.valueDict = root.Children.GetRecursive(n => n.Children, true, null)
                                 .OfType<WrappingSharpTreeNode>()
                                 .Where(n => n.Model is IntegrationPointValue)
                                 .GroupBy(n => ((IntegrationPointValue)n.Model).XmlId)
                                 .ToDictionary(g => g.Key, g => g.First());
            // Unlike valueDict this has no grouping, so two nodes with the same FolderId would
            // make ToDictionary throw and fail the whole build.
            this.folderIdDict = root.Children.GetRecursive(n => n.Children, true, null)
                                    .OfType<WrappingSharpTreeNode>()
                                    .Where(n => n.Model is IIntegrationStructureCommons)
                                    .ToDictionary(n => ((IIntegrationStructureCommons)n.Model).FolderId);

            return root;
        }

        private object GetModelDetails()
        {
            var model = this.selectedNode?.Model;
            if (model == null) return null;

            // Values and jobs get a folder loader that starts fetching at once; every other node
            // gets a NodeWrapper for the property grid.
            if (model is IIntegrationStructureCommons co
             && (co is IntegrationPointValue || co is Integration))
            {
                var serverFolderLoader =
                        new ServerFolderLoader(this.AppState, co.FolderId, this.selectedNode);
                serverFolderLoader.StartLoading();
                return serverFolderLoader;
            }

            return new NodeWrapper(this.selectedNode);
        }

        #region helper classes
        /// <summary>
        /// Base tree node that carries any model object and the manager that built it; the manager
        /// is how the node commands reach AppState and trigger refreshes.
        /// </summary>
        public class WrappingSharpTreeNode : SharpTreeNode, INotifyPropertyChangedEventHandlerAccess
        {
            internal WrappingSharpTreeNode(object node, IntegrationCategoryManager manager)
            {
                this.node    = node;
                this.Manager = manager;
            }

            private readonly object node;

            public ICommand ShowInDumpWindowCommand =>
                new DirectCommand(this.ShowInDumpWindow);

            public IntegrationCategoryManager Manager { get; }

            /// <summary>
            /// Empty for the root node; integration nodes override it with their model path.
            /// </summary>
            public virtual string FullPath => string.Empty;

            /// <summary>
            /// The model object itself is shown as the node text, so its ToString decides the
            /// label.
            /// </summary>
            public override object Text                   => this.node;
            protected override   object GetModel()        => this.node;

            PropertyChangedEventHandler INotifyPropertyChangedEventHandlerAccess.InternalExposedEventhandler =>
                    this.InternalExposedEventhandler;

            protected override void OnCollapsing()
            {
                base.OnCollapsing();
                // Collapsing a node also collapses all descendants, so they open collapsed when it
                // is expanded again.
                this.CollapseRecursivly();
            }

            protected virtual void ShowInDumpWindow()
            {
                // The root has no folder, so a null folder id with the label DB is used for the
                // dump.
                this.ShowInDumpWindow(null, "DB");
            }

            protected void ShowInDumpWindow(long? folderId, string name)
            {
                var appState = this.Manager.AppState;
                // Only the id request is awaited lazily; the continuation turns the ids into a
                // file info collection for that folder, and the window shows it when the task
                // completes.
                var dumpTask = appState.ServerConnection.Communicator
                                       .GetFileIdsAsync(null, folderId, null, CancellationToken.None)
                                       .ContinueWith(t => ServerFileInfoLoader.BuildCollection(appState, t.Result,
                                                             folderId));

                appState.UserFeedback.ShowLazyLoadingFileInfoDump(dumpTask, $"IN: {name}");
            }

            private void CollapseRecursivly()
            {
                this.IsExpanded = false;
                foreach (var child in this.Children.OfType<WrappingSharpTreeNode>())
                    child.CollapseRecursivly();
            }
        }

        public abstract class IntegrationNode : WrappingSharpTreeNode
        {
            protected IntegrationNode(IIntegrationStructureCommons node, IntegrationCategoryManager manager)
                    : base(node, manager)
            {
            }

            /// <summary>
            /// Hides the base Model with a typed view of the same stored object; the cast fails
            /// only if the node was built around another type.
            /// </summary>
            public new IIntegrationStructureCommons Model => (IIntegrationStructureCommons)base.GetModel();

            public override string FullPath => this.Model.FullPath;

            protected override void ShowInDumpWindow()
            {
                var node = this.Model;
                this.ShowInDumpWindow(node.FolderId, node.FullPath);
            }
        }

        public abstract class IntegrationNode<T> : IntegrationNode
                where T : IIntegrationStructureCommons
        {
            protected IntegrationNode(T node, IntegrationCategoryManager manager)
                    : base(node, manager)
            {
            }

            public new T Model => (T)base.GetModel();
        }

        public sealed class IntegrationStructureNode : IntegrationNode<IntegrationStructure>
        {
            public IntegrationStructureNode(IntegrationStructure node, IntegrationCategoryManager manager)
                    : base(node, manager)
            {
                // A structure node starts expanded only when its point has no values, so points
                // full of values stay folded.
                this.IsExpanded =
                        node.Point?.Values == null || !node.Point.Values.Any();
                // Child structures come first and the point's values after them, which gives the
                // display order.
                this.Children.AddRange(node.Children.EmptyIfNull()
                                           .Select(child => new IntegrationStructureNode(child, manager)));
                if (node.Point?.Values == null) return;

                this.Children.AddRange(node.Point.Values.Select(
                                                                value => new IntegrationValueNode(value, manager)));
            }
        }

        public sealed class IntegrationValueNode : IntegrationNode<IntegrationPointValue>
        {
            public IntegrationValueNode(IntegrationPointValue value, IntegrationCategoryManager manager)
                    : base(value, manager)
            {
                // A value with no job list gets no children, but stays a valid node.
                if (value.Jobs == null) return;
                this.Children.AddRange(value.Jobs.Select(
                                                         job => new IntegrationJobNode(job, manager)));
            }

            public ICommand ShowCategoryValueDumpWindowCommand =>
                    new DirectCommand(this.ShowDumpWindow);

            /// <summary>
            /// Opens the server dump for this value by XmlId, passing the category and value names
            /// for display.
            /// </summary>
            private void ShowDumpWindow()
            {
                var im  = this.Manager;
                var ipv = this.Model;
                var cat = im.Source.Category;
                im.AppState.ServerConnection.DumpCategoryContent(
                        ipv.XmlId, cat.Name, ipv.Name, false);
            }

            public ICommand RenameCommand =>
                    new DirectCommand(this.Rename);

            private void Rename()
            {
                var        ipv = this.Model;
                var        name = ipv.Name;
                var appState = this.Manager.AppState;
                var        ok = appState.UserFeedback.SimpleTextInputBox(
                                                                         TitleOrCaption.RenameFolderComponent.Translate(),
                                                                         UserQuestion.NewNameForFolderComponent.Translate(),
                                                                         ref name);

                // A cancelled dialog or an unchanged name ends the rename before any database or
                // server work.
                if (!ok || name == ipv.Name) return;

                appState.UserFeedback.RunWithProgress(pcb =>
                {
                    CategoryValue localCatVal = null;
                    pcb.SetProgressText("checking local DB");
                    ok = appState.ContextAccessor.ExecuteAgainstContext(pcb, wc =>
                    {
                        var db = wc.DB;
                        localCatVal =
                                db.CategoryValues.Single(cv => cv.XmlId == ipv.XmlId);
                        // Another index of the same category already using the new name is
                        // rejected, while the value itself is excluded.
                        if (db.CategoryValues.Any(cv => cv.CategoryId == localCatVal.CategoryId
                                                     && cv.Index     != localCatVal.Index
                                                     && cv.Value     == name))
                        {
                            throw new WarningException(
                                                       Message.CategoryValueExists.Translate(name));
                        }

                        // The XmlId that the new name would produce must not belong to another
                        // local value; a match with this value itself is allowed.
                        var expectedXmlId = CategoryValue.GetSafeXmlId(name);
                        var conflicting = db.CategoryValues.SingleOrDefault(cv => cv.XmlId == expectedXmlId);
                        if (conflicting == null || conflicting == localCatVal) return;

                        throw new WarningException(
                                                   $"The resulting XmlId '{expectedXmlId}' is already being used locally by '{conflicting.Name}'!");
                    });
                    // Cancelling during the check, or a failed check, stops here, so the server is
                    // never asked to rename.
                    if (pcb.IsCanceled || localCatVal == null || !ok) return;

                    // From here the server change is committed, so cancelling is turned off before
                    // the call.
                    pcb.NotifyNotCancelableAnyMore();
                    var newXmlId = appState.ServerConnection.Communicator.RenameCategory(
                                    this.Manager.integrationCategoryServerId,
                                    new RenameValueChallenge
                                    {
                                            UniqueId = localCatVal.UniqueId,
                                            OldName  = localCatVal.Value,
                                            OldXmlId = localCatVal.XmlId,
                                            NewName  = name
                                    }, null);
                    if (string.IsNullOrEmpty(newXmlId))
                        throw new InvalidOperationException("Server returned empty XmlID!?!");
                    // Tracking is updated for both ids: the old XmlId with a null point and the
                    // new XmlId with the value's parent point.
                    appState.ServerConnection.TrackCategoryValueCreatedOnIntegrationPoint(ipv.XmlId, null);
                    appState.ServerConnection.TrackCategoryValueCreatedOnIntegrationPoint(newXmlId, ipv.Parent);

                    appState.ContextAccessor.ExecuteAgainstContext(
                                    FormattableStringFactory.Create(
                                                                    "rename local category value"),
                                    wc =>
                                    {
                                        var db = wc.DB;
                                        // The local row is changed only after the server returned
                                        // the new XmlId, and the category controller is reloaded
                                        // from the same context.
                                        localCatVal.Value = name;
                                        localCatVal.XmlId = newXmlId;
                                        db.SaveChanges();
                                        appState.CategoryController.Reload(db);
                                    });
                }, null);

                // The tree is rebuilt after the progress run, whatever its result, so it shows the
                // server's current names.
                this.Manager.Refresh();
            }

            public ICommand MoveInStructureCommand =>
                    new DirectCommand(this.MoveInStructure);

            private void MoveInStructure()
            {
                // The selector calls MoveToSelectedPoint with the chosen point; the value's name
                // is preset in the dialog.
                var context = new IntegrationPointSelectorContext(this.Manager.Source, false, MoveToSelectedPoint)
                              {
                                      Name = this.Model.Name
                              };
                this.Manager.AppState.UserFeedback.SelectIntegrationPoint(context);
            }

            private bool MoveToSelectedPoint(IntegrationPoint targetPoint, IntegrationPointSelectorContext context)
            {
                var model    = this.Model;
                var srcPoint = model.Parent;
                // Moving to the point the value already sits under is refused before any question
                // is asked.
                if (targetPoint.FolderId == srcPoint.FolderId)
                    throw new WarningException(Message.AlreadyRelatedToIntegrationPoint.Translate());

                bool ok                 = false;
                var  appState           = context.AppState;
                appState.UserFeedback.ShowYesNoQueryMessageBox(ref ok, false, TitleOrCaption.Delete,
                                                               UserQuestion.MoveIcvFromTo.Translate(
                                                                                                    model.Name,
                                                                                                    srcPoint.FullPath,
                                                                                                    targetPoint.FullPath));
                // Returning false tells the selector that nothing was moved.
                if (!ok) return false;

                // The server move is described only by folder ids: the value's own folder, its
                // current point and the target point.
                var moveInfo = new IntegrationCategoryValueMoveInfo
                               {
                                       ValueFolderId  = model.FolderId,
                                       SourceFolderId = srcPoint.FolderId,
                                       TargetFolderId = targetPoint.FolderId
                               };
                var serverConnection = appState.ServerConnection;
                ok = appState.UserFeedback.RunWithProgress(pcb =>
                {
                    pcb.NotifyNotCancelableAnyMore();
                    serverConnection.Communicator.MoveIntegrationCategoryValue(
                                    context.IntegrationCategoryServerId, moveInfo);

                    // reload SharpTreeView
                    appState.SynchronizedTaskFactory.StartNew(
                                    () => this.Manager.Refresh()).Result.Wait();

                    // Refresh reselects by FolderId, so if the selected node is now the moved
                    // value its new parent is known; otherwise tracking and reload are skipped.
                    if (!(this.Manager.SelectedNode.Model is IntegrationPointValue icv)
                     || icv.FolderId != model.FolderId)
                        return;

                    serverConnection.TrackCategoryValueCreatedOnIntegrationPoint(icv.XmlId, icv.Parent);
                    appState.ContextAccessor.ExecuteAgainstContext(
                                    FormattableStringFactory.Create("reload categories after ICV move"),
                                    wc => appState.CategoryController.Reload(wc.DB));
                }, "Moving...");
                return ok;
            }

            /// <summary>
            /// The command is enabled only for the owner of a value that has no jobs.
            /// </summary>
            public ICommand DeleteCommand =>
                    new DirectCommand(
                                      _ => this.Delete(),
                                      _ => this.Model.Owner?.IsCaller == true
                                        && !this.Model.Jobs.EmptyIfNull().Any());

            private void Delete()
            {
                // Ownership is checked again here because Delete may run without the command's
                // CanExecute.
                if (this.Model.Owner?.IsCaller != true)
                    throw new WarningException("Only owners can remove their category values!");
                var ok       = false;
                var appState = this.Manager.AppState;
                appState.UserFeedback.ShowYesNoQueryMessageBox(ref ok, false,
                                                               TitleOrCaption.Delete,
                                                               UserQuestion.AreYouSureYouWantToDeleteX.Translate(
                                                                this.Model.Name, this.Model.Parent.FullPath));
                if (!ok) return;
                // The value is removed on the server first; the local categories are then
                // synchronized from the server and the controller reloaded.
                ok = appState.UserFeedback.RunWithProgress(pcb =>
                {
                    pcb.NotifyNotCancelableAnyMore();
                    var serverConnection = appState.ServerConnection;
                    serverConnection.Communicator.RemoveIntegrationCategoryValue(
                                    this.Manager.integrationCategoryServerId, this.Model);
                    appState.ContextAccessor.ExecuteAgainstContext(
                                    FormattableStringFactory.Create(
                                                                    "removing deleted local integration category value"),
                                    wc =>
                                    {
                                        var db = wc.DB;
                                        serverConnection.SynchronizeCategories(db);
                                        appState.CategoryController.Reload(db);
                                    });
                }, "Deleting...");
                // A failed or aborted removal leaves the tree and selection untouched.
                if (!ok) return;

                // let the manager node position be properly where it would have been
                this.Manager.selectedNode = this.Manager.folderIdDict[this.Model.Parent.FolderId];
                // Refresh also rebuilds valueDict and folderIdDict, so the deleted value
                // disappears from both.
                this.Manager.Refresh();
            }
        }

        public sealed class IntegrationJobNode : IntegrationNode<Integration>
        {
            public IntegrationJobNode(Integration job, IntegrationCategoryManager manager)
                    : base(job, manager)
            {
            }

            /// <summary>
            /// Enabled only for jobs whose owner is the caller.
            /// </summary>
            public ICommand DeleteCommand =>
                    new DirectCommand(_ => Delete(), _ => this.Model.Owner?.IsCaller == true);

            private void Delete()
            {
                if (this.Model.Owner?.IsCaller != true)
                    throw new WarningException("Only owners can remove their jobs!");

                var ok       = false;
                var appState = this.Manager.AppState;
                appState.UserFeedback.ShowYesNoQueryMessageBox(ref ok, false,
                                                               TitleOrCaption.Delete,
                                                               UserQuestion.AreYouSureYouWantToDeleteIntegrationJobX.Translate(
                                                                this.Model.Name, this.Model.Parent.FullPath));
                if (!ok) return;

                // Holds the count reported by the server, shown to the user after the refresh.
                var removed = 0;
                appState.UserFeedback.RunWithProgress(pcb =>
                {
                    pcb.NotifyNotCancelableAnyMore();
                    removed = appState.ServerConnection.Communicator.RemoveIntegrationJob(
                                    this.Manager.integrationCategoryServerId, this.Model);
                }, "Deleting...");

                // let the manager node position be properly where it would have been
                this.Manager.selectedNode = this.Manager.folderIdDict[this.Model.Parent.FolderId];
                // The tree is rebuilt even when the progress run did not finish, and the count
                // stays 0 if the server call never returned.
                this.Manager.Refresh();

                appState.UserFeedback.ShowInfoMessageBox(TitleOrCaption.Information,
                                                         $"{removed} items have been removed.");
            }
        }

        /// <summary>
        /// This class exists solely for the reason that <see cref="System.Windows.Controls.PropertyGrid"/> has pathetic support for
        /// properties of derived types, of wich it can only see the base implemented Properties and none of a more concrete
        /// implementation added by a derived type. Since model objects are hidden behind wrapping nodes in this code, wrapping
        /// the net again solves this nasty little problem. The (albeit updated) node object is exposed as it should be.
        /// </summary>
        public sealed class NodeWrapper : GenericObjectWrapper<WrappingSharpTreeNode>
        {
            public NodeWrapper(WrappingSharpTreeNode node) : base(node)
            {
                // The root node is no IntegrationNode, so this property is null for it.
                IntegrationNode = node as IntegrationNode;
            }

            public IntegrationNode IntegrationNode { get; }
        }

        /// <summary>
        /// Used by SelectNode to trace which model was selected.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        #endregion
    }
}
