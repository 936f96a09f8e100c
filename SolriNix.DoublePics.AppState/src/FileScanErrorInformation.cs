/*
 * Loads the scan errors recorded for one file through the application's context accessor at Send
 * priority and groups them by pattern, then within each pattern by scan error.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.AppState
{
  public class FileScanErrorInformation
  {
    public FileScanErrorInformation(FileInformation fi)
    {
      FI = fi;
      var errors = fi.AppState.ContextAccessor.ExecuteAgainstContext(
        $"File.GetErrorInformation",
        context => ImagePatternErrorInfo.LoadForFileId(context.DB, fi.File.FileId),
        DispatcherPriority.Send
      );
      // With no errors the constructor returns early, so PatternErrors stays null rather than
      // empty.
      if (!errors.Any())
      {
        return;
      }
      PatternErrors = errors.GroupBy(ei => ei.Error.Pattern).ToDictionary(g => g.Key, g => g.GroupBy(ei => ei.Error.ScanError));
    }
    public FileInformation FI { get; }
    public Dictionary<Pattern, IEnumerable<IGrouping<ScanError, ImagePatternErrorInfo>>> PatternErrors { get; }
  }
}
