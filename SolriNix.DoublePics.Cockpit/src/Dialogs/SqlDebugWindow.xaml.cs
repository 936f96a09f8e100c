/*
 * Opens one SQLite connection to the last used database when the window is created. Each Execute
 * command runs the typed SQL text, loads the rows into a DataTable and swaps a
 * FullPathFromFolderId column for readable paths. It then binds the table as DataContext for the
 * grid. The previous table is disposed before each run, and Dispose closes the connection and the
 * bound table.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolriNix.Common;
using SolriNix.DoublePics.AppState;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.WPF.Controls;
using Microsoft.Win32;

namespace SolriNix.DoublePics.Cockpit.Dialogs {
  /// <summary>
  /// Interaction logic for SqlDebugWindow.xaml
  /// </summary>
  public sealed partial class SqlDebugWindow : IDisposable {

    /// <summary>
    /// Opened once in the constructor and shared by every query until Dispose.
    /// </summary>
    private readonly DbConnection connection;

    public SqlDebugWindow() {
      InitializeComponent();

      var cs = SchemaTools.GetSQLiteConnectionString(Properties.Settings.Default.LastUsedDbBaseName + ".sqlite",
        !DebuggerTools.IsDortarenValidatedUser, null);

      connection = new SQLiteConnection(cs);
      connection.Open();

      AnonymousWpfAppUsageCollector.TrackWindow(this);
    }

    public void Dispose() {
      connection.Dispose();
      ClearDataContext();
    }

    /// <summary>
    /// If the result has a FullPathFromFolderId column, replaces it with a FullPath text column.
    /// Folders missing from the current snapshot get a placeholder text.
    /// </summary>
    private static void PrepareTable(DataTable table) {
      var fullPathFromFolderId = table.Columns["FullPathFromFolderId"];

      if (fullPathFromFolderId == null)
        return;

      var fullPathColumn = table.Columns.Add("FullPath");

      foreach (DataRow row in table.Rows) {
        if (row.IsNull(fullPathFromFolderId))
          continue;

        var folderId = (long)row[fullPathFromFolderId];

        var f = App.State.FolderTreeController.CurrentSnapshot.TryGetFolder(folderId);

        row[fullPathColumn] = f == null ? "** not loaded, try folder tree reload first **" : f.FullPathString;
      }

      // Keys and constraints are cleared first, because a column that takes part in them cannot be
      // removed.
      table.PrimaryKey = null;
      table.Constraints.Clear();
      table.Columns.Remove(fullPathFromFolderId);
    }

    private void ClearDataContext() {
      var disposable = DataContext as IDisposable;

      // The DataContext is detached before disposal, so the grid never stays bound to a disposed
      // table.
      DataContext = null;

      if (disposable == null)
        return;

      disposable.Dispose();
    }

    private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
      e.CanExecute = sqlBox != null && !String.IsNullOrWhiteSpace(sqlBox.Text);
    }

    /// <summary>
    /// Handles the Executed event of the CommandBinding control.
    /// 
    /// https://msdn.microsoft.com/library/aa984952.aspx
    /// 
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="ExecutedRoutedEventArgs"/> instance containing the event data.</param>
    private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e) {
      ClearDataContext();

      var table = new DataTable();

      try {
        using (var command = connection.CreateCommand()) {
          command.CommandText = sqlBox.Text;

          using (var reader = command.ExecuteReader()) {
            table.Load(reader);
          }
        }

        PrepareTable(table);

        DataContext = table;
      }
      catch (DbException ex) {
        // The message is shown to the user with this window as owner, and the database error is
        // kept as the inner exception.
        throw new PureInformativeException(ex.Message, ex) { Owner = this };
      }
      finally {
        // The new table is disposed unless it was bound, which covers a failure while loading or
        // in PrepareTable.
        if (DataContext != table) {
          table.Dispose();
        }
      }
    }
  }
}
