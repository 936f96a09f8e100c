/*
 * Code-behind that only loads the XAML-defined content of this read-only compare options control.
 */
using System.Windows.Controls;

namespace SolriNix.DoublePics.Cockpit.Presenters {

	/// <summary>
	/// Interaction logic for ReadonlyCompareOptionsInExpander.xaml
	/// </summary>
	public partial class ReadonlyCompareOptionsInExpander : UserControl {

		public ReadonlyCompareOptionsInExpander() {
			InitializeComponent();
		}

	}
}
