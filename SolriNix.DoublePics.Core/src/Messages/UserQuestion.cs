/*
 * Questions put to the user in yes/no message boxes. Each member has one English text in
 * MessageTexts.resx (key "UserQuestion_<member>").
 */
namespace SolriNix.DoublePics.Core
{
    /// <summary>
    /// Questions put to the user in yes/no message boxes.
    /// </summary>
    public enum UserQuestion
    {
        AreYouSureYouWantToDeleteIntegrationJobX,
        AreYouSureYouWantToDeleteX,
        ConfirmSchemaUpgrade,
        MoveIcvFromTo,
        NewNameForFolderComponent,
        ReallyRemoveAllFlaggedFromDatabase,
        ReallyResetCurrentLayout,
        ReallyRestoreDefaultLayout,
        RemoveRelatedCategories,
        ServerIntegrationConfirmation,
        ShallSubDirectoriesBeCreated
    }
}
