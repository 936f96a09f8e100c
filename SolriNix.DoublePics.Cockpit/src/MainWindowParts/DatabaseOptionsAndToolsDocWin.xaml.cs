/*
 * A document window with the database's settings (AppState.Configuration) in two tabs, the hash
 * tree storage folders and the server, and the tabs of the database's hash sources and hash sets.
 * The constructor replaces a tab's content with a brush
 * when its licensed feature is missing. The window is not database-specific, can always be closed,
 * and clears its DataContext on close.
 */
using ActiproSoftware.Windows.Controls.Docking;
using SolriNix.DoublePics.Cockpit.ToolClasses;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts
{
    /// <summary>
    /// Document window for the database options and tools; unlicensed features are replaced by a brush.
    /// </summary>
    public partial class DatabaseOptionsAndToolsDocWin : DocumentWindow, IDocWindowCommunication
    {
        public DatabaseOptionsAndToolsDocWin()
        {
            InitializeComponent();

            if (!CockpitLicense.Singleton.FeatureServerConnection)
            {
                // Only the server tab depends on the server connection license.
                ControlPreparations.ReplaceContentWithBrush(tabServer);
            }

            if (!CockpitLicense.Singleton.FeatureAdditionalHashes)
            {
                ControlPreparations.ReplaceContentWithBrush(tabHashTree);
            }
        }

        bool IDocWindowCommunication.IsDatabaseSpecific
        {
            get { return false; }
        }

        bool IDocWindowCommunication.CanClose()
        {
            return true;
        }

        void IDocWindowCommunication.NotifyClosed()
        {
            // Clearing DataContext detaches the bindings from the configuration.
            this.DataContext = null;
        }
    }
}
