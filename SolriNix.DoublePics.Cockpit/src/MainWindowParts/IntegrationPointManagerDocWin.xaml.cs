/*
 * A document window that edits integration points through an IntegrationCategoryManager, with a
 * tree of nodes on the left and a details view on the right. The manager is given in the
 * constructor, becomes the DataContext for all bindings, and is disposed in NotifyClosed. So the
 * window owns it from construction to close. When the manager changes the selection from code, the
 * window moves tree focus and keyboard focus to that node.
 */
using System;
using ActiproSoftware.Windows.Controls.Docking;
using SolriNix.DoublePics.AppState;
using SolriNix.DoublePics.AppState.Overview;
using SolriNix.DoublePics.Cockpit.MergeDictionaries;
using SolriNix.Public.DoublePics.REST.Types.Integration;
using ICSharpCode.TreeView;
using System.Windows;
using System.Windows.Controls;
using static SolriNix.DoublePics.Cockpit.MergeDictionaries.PartOverviewResources;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts
{
    /// <summary>
    /// Half-generic document window for IntegrationCategoryManager, which can be specialized for the specific
    /// type of integration point: category, collection, probes...
    ///
    /// It needs a tree on the left and a details view on the right. The editing has to do the
    /// IntegrationCategoryManager.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    [CLSCompliant(false)]
    public partial class IntegrationPointManagerDocWin : DocumentWindow, IDocWindowCommunication
    {
        public IntegrationPointManagerDocWin(IntegrationCategoryManager manager)
        {
            InitializeComponent();

            // Adds two templates to the "automaticToolTipTemplates" dictionary, keyed by
            // DataTemplateKey, so they are picked by data type for IntegrationPointValue and
            // Integration. Add throws if a key already exists in that dictionary.
            ResourceDictionary automaticToolTipTemplates = (ResourceDictionary)this.Resources["automaticToolTipTemplates"];
            automaticToolTipTemplates.Add(new DataTemplateKey(typeof(IntegrationPointValue)), this.Resources["PointValueToolTipTemplate"]);
            automaticToolTipTemplates.Add(new DataTemplateKey(typeof(Integration)), this.Resources["IntegrationToolTipTemplate"]);
            // The XAML binds RootNode, SelectionPropertiesCallback and MasterDisplay on this same
            // manager instance.
            DataContext = Manager = manager;

            // This handler stays attached until NotifyClosed removes it, so the manager keeps a
            // reference to this window meanwhile.
            manager.SelectedNodeChangedByCode += ManagerOnSelectedNodeChangedByCode;
        }

        bool IDocWindowCommunication.IsDatabaseSpecific
        {
            get { return true; }
        }

        public IntegrationCategoryManager Manager { get; }

        bool IDocWindowCommunication.CanClose()
        {
            return true;
        }

        void IDocWindowCommunication.NotifyClosed()
        {
            // unbind data context to manager; the document window will perhaps remain existing after closing!
            this.DataContext = null;
            // Detach before Dispose so no focus handler runs on a window being torn down.
            Manager.SelectedNodeChangedByCode -= ManagerOnSelectedNodeChangedByCode;
            Manager.Dispose();
        }

        private void ManagerOnSelectedNodeChangedByCode(object sender, EventArgs e)
        {
            // The node is captured once so the deferred FocusNode below targets the same node even
            // if the selection changes meanwhile.
            IntegrationCategoryManager.WrappingSharpTreeNode focusNode = Manager.SelectedNode;
            stv.FocusNode(focusNode);
            // make sure key handling is also preferred by the treeview
            stv.Focus();
            System.Windows.Input.Keyboard.Focus(stv);
            // focus the node once more after the dispatcher has processed the pending work
            this.Dispatcher.InvokeAsync((() => stv.FocusNode(focusNode)));
        }

        private void FileInfoThumbSizeChanged(object sender, SizeChangedEventArgs e)
        {
            FrameworkElement el = (FrameworkElement)sender;
            var fi = (FileInformationBase)el.DataContext;
            // Elements without a FileInformationBase context, such as ones being recycled, are
            // ignored.
            if (fi == null) return;
            
            // as the element can be recycled (the same view is used for different file information records) the
            // NewSize cannot be used in this case! For example the no-preview view does not have the preview-sizes applied!
            SetFileInfoNewPreviewSize(fi, el, e.NewSize);
        }
    }
}
