/*
 * Implements the user feedback and UI settings interfaces without any UI, for unattended runs.
 * Depending on the constructor flag, each method that calls ThrowExceptionIfConfigured either
 * throws NotSupportedException or returns a fixed answer: Prepare methods accept, dialogs return
 * the value they were given, and progress work runs at once on the calling thread.
 */
namespace SolriNix.DoublePics.AppState.UserFeedback
{
    using SolriNix.Common;
    using SolriNix.DoublePics.AppState.Overview;
    using SolriNix.DoublePics.Core;
    using SolriNix.DoublePics.StoreModel;
    using JetBrains.Annotations;
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    [PublicAPI, CLSCompliant(false)]
    public sealed class DummyUserFeedback : IUserFeedback, IUISettings
    {
        /// <summary>
        /// Checked by every member that calls ThrowExceptionIfConfigured; UISettings and the two
        /// explicit settings never throw.
        /// </summary>
        private readonly bool throwExceptionsOnCalls;

        public DummyUserFeedback(bool throwExceptionsOnCalls)
        {
            this.throwExceptionsOnCalls = throwExceptionsOnCalls;
        }

        public IUISettings UISettings => this;

        /// <summary>
        /// Getter-only and never assigned, so it always reads as false.
        /// </summary>
        bool IUISettings.UseColorManagement { get; }

        /// <summary>
        /// Never assigned, so it always returns the enum's default value.
        /// </summary>
        IntegratedThumbnailUsage IUISettings.IntegratedThumbnailUsage { get; }

        public bool RunWithProgress(Action<IProgressCallback> code, string title)
        {
            ThrowExceptionIfConfigured();

            // Runs the code synchronously. The result is true unless the code marked the callback
            // as canceled.
            IProgressCallback pcb = new DummyProgressCallback(true);
            code(pcb);
            return !pcb.IsCanceled;
        }

        public bool PrepareHashSourceExport(HashSourceExport data)
        {
            ThrowExceptionIfConfigured();
            return true;
        }

        public bool PrepareHashSetCsvImport(HashSetImport data)
        {
            ThrowExceptionIfConfigured();
            return true;
        }

        public bool PrepareSmartFlagging(SmartFlaggingOptions data)
        {
            ThrowExceptionIfConfigured();
            return true;
        }

        public bool PrepareServerUpdateJob(NewServerDbUpdate data)
        {
            ThrowExceptionIfConfigured();
            return true;
        }

        [NotNull]
        public string OpenFileDialog(
            string title,
            string defaultExt,
            string fileName = null,
            string filter = null,
            int filterIndex = 1,
            [CanBeNull, ItemNotNull] IEnumerable<string> customPlaces = null)
        {
            ThrowExceptionIfConfigured();
            // Returns the supplied file name unchanged as if the user had picked it; with no name
            // given that is null.
            return fileName;
        }

        [NotNull]
        public string SaveFileDialog(
            string title,
            string defaultExt,
            string fileName = null,
            string filter = null,
            int filterIndex = 1,
            [CanBeNull, ItemNotNull] IEnumerable<string> customPlaces = null)
        {
            ThrowExceptionIfConfigured();
            return fileName;
        }

        [CanBeNull]
        public string SelectFolderDialog(
            string title,
            bool showNewFolderButton,
            string preselectedFolder = null)
        {
            ThrowExceptionIfConfigured();
            // Acts as if the preselected folder was chosen; it is null when none was given.
            return preselectedFolder;
        }

        public void ShowInfoMessageBox(TitleOrCaption title, string message)
        {
            ThrowExceptionIfConfigured();
        }

        public bool ShowYesNoQueryMessageBox(ref bool answer, bool showCancelButton, TitleOrCaption title, string message)
        {
            ThrowExceptionIfConfigured();
            // Returns true and leaves answer as the caller set it.
            return true;
        }

        public bool SimpleTextInputBox(string windowTitle, string inputLabel, ref string text)
        {
            ThrowExceptionIfConfigured();
            // Accepts the input and leaves text unchanged.
            return true;
        }

        public void ScrollIntoView(FolderTreeItem treeItem, bool activated)
        {
            ThrowExceptionIfConfigured();
        }

        public void EnsureFilesSourcesVisible()
        {
            ThrowExceptionIfConfigured();
        }

        void IUserFeedback.ShowSearchResultDocWindow(SolriNix.DoublePics.AppState.Search.SearchBase target, Task task)
        {
            ThrowExceptionIfConfigured();
        }

        public void ShowLazyLoadingFileInfoDump(Task<FileInfoLoader[]> data, string title)
        {
            ThrowExceptionIfConfigured();
        }

        public IntegrationCategoryManager ManageIntegrationCategory(CategoryInfo category)
        {
            ThrowExceptionIfConfigured();
            // Without throwing, the caller receives null and no manager.
            return null;
        }

        public bool SelectIntegrationPoint(IntegrationPointSelectorContext context)
        {
            ThrowExceptionIfConfigured();
            // Reports that no integration point was selected.
            return false;
        }

        private void ThrowExceptionIfConfigured()
        {
            if (throwExceptionsOnCalls)
            {
                throw new NotSupportedException();
            }
        }
    }
}
