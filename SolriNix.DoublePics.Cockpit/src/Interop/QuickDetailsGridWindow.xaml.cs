/*
 * A window that shows any list of objects as a table (the Cockpit uses it for failed copies,
 * context dumps and file logs). It stands in the namespace its callers import
 * (SolriNix.WPF.Interop.Xceed.Grid), a part of the WPF library that is not in the tree.
 */
using System.Collections;
using System.Windows;

namespace SolriNix.WPF.Interop.Xceed.Grid
{
	public partial class QuickDetailsGridWindow : Window
	{
		public QuickDetailsGridWindow(IEnumerable items, string title)
		{
			this.InitializeComponent();
			this.Title = title;
			this.grid.ItemsSource = items;
		}
	}
}
