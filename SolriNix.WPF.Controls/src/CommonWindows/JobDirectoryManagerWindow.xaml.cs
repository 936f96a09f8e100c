/*
 * Code-behind for the job directory window, which binds the view to the given
 * JobDirectoryManagerBase and registers the window for usage tracking.
 */
using SolriNix.Common.JobDirectory;
using SolriNix.WPF.Controls;

namespace SolriNix.WPF.CommonWindows
{
  /// <summary>
  /// Interaktionslogik für JobDirectoryManagerWindow.xaml
  /// </summary>
  public partial class JobDirectoryManagerWindow
  {
    public JobDirectoryManagerWindow(JobDirectoryManagerBase manager)
    {
      InitializeComponent();
      DataContext = manager;
      AnonymousWpfAppUsageCollector.TrackWindow(this);
    }
  }
}
