/*
 * Abstracts the user interactions the application state needs: progress display, option dialogs,
 * file and folder pickers, message boxes, text input and result windows. Search and hash logic can
 * ask for these through the interface. The Prepare methods take the data object to fill and return
 * a bool, and so do the query dialogs.
 */
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Overview;
using SolriNix.DoublePics.AppState.Search;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.StoreModel;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SolriNix.DoublePics.AppState.UserFeedback
{
    [CLSCompliant(false)]
    public interface IUserFeedback
    {
        IUISettings UISettings { get; }

        /// <summary>
        /// The callback receives a progress reporter; the title is optional and may stay null.
        /// </summary>
        bool RunWithProgress(Action<IProgressCallback> code, string title = null);
        bool PrepareHashSourceExport(HashSourceExport data);
        bool PrepareHashSetCsvImport(HashSetImport data);
        bool PrepareSmartFlagging(SmartFlaggingOptions data);
        bool PrepareServerUpdateJob(NewServerDbUpdate data);

        /// <summary>
        /// filterIndex is one-based, as in the standard file dialogs, so the default of 1 selects
        /// the first filter.
        /// </summary>
        string OpenFileDialog(string title, string defaultExt, string fileName = null, string filter = null, int filterIndex = 1, IEnumerable<string> customPlaces = null);
        string SaveFileDialog(string title, string defaultExt, string fileName = null, string filter = null, int filterIndex = 1, IEnumerable<string> customPlaces = null);
        string SelectFolderDialog(string title, bool showNewFolderButton, string preselectedFolder = null);

        void ShowInfoMessageBox(TitleOrCaption title, string message);
        /// <summary>
        /// answer is passed by ref, so the implementation can read it and write the user's choice
        /// back.
        /// </summary>
        bool ShowYesNoQueryMessageBox(ref bool answer, bool showCancelButton, TitleOrCaption title, string message);

        bool SimpleTextInputBox(string windowTitle, string inputLabel, ref string text);

        void ScrollIntoView(FolderTreeItem treeItem, bool activated);

        void EnsureFilesSourcesVisible();

        void ShowSearchResultDocWindow(SearchBase target, Task task);

        void ShowLazyLoadingFileInfoDump(Task<FileInfoLoader[]> data, string title);

        IntegrationCategoryManager ManageIntegrationCategory(CategoryInfo category);
        bool SelectIntegrationPoint(IntegrationPointSelectorContext context);
    }
}
