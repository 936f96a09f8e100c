/*
 * Lists server exports in a data grid whose three detail columns follow the ShowDetailsColumns
 * property. The property raises PropertyChanged through ChangeAndNotify, and the event delegate is
 * also exposed through INotifyPropertyChangedEventHandlerAccess. Whenever the grid's data context
 * changes, the number column's sort direction is cleared and set to descending once rendering has
 * run.
 */
using System;
using System.ComponentModel;
using System.Windows;
using SolriNix.Common;

namespace SolriNix.DoublePics.Cockpit.Presenters
{
    public partial class ServerExportsCollectionPresenter : INotifyPropertyChanged, INotifyPropertyChangedEventHandlerAccess
    {
        public ServerExportsCollectionPresenter()
        {
            InitializeComponent();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        PropertyChangedEventHandler INotifyPropertyChangedEventHandlerAccess.InternalExposedEventhandler => PropertyChanged;

        /// <summary>
        /// Defaults to Visible, the enum's zero value, so the detail columns start shown.
        /// </summary>
        private Visibility showDetailsColumns;

        public Visibility ShowDetailsColumns
        {
            get => showDetailsColumns;
            set
            {
                // When ChangeAndNotify reports no change, the columns keep their current
                // visibility.
                if (!this.ChangeAndNotify(ref showDetailsColumns, value, x => x.ShowDetailsColumns))
                {
                    return;
                }
                colSourceTarget.Visibility = value;
                colSize.Visibility = value;
                colUser.Visibility = value;
            }
        }

        private void DataGrid_OnDataContextChanged(Object sender, DependencyPropertyChangedEventArgs e)
        {
            // Clearing first and setting descending only after a Render-priority pass makes the
            // second assignment a real change, applied after the grid has taken the new data.
            numberColumn.SortDirection = null;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => numberColumn.SortDirection = ListSortDirection.Descending));
        }
    }
}
