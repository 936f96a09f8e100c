/*
 * Wraps one JobInfo for display and reads its progress file once, at construction. Details, fail
 * info and folder size are fetched again on each property read through the host's shared caches.
 * Because those caches are reloaded only when a file or folder write time changes, repeated reads
 * stay cheap.
 */
using System;
using System.Reflection;
using System.Windows.Input;

using SolriNix.Common;
using SolriNix.Common.JobDirectory;

namespace SolriNix.WPF.Controls
{
    /// <summary>
    /// Presents a single job with its progress, details, failure information and folder usage.
    /// </summary>
    [Obfuscation]
    internal class JobInfoViewModel : GenericObjectWrapper<JobInfo>
    {
        /// <summary>
        /// Handled by JobDirPresenter's command bindings, which expect a JobInfoViewModel as
        /// parameter.
        /// </summary>
        public static readonly RoutedCommand RestartFailedJobCommand = new RoutedCommand(nameof(RestartFailedJobCommand), typeof(JobInfoViewModel));

        private readonly JobDirectoryManagerViewModel host;

        public JobInfoViewModel(JobDirectoryManagerViewModel host, JobInfo source) : base(source)
        {
            this.host = host;

            // Any read failure becomes progress text holding the exception message, stamped with
            // the current UTC time, so a bad progress file doesn't break the view.
            try
            {
                var progressFile = DataObj.ProgressFile;
                if (progressFile != null && progressFile.Exists)
                {
                    var progressInfo = DataObj.ReadProgressText();
                    progressText = progressInfo.Text;
                    progressStartUtc = progressInfo.ProgressStartUtc;
                    progressTimestamp = progressInfo.TimestampUtc;
                    progressPercent = progressInfo.Percent;
                }
            }
            catch (Exception ex)
            {
                progressText = ex.Message;
                progressTimestamp = DateTime.UtcNow;
            }
        }

        public object Details => host.GetCachedFileContent(DataObj.DetailsFile);

        /// <summary>
        /// JobDirPresenter enables restart only when this returns an XDocument with a FailInfo
        /// root.
        /// </summary>
        public object FailInfo => host.GetCachedFileContent(DataObj.FailInfoFile);

        private readonly string   progressText;
        public  string   ProgressText     => progressText;
        private readonly DateTime progressStartUtc;
        public  DateTime ProgressStartUtc     => progressStartUtc;
        private readonly DateTime progressTimestamp;
        public DateTime ProgressTimestamp     => progressTimestamp;
        private readonly double? progressPercent;
        public double?  ProgressPercent       => progressPercent;

        /// <summary>
        /// Each read also starts a background rescan, which does nothing unless the directory's
        /// write time has changed.
        /// </summary>
        public JobDirectoryManagerViewModel.RecursiveFolderInfo FolderInfo => host.GetCachedFolderInfo(DataObj.RelatedDirectory);
    }
}
