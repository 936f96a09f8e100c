/*
 * The Cockpit's routed commands. Menus, context menus and buttons of the parts raise them with the
 * object they act on as parameter; the command bindings of the main window (copied into every part
 * and document) and of the scan part carry out the work. Each command is named after its handlers
 * (XyzCommand is handled by XyzCommandBinding...); the text is what menus show.
 */
using System.Windows.Input;

namespace SolriNix.DoublePics.Cockpit
{
	/// <summary>
	/// All commands are static readonly fields, so each command is one shared object for the whole
	/// program. Bindings and XAML match a command by that object, not by its text.
	/// </summary>
	public static class CockpitCommands
	{
		#region scan queue (PartScan)

		/// <summary>
		/// Each command's name comes from nameof of its own field, so renaming a field renames the
		/// command with it. Commands passed no gesture get an empty gesture collection and can be
		/// invoked only through menus, buttons or code.
		/// </summary>
		public static readonly RoutedUICommand AddPathToScanQueueCommand = Create("Add to scan queue", nameof(AddPathToScanQueueCommand));
		public static readonly RoutedUICommand StartScanCommand = Create("Start scan", nameof(StartScanCommand));
		public static readonly RoutedUICommand CancelScanCommand = Create("Cancel scan", nameof(CancelScanCommand));
		public static readonly RoutedUICommand SelectPathToAddCommand = Create("Select folder...", nameof(SelectPathToAddCommand));
		public static readonly RoutedUICommand CancelScanItemCommand = Create("Cancel", nameof(CancelScanItemCommand));
		public static readonly RoutedUICommand DeleteScanItemCommand = Create("Remove from queue", nameof(DeleteScanItemCommand));
		/// <summary>
		/// This command and AddFolderInfoToScanQueueCommand both show "Scan again" but are separate
		/// objects. A binding written for one does not react to the other.
		/// </summary>
		public static readonly RoutedUICommand ReuseScanItemCommand = Create("Scan again", nameof(ReuseScanItemCommand));
		public static readonly RoutedUICommand DeleteDoneScanItemsCommand = Create("Remove finished", nameof(DeleteDoneScanItemsCommand));
		/// <summary>
		/// The name says all items, but the menu text limits it to items not yet started. The
		/// binding behind the command decides which items go.
		/// </summary>
		public static readonly RoutedUICommand DeleteAllScanItemsCommand = Create("Remove all not started", nameof(DeleteAllScanItemsCommand));
		public static readonly RoutedUICommand ReuseAllScanItemsCommand = Create("Scan all again", nameof(ReuseAllScanItemsCommand));

		#endregion

		#region database (main window)

		/// <summary>
		/// This command and OpenExistingDbCommand are the only ones here given a key gesture.
		/// Ctrl+N reaches the binding only where the main window's command bindings are in scope,
		/// which includes the parts and documents that copy them.
		/// </summary>
		public static readonly RoutedUICommand CreateNewDbCommand = Create("New database...", nameof(CreateNewDbCommand), new KeyGesture(Key.N, ModifierKeys.Control));
		public static readonly RoutedUICommand OpenExistingDbCommand = Create("Open database...", nameof(OpenExistingDbCommand), new KeyGesture(Key.O, ModifierKeys.Control));
		public static readonly RoutedUICommand CloseAndDisconnectDbCommand = Create("Close database", nameof(CloseAndDisconnectDbCommand));
		public static readonly RoutedUICommand DatabaseOptionsAndToolsCommand = Create("Database options and tools", nameof(DatabaseOptionsAndToolsCommand));
		public static readonly RoutedUICommand ImportHashSetCommand = Create("Import hash set...", nameof(ImportHashSetCommand));
		public static readonly RoutedUICommand ImportCsvHashSetsCommand = Create("Import hash sets from CSV...", nameof(ImportCsvHashSetsCommand));
		/// <summary>
		/// By their texts, this command takes flagged files out of the database and
		/// DeleteAllFlaggedFilesCommand deletes the flagged files themselves. They are separate
		/// commands and should not be swapped in menus.
		/// </summary>
		public static readonly RoutedUICommand RemoveAllFlaggedFilesCommand = Create("Remove all flagged files from the database", nameof(RemoveAllFlaggedFilesCommand));
		public static readonly RoutedUICommand DeleteAllFlaggedFilesCommand = Create("Delete all flagged files", nameof(DeleteAllFlaggedFilesCommand));
		public static readonly RoutedUICommand RemoveAllProcessingFlagsCommand = Create("Remove all processing flags", nameof(RemoveAllProcessingFlagsCommand));
		public static readonly RoutedUICommand OpenQuickGridViewCommand = Create("Show as table", nameof(OpenQuickGridViewCommand));
		public static readonly RoutedUICommand ShowScanErrorDetailsCommand = Create("Scan error details", nameof(ShowScanErrorDetailsCommand));

		#endregion

		#region folders (folder tree)

		/// <summary>
		/// The folder commands whose names end in Recursively take a folder as parameter. By their
		/// texts, they act on the files below that folder.
		/// </summary>
		public static readonly RoutedUICommand RemoveFolderRecursivelyCommand = Create("Remove folder from database", nameof(RemoveFolderRecursivelyCommand));
		public static readonly RoutedUICommand RemoveMissingFilesRecursivelyCommand = Create("Remove missing files from database", nameof(RemoveMissingFilesRecursivelyCommand));
		public static readonly RoutedUICommand InvertFlagsRecursivelyCommand = Create("Invert processing flags", nameof(InvertFlagsRecursivelyCommand));
		public static readonly RoutedUICommand SetFlagsRecursivelyCommand = Create("Flag all files for processing", nameof(SetFlagsRecursivelyCommand));
		public static readonly RoutedUICommand UnsetFlagsRecursivelyCommand = Create("Unflag all files", nameof(UnsetFlagsRecursivelyCommand));
		public static readonly RoutedUICommand CopyFilesRecursivelyCommand = Create("Copy flagged files...", nameof(CopyFilesRecursivelyCommand));
		public static readonly RoutedUICommand RelocateFolderCommand = Create("Relocate folder...", nameof(RelocateFolderCommand));
		/// <summary>
		/// This command queues a folder again from the folder tree. ReuseScanItemCommand reuses an
		/// entry already in the scan queue.
		/// </summary>
		public static readonly RoutedUICommand AddFolderInfoToScanQueueCommand = Create("Scan again", nameof(AddFolderInfoToScanQueueCommand));
		public static readonly RoutedUICommand UseAsScanSourceCommand = Create("Use as scan source", nameof(UseAsScanSourceCommand));
		public static readonly RoutedUICommand UseAsRepoSourceCommand = Create("Use as repository source", nameof(UseAsRepoSourceCommand));
		public static readonly RoutedUICommand SelectScanItemFolderInOverviewCommand = Create("Show in folder tree", nameof(SelectScanItemFolderInOverviewCommand));

		#endregion

		#region server

		public static readonly RoutedUICommand CreateServerExportCommand = Create("Export to server...", nameof(CreateServerExportCommand));
		public static readonly RoutedUICommand ManageServerExportsCommand = Create("Manage server exports", nameof(ManageServerExportsCommand));
		public static readonly RoutedUICommand ImportServerResultCommand = Create("Import server result", nameof(ImportServerResultCommand));
		public static readonly RoutedUICommand RemoveServerResultCommand = Create("Remove imported server result", nameof(RemoveServerResultCommand));
		public static readonly RoutedUICommand ViewServerResultReportCommand = Create("Show server result report", nameof(ViewServerResultReportCommand));
		public static readonly RoutedUICommand ShowServerConnectionCommand = Create("Server", nameof(ShowServerConnectionCommand));

		#endregion

		#region image search results

		/// <summary>
		/// The Entire…Group commands mark or unmark a whole image group. The Selection commands at
		/// 793 and 794 mark only the chosen files. Each kind of mark exists in a mistake and a
		/// series form, which are kept as distinct commands.
		/// </summary>
		public static readonly RoutedUICommand FlagEntireImageGroupAsFalsePositiveMistakeCommand = Create("Mark group as false positive (mistake)", nameof(FlagEntireImageGroupAsFalsePositiveMistakeCommand));
		public static readonly RoutedUICommand FlagEntireImageGroupAsFalsePositiveSeriesCommand = Create("Mark group as false positive (series)", nameof(FlagEntireImageGroupAsFalsePositiveSeriesCommand));
		public static readonly RoutedUICommand RemoveEntireImageGroupFalsePositivesCommand = Create("Remove false positive marks of group", nameof(RemoveEntireImageGroupFalsePositivesCommand));
		public static readonly RoutedUICommand FlagSelectionAsFalsePositiveMistakeCommand = Create("Mark selection as false positive (mistake)", nameof(FlagSelectionAsFalsePositiveMistakeCommand));
		public static readonly RoutedUICommand FlagSelectionAsFalsePositiveSeriesCommand = Create("Mark selection as false positive (series)", nameof(FlagSelectionAsFalsePositiveSeriesCommand));
		public static readonly RoutedUICommand FlagFileProcessingCommand = Create("Toggle processing flag", nameof(FlagFileProcessingCommand));
		/// <summary>
		/// With SelectMovieFrameMatchItemHitCommand, this command acts on movie search results: one
		/// picks the primary movie, the other shows a single frame hit.
		/// </summary>
		public static readonly RoutedUICommand SelectMovieCommand = Create("Use as primary movie", nameof(SelectMovieCommand));
		public static readonly RoutedUICommand SelectMovieFrameMatchItemHitCommand = Create("Show hit", nameof(SelectMovieFrameMatchItemHitCommand));
		public static readonly RoutedUICommand ApplySquarePatternSettingsTemplateCommand = Create("Apply settings", nameof(ApplySquarePatternSettingsTemplateCommand));
		public static readonly RoutedUICommand GotoCommand = Create("Open map site", nameof(GotoCommand));

		#endregion

		#region layout

		/// <summary>
		/// Restore goes back to the layout that was saved, and Reset goes back to the default
		/// layout.
		/// </summary>
		public static readonly RoutedUICommand RestoreWindowLayoutCommand = Create("Restore saved layout", nameof(RestoreWindowLayoutCommand));
		public static readonly RoutedUICommand ResetWindowLayoutCommand = Create("Reset to default layout", nameof(ResetWindowLayoutCommand));

		#endregion

		/// <summary>
		/// Builds every CockpitCommands command with this class as owner type. The params array
		/// lets callers pass zero or more gestures: "New database..." with Ctrl+N gives a
		/// collection with one KeyGesture, and no gesture gives an empty one.
		/// </summary>
		private static RoutedUICommand Create(string text, string name, params InputGesture[] gestures)
		{
			// The owner type together with the name identifies the command. Two commands created
			// with the same name here would still be two different objects.
			return new RoutedUICommand(text, name, typeof(CockpitCommands), new InputGestureCollection(gestures));
		}
	}

	/// <summary>
	/// Commands of the categories part.
	/// </summary>
	public static class Commands
	{
		/// <summary>
		/// Created directly rather than through Create, with Commands as owner type and no
		/// gestures, so it is bound and matched separately from the CockpitCommands set.
		/// </summary>
		public static readonly RoutedUICommand ExportCategoryHashListToFile = new RoutedUICommand("Export hash lists", nameof(ExportCategoryHashListToFile), typeof(Commands));
	}
}
