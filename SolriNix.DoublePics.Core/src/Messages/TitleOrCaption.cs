/*
 * Window titles and message box captions. Each member has one English text in
 * MessageTexts.resx (key "TitleOrCaption_<member>").
 */
namespace SolriNix.DoublePics.Core
{
    /// <summary>
    /// Titles and captions of windows and message boxes.
    /// </summary>
    public enum TitleOrCaption
    {
        Application,
        ChangeMainWindowLayout,
        ConfirmDbCleanup,
        DatabaseSchemaUpgrade,
        DbCleanup,
        DbUpdateSucceeded,
        Delete,
        DeleteCategory,
        DoublePics,
        DoublePicsFolders,
        HashSetCsvImport,
        Heading2,
        Information,
        Processing,
        RefreshServerExports,
        RenameFolderComponent,
        ServerIntegrationConfirmation,
        ServerSettings,
        TitleWarning,
        UseSubDirs,
        Warning
    }
}
