/*
 * Code-behind that links the job directory view's routed commands to the
 * JobDirectoryManagerViewModel held in DataContext. A data-context change records the new view
 * model as manager and disposes an outgoing context that is IDisposable. Unloading clears a
 * locally set DataContext, so the control falls back to the inherited one. Delete asks for
 * confirmation first, then reports how many jobs were really deleted. Restart puts a failed job
 * back to the job type recorded in its FailInfo document.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;

using SolriNix.Common;
using SolriNix.Common.JobDirectory;
using SolriNix.WPF.Controls.Dictionaries;

using NLog;

namespace SolriNix.WPF.Controls
{
    /// <summary>
    /// Interaktionslogik für JobDirPresenter.xaml
    /// </summary>
    public partial class JobDirPresenter
    {
        static int idCounter;
        /// <summary>
        /// Per-instance number used only to tell instances apart in trace logs; Interlocked keeps
        /// it unique across threads.
        /// </summary>
        readonly int id = System.Threading.Interlocked.Increment(ref idCounter);

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public JobDirPresenter()
        {
            InitializeComponent();
            // The extra AsyncOperationPendingAnimation is added to rightSideGrid only when the
            // DebuggerTools user check passes.
            if (DebuggerTools.IsDortarenValidatedUser)
                rightSideGrid.Children.Add(new AsyncOperationPendingAnimation());
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            logger.Trace("{0}: OnInitialized", id);
        }

        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            logger.Trace("{0}: OnUnloaded", id);
            ClearValue(DataContextProperty);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            logger.Trace("{0}: OnLoaded", id);
        }


        private JobDirectoryManagerViewModel manager;

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            logger.Trace("{0}: OnDataContextChanged '{1}' => '{2}'", id, e.OldValue, e.NewValue);

            var movingOut = e.OldValue as IDisposable;
            if (movingOut != null) movingOut.Dispose();

            // Anything other than a JobDirectoryManagerViewModel leaves manager null, which
            // disables every command below.
            manager = e.NewValue as JobDirectoryManagerViewModel;
        }

        private void DeleteJobsCommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var list = e.Parameter as System.Collections.IList;
            // Needs a non-empty selection made only of job list entries.
            e.CanExecute = list != null && list.Count > 0 && manager != null && manager.IsValidDeletionList(list);
        }

        private void DeleteJobsCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var jis = (System.Collections.IList)e.Parameter;

            var owner = Window.GetWindow(this);
            // The default button is No, so only an explicit Yes deletes.
            if(MessageBox.Show(owner, Messages.Get(Message.DeleteJobDirectoryItemsMessage, jis.Count), Messages.Get(Message.DeleteJobDirectoryItemsTitle), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            var deleted = manager.DeleteJobs(jis);
            // The count can be lower than the selection when some jobs were locked elsewhere.
            MessageBox.Show(owner, Messages.Get(Message.DeleteJobDirectoryItemsDone, deleted), Messages.Get(Message.DeleteJobDirectoryItemsTitle));
        }

        private void RestartFailedJobCommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            var jobInfoModel = e.Parameter as JobInfoViewModel;
            // Only jobs whose type is a failed final outcome qualify.
            if (manager == null || jobInfoModel == null || jobInfoModel.DataObj.JobTypeInfo.Kind != JobTypeKind.FinalOutcomeFailure) return;

            var failInfo = jobInfoModel.FailInfo as XDocument;
            // FailInfo must have parsed as XML with a FailInfo root carrying currentJobType.
            // Plain-text or unreadable content is not an XDocument, so the command stays disabled.
            e.CanExecute = failInfo?.Root?.Name == "FailInfo" && failInfo.Root.Attribute("currentJobType") != null;
        }

        private void RestartFailedJobCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var jobInfoModel = (JobInfoViewModel)e.Parameter;
            // The job type change and the rename both happen while the lock is held; disposing the
            // lock ends it.
            using (var locked = manager.DataObj.TryGetLockedJob(jobInfoModel.DataObj))
            {
                if (locked == null) throw new PureInformativeException("Job got already locked by someone else!");

                var previousJobType = ((XDocument)jobInfoModel.FailInfo).Root?.Attribute("currentJobType")?.Value;
                if (string.IsNullOrWhiteSpace(previousJobType))
                    throw new PureInformativeException("FailInfo did not track original jobtype extension!");

                locked.ChangeJobType(previousJobType);

                var failInfoFile = jobInfoModel.DataObj.FailInfoFile;
                // The old FailInfo file is renamed to a timestamped FailInfo-….xml in the same
                // folder, so the next FailInfo read finds no current file but the record is kept.
                if(failInfoFile.Exists) failInfoFile.MoveTo(Path.Combine(failInfoFile.DirectoryName, $"FailInfo-{failInfoFile.LastWriteTimeUtc.ToFilesystemSafeString()}.xml"));
            }
        }

        private void CleanUpJobsCommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled only while at least one job is listed.
            e.CanExecute = manager != null && manager.JobList.Any();
        }

        private void CleanUpJobsCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            manager.CleanupJobs();
        }
    }
}
