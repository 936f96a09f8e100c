/*
 * Turns the job directory manager a view is bound to into the JobDirectoryManagerViewModel that
 * JobDirPresenter expects as its DataContext. Each conversion makes a new view model, which
 * JobDirPresenter disposes when its DataContext changes again.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using SolriNix.Common.JobDirectory;

namespace SolriNix.WPF.Controls
{
    internal sealed class JobDirectoryManagerViewModelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var manager = value as JobDirectoryManagerBase;
            return manager == null ? null : new JobDirectoryManagerViewModel { DataObj = manager };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
