/*
 * Shows a change log window whose data context is a ChangeLogViewModel built from the given change
 * log and edition provider. Usage tracking starts once the window is built.
 */
using System.Windows;
using System.Windows.Input;
using SolriNix.WPF.Controls;

using SolriNix.Common.UpdateCheck;

namespace SolriNix.WPF.CommonWindows
{
	/// <summary>
	/// Interaction logic for ChangeLogWindow.xaml
	/// </summary>
	public partial class ChangeLogWindow : Window
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ChangeLogWindow"/> class.
		/// </summary>
		/// <param name="changeLog">The change log.</param>
		/// <param name="editionProvider">The edition provider.</param>
		public ChangeLogWindow(ChangeLog changeLog, IEditionProvider editionProvider = null)
		{
			InitializeComponent();
			// The edition provider is optional; when it is null, every edition check in the view
			// model returns UnknownEdition.
			this.DataContext = new ChangeLogViewModel(changeLog, editionProvider);

			AnonymousWpfAppUsageCollector.TrackWindow(this);
		}

		/// <summary>
		/// Handles the close command routed to this window.
		/// </summary>
		private void CloseCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			Close();
		}
	}
}
