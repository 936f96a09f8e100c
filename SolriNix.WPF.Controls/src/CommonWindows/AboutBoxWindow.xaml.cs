/*
 * The about box that CommonCommands.About opens: program name and version, the running licence
 * and the licence agreement, over the application's about-box background when it set one
 * (CommonCommands.DefaultAboutBoxBackgroundUri).
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SolriNix.Common;
using SolriNix.WPF.Controls;

namespace SolriNix.WPF.CommonWindows
{
	/// <summary>
	/// Interaction logic for AboutBoxWindow.xaml
	/// </summary>
	public partial class AboutBoxWindow
	{
		public AboutBoxWindow()
		{
			InitializeComponent();
			DataContext = LicenseInformation.Default;
			if (CommonCommands.DefaultAboutBoxBackgroundUri != null)
				Background = new ImageBrush(new BitmapImage(CommonCommands.DefaultAboutBoxBackgroundUri)) { Stretch = Stretch.UniformToFill, Opacity = 0.3 };
			AnonymousWpfAppUsageCollector.TrackWindow(this);
		}

		private void CloseCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			Close();
		}
	}
}
