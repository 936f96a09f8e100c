/*
 * Sets up a new, empty duplicate-image collection from user input and can also discover central
 * servers to link it to. The constructor starts server discovery and proposes a default name, and
 * the dialog binds to the properties and commands. Execute validates the name, then runs the
 * creation work under a progress callback. That work disconnects the current database, optionally
 * overwrites an existing collection, resets its patterns to factory defaults, and creates the
 * database, writing server settings when ConnectToServer is set. Discovery runs on a worker task
 * and posts each new server URI back to the UI synchronization context, where the first one found
 * can be preselected.
 */
namespace SolriNix.DoublePics.AppState.UserFeedback
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Input;

    using SolriNix.Common;
    using SolriNix.DoublePics.CorePatterns;
    using SolriNix.DoublePics.Core;
    using SolriNix.DoublePics.LogicalModel;
    using SolriNix.DoublePics.StoreModel.Helpers;
    using SolriNix.Public.DoublePics.REST;
    using SolriNix.WPF.Controls;

    public class NewDatabaseOptions : PureNotifyPropertyChangedBase
    {
        private bool isServerDiscoveryActive;
        private bool connectToServer;
        private string serverUri;
        private string destinationFolder;

        public NewDatabaseOptions(AppState appState)
        {
            this.AppState = appState;

            this.RediscoverServers();

            // The default name is the Windows user name followed by today's date in brackets, so a
            // fresh dialog always offers a non-empty name.
            this.Name = System.Environment.UserName + " [" + DateTime.Today.ToString("yyyy-MM-dd") + "]";
        }

        public ObservableCollection<string> DiscoveredServers { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Each read of this property builds a new command object.
        /// </summary>
        public ICommand RediscoverServersCommand => new DirectCommand(this.RediscoverServers);

        public ICommand SelectDirectoryCommand => new DirectCommand(this.SelectDirectory);

        public AppState AppState { get; }

        public string Name { get; set; }

        public string DestinationFolder
        {
            get { return this.destinationFolder; }
            set { this.ChangeAndNotify(ref this.destinationFolder, value, x => x.DestinationFolder); }
        }

        public bool ConnectToServer
        {
            get { return this.connectToServer; }
            // The stored value is ANDed with the server-connection feature flag, so setting true
            // while the feature is unavailable stores and notifies false.
            set { this.ChangeAndNotify(ref this.connectToServer, value && this.AppState.FeatureSet.FeatureServerConnection, x => x.ConnectToServer); }
        }

        public string ServerUri
        {
            get { return this.serverUri; }
            set { this.ChangeAndNotify(ref this.serverUri, value, x => x.ServerUri); }
        }

        public bool IsServerDiscoveryActive
        {
            get { return this.isServerDiscoveryActive; }
            // Only RediscoverServers sets this flag, and it uses it to refuse overlapping
            // discovery runs.
            private set { this.ChangeAndNotify(ref this.isServerDiscoveryActive, value, x => x.IsServerDiscoveryActive); }
        }

        /// <summary>
        /// Returns the collection's base file name, or null when the work returns early. The
        /// destination folder is created before the name is checked, so an empty name still leaves
        /// that folder behind.
        /// </summary>
        public string Execute()
        {
            var di = new DirectoryInfo(this.DestinationFolder);

            if (!di.Exists)
            {
                di.Create();
            }

            if (string.IsNullOrWhiteSpace(this.Name))
            {
                throw new WarningException("Name cannot be empty!");
            }

            this.Name = this.Name.Trim();

            string collectionBaseFileName = null;

            // Runs under RunWithProgress. Cancellation is honoured only up to
            // NotifyNotCancelableAnyMore, and after that point the work runs to completion or
            // returns only when the user declines an override.
            void WorkProc(IProgressCallback pcb)
            {
                pcb.SetProgressText(Message.Disconnecting);
                this.AppState.DisconnectIfConnected();

                if (pcb.IsCanceled)
                {
                    return;
                }

                pcb.NotifyNotCancelableAnyMore();

                pcb.SetProgressText(Message.CreatingCollection);

                // Forces pending finalizers to run after the disconnect, so objects released by it
                // are finalized before the collection files are created or overwritten.
                GC.Collect();
                GC.WaitForPendingFinalizers();

                // Invalid file-name characters become '-' and spaces become '_', so a name such as
                // "Jo Pics" gives the file base name "Jo_Pics" inside DestinationFolder.
                var fileSystemSafeName = this.Name.ReplaceInvalidFileNameChars('-').Replace(' ', '_');

                using (var coll = PatternCollection.Create(Path.Combine(this.DestinationFolder, fileSystemSafeName)))
                {
                    if (coll.Exists)
                    {
                        var doOverride = false;
                        // Send blocks until the message box on the UI context returns, so
                        // doOverride holds the user's answer when it is tested below.
                        this.AppState.SynchronizationContext.Send(
                            _ =>
                                this.AppState.UserFeedback.ShowYesNoQueryMessageBox(ref doOverride, false, TitleOrCaption.TitleWarning,
                                                                                    $"Database '{coll.BaseFilename}' already exists. Override and loose all existing data?"),
                            null);

                        if (!doOverride)
                        {
                            return;
                        }

                        // Only the files directly inside the special-files subdirectory are
                        // deleted, and its subfolders are left as they are.
                        foreach (
                            var fileInfo in new DirectoryInfo(coll.SpecialFilesSubdirectory).EnumerateFiles())
                        {
                            fileInfo.Delete();
                        }
                    }

                    coll.DisplayName = this.Name;

                    // ToList takes a snapshot first because RemovePattern changes the Patterns
                    // collection while it is being walked. Every pattern is then replaced by the
                    // factory defaults.
                    foreach (var toDelete in coll.Patterns.ToList())
                    {
                        coll.RemovePattern(toDelete);
                    }

                    Initializer.AddFactoryDefaultPatterns(coll);

                    coll.SaveSettings();

                    DoublePicsDb.CreateAndInitializeNewDb(
                        coll,
                        context =>
                        {
                            // The server link is stored only when the user chose it, using the
                            // display name as the integration id and enabling both remote-category
                            // options.
                            if (this.ConnectToServer)
                            {
                                context[DbSetting.IntegrationId, true].AsString = this.Name;
                                context[DbSetting.ServerUri, true].AsString = this.ServerUri;
                                context[DbSetting.ServerOption_UseRemoteCategoriesForIntegration, true].AsBoolean = true;
                                context[DbSetting.ServerOption_HideRemoteIntegrationCategories, true].AsBoolean = true;
                            }
                        });

                    // Copied out while the collection is still open; Execute returns this value.
                    collectionBaseFileName = coll.BaseFilename;
                }
            }

            this.AppState.UserFeedback.RunWithProgress(WorkProc);

            return collectionBaseFileName;
        }

        private void SelectDirectory()
        {
            var path = this.AppState.UserFeedback.SelectFolderDialog("Select target", true, this.DestinationFolder);

            // A blank result, such as a cancelled dialog, keeps the previous folder.
            if (!string.IsNullOrWhiteSpace(path))
            {
                this.DestinationFolder = path;
            }
        }

        /// <summary>
        /// Declared async void so it can serve directly as the command action, and callers cannot
        /// await it. It returns at once when a discovery run is active or the server feature is
        /// unavailable.
        /// </summary>
        private async void RediscoverServers()
        {
            if (this.IsServerDiscoveryActive || !this.AppState.FeatureSet.FeatureServerConnection)
            {
                return;
            }

            var discoverTask = Task.Run(() =>
                                                 {
                                                     // Seeded with the servers already listed and
                                                     // compared ignoring case, so URIs found again in
                                                     // this or an earlier run are not added twice. The
                                                     // set is used only on the worker side.
                                                     var deduplicator =
                                                     new HashSet<string>(this.DiscoveredServers,
                                                                         StringComparer.OrdinalIgnoreCase);
                                                     ServerCommunicator.DiscoverServers(
                                                                                        uri =>
                                                                                        {
                                                                                            if (
                                                                                            !deduplicator
                                                                                            .Add(uri)
                                                                                            )
                                                                                            {
                                                                                                return;
                                                                                            }

                                                                                            // Post hands the URI to the UI context without
                                                                                            // waiting, because DiscoveredServers and the bound
                                                                                            // properties must change on that thread.
                                                                                            this.AppState.SynchronizationContext.Post(
                                                                                            arg =>
                                                                                            {
                                                                                                var s
                                                                                                = (string)
                                                                                                  arg;

                                                                                                // The first server found is preselected and
                                                                                                // ConnectToServer is switched on, but only while the
                                                                                                // list is still empty and the user has entered no
                                                                                                // URI.
                                                                                                if (this
                                                                                                    .DiscoveredServers
                                                                                                    .Count
                                                                                                    == 0 &&
                                                                                                    string
                                                                                                    .IsNullOrWhiteSpace(
                                                                                                    this
                                                                                                    .ServerUri))
                                                                                                {
                                                                                                    this.ServerUri
                                                                                                    = s;
                                                                                                    this.ConnectToServer
                                                                                                    =
                                                                                                    true;
                                                                                                }

                                                                                                this.DiscoveredServers
                                                                                                    .Add(s);
                                                                                            },
                                                                                            uri);
                                                                                        }, 5000);
                                                 });

            // Set after Task.Run but before the await, on the calling thread, so a second call
            // arriving during discovery sees true and returns.
            this.IsServerDiscoveryActive = true;

            try
            {
                await discoverTask;
            }
            catch (Exception)
            {
                // Discovery is best effort, so a failed run keeps the servers found so far.
            }
            finally
            {
                // The finally block clears the flag even when discovery throws, so a later
                // rediscover can still start.
                this.IsServerDiscoveryActive = false;
            }
        }
    }
}
