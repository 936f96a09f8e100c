/*
 * Shows one group of matching images in a list named hits and links that list to the group's
 * ImageGroupWrapper. When the list gets a wrapper as its data context, the list's SelectedItems
 * becomes the wrapper's MultiSelection, selection changes are forwarded to the wrapper, and the
 * wrapper's parent can ask the list to scroll its selection into view. The flag command works on
 * one hit or on a bound selection, changing each file once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SolriNix.DoublePics.AppState;
using SolriNix.DoublePics.AppState.Search.Results;
using NLog;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts.ImageSearchResultParts
{
    /// <summary>
    /// Interaktionslogik für ImageGroupPresenter.xaml
    /// </summary>
    public partial class ImageGroupPresenter
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public ImageGroupPresenter()
        {
            InitializeComponent();
            System.Diagnostics.Trace.WriteLine("ImageGroupPresenter ctor");
        }

        /// <summary>
        /// The wrapper currently attached, or null; it is kept so the next data-context change can
        /// detach from it first.
        /// </summary>
        private ImageGroupWrapper currentWrapper;

        private void ListBoxDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var listBox = (System.Windows.Controls.ListBox) sender;
            var imageGroupWrapper = e.NewValue as ImageGroupWrapper;
            // Detaching first clears the old wrapper's MultiSelection and unhooks the handler, so
            // a previous group neither sees this list's selection nor scrolls it.
            if (currentWrapper != null) {
                currentWrapper.MultiSelection = null;
                currentWrapper.Parent.ListBoxesShouldSynchronize -= ParentOnListBoxesShouldSynchronize;
                currentWrapper = null;
            }
            if (imageGroupWrapper == null)
                return;
            currentWrapper = imageGroupWrapper;
            // The cast passes the list's own SelectedItems reference, so the wrapper sees the live
            // selection.
            imageGroupWrapper.MultiSelection = (ObservableCollection<object>) listBox.SelectedItems;
            imageGroupWrapper.Parent.ListBoxesShouldSynchronize += ParentOnListBoxesShouldSynchronize;
        }

        private void ParentOnListBoxesShouldSynchronize(object sender, EventArgs eventArgs)
        {
            if (hits.SelectedItem != null)
                hits.ScrollIntoView(hits.SelectedItem);
        }

        private void FlagFileProcessingCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var lst = (e.Parameter as WPF.Controls.SimpleObjectBinder)?.Bound as IList;
            // Enabled for a lone ImageHit, or for a SimpleObjectBinder whose Bound list holds at
            // least one ImageHit; an empty list disables it.
            e.CanExecute = e.Parameter is ImageHit || (lst != null && lst.OfType<ImageHit>().Any());
        }

        private void FlagFileProcessingCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            bool forceFlag;
            IEnumerable<ImageHit> imageHits;
            // A hit passed directly is always toggled; only the binder path can force the flag,
            // via a Tag of "force".
            if (e.Parameter is ImageHit ih2)
            {
                forceFlag = false;
                imageHits = new[] {ih2};
            }
            else
            {
                // Note: data bound to the menu item
                var binder = (WPF.Controls.SimpleObjectBinder)e.Parameter;
                // Note: this is the selected listbox item
                var selection = (IList) binder.Bound;
                forceFlag = (string)binder.Tag == "force";
                imageHits = selection.OfType<ImageHit>();
            }
            // Grouping by file id changes each file once: three hits, two for file 7 and one for
            // file 9, give two groups, so file 7 is not toggled twice back to its old state.
            foreach (var grouping in imageHits.GroupBy(ih => ih.Image.FileId))
            { 
                var imageInfo = grouping.First().FileInfo;
                if (imageInfo != null)
                {
                        if (forceFlag)
                            imageInfo.FlaggedForProcessing = true;
                        else
                        imageInfo.ToggleFlaggedForProcessing();
                }
            }
        }

        private void ImageGroupPresenter_OnLoaded(object sender, RoutedEventArgs e)
        {
            logger.Debug("loaded");
        }

        private void ImageGroupPresenter_OnUnloaded(object sender, RoutedEventArgs e)
        {
            logger.Debug("unloaded");
        }

        private void ImageGroupPresenter_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            logger.Debug("DataContextChanged: {0}", e.NewValue);
        }

        private void Hits_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Without an attached wrapper, selection changes are dropped; otherwise only
            // ImageHitBase items are passed on.
            if (currentWrapper == null)
                return;
            currentWrapper.MultiSelectionOnCollectionChanged(e.RemovedItems?.OfType<ImageHitBase>(),
                                                             e.AddedItems?.OfType<ImageHitBase>());
        }
    }
}
