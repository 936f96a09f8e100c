/*
 * Window that lets the user pick a connected licence dongle. It checks its arguments, binds a
 * DongleSelectorContext that receives the window as owner for its dialogs, and registers itself
 * for usage tracking.
 */
using System;
using System.Windows;
using JetBrains.Annotations;
using SolriNix.Common;

namespace SolriNix.WPF.Controls
{
	/// <summary>
	/// Interaction-Logik für DongleSelector.xaml
	/// </summary>
	[System.CLSCompliant(false)]
	public partial class DongleSelector : Window
	{
		/// <summary>
		/// When selectionHandler is given, choosing a dongle calls it in place of writing a request
		/// file.
		/// </summary>
		public DongleSelector([NotNull] ILicenseInformationProvider license, Action<IDongleInfo> selectionHandler = null)
		{
			if (license == null) throw new ArgumentNullException(nameof(license));

			InitializeComponent();
			this.DataContext = new DongleSelectorContext(license, this, selectionHandler);

			AnonymousWpfAppUsageCollector.TrackWindow(this);
		}
	}
}
