/*
 * Backs a picker for a server integration point for one category. The constructor resolves the
 * category's server id and starts an asynchronous fetch of the integration structure, exposed as a
 * TaskMonitor for binding without waiting. Choosing a point calls the caller's handler, and
 * PointSelected is raised only when the handler returns true. Name feeds the ExpectedXmlId preview
 * for a value being created.
 */
using SolriNix.Common;
using SolriNix.Public.DoublePics.REST;
using SolriNix.Public.DoublePics.REST.Types.Integration;
using SolriNix.Public.DoublePics.REST.Types;
using SolriNix.DoublePics.StoreModel;
using SolriNix.WPF.Controls;
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace SolriNix.DoublePics.AppState.UserFeedback
{
    public class IntegrationPointSelectorContext : PureNotifyPropertyChangedBase
    {
        public IntegrationPointSelectorContext(CategoryInfo source, bool isCreatingNewValue, Func<IntegrationPoint, IntegrationPointSelectorContext, bool> selectionHandler)
        {
            this.Source = source;
            this.IsCreatingNewValue = isCreatingNewValue;
            // The command is disabled for a null point.
            this.PointSelectedCommand = DirectCommand.Create<IntegrationPoint>(ip =>
            {
                if(selectionHandler(ip,this))
                    this.PointSelected?.Invoke(this, EventArgs.Empty);
            }, ip => ip != null);
            // AppState is reached through Source, so Source must be assigned before this line.
            var serverConnection = this.AppState.ServerConnection;
            this.IntegrationCategoryServerId = serverConnection.GetIntegrationCategoryServerId(source.Category);
            var structureTask = serverConnection.Communicator.GetIntegrationPointsAsync(this.IntegrationCategoryServerId, false, null);
            this.Structure = structureTask.CreateMonitor();
        }
        public event EventHandler PointSelected;
        public bool IsCreatingNewValue { get; }
        public ICommand PointSelectedCommand { get; }

        public CategoryInfo Source { get; }

        private string name;
        public string Name
        {
            get { return name; }
            set
            {
                // ExpectedXmlId is computed, so its notification is raised by hand, and only when
                // Name actually changes.
                if (this.ChangeAndNotify(ref this.name, value, x => x.Name))
                { 
                    this.OnPropertyChanged(x => x.ExpectedXmlId);
                }
            }
        }
        
        public string ExpectedXmlId => CategoryValue.GetSafeXmlId(this.Name);

        public TaskMonitor<List<IntegrationStructure>> Structure { get; }

        internal AppState AppState => this.Source.CategoryController.AppState;

        internal long IntegrationCategoryServerId { get; }
    }
}
