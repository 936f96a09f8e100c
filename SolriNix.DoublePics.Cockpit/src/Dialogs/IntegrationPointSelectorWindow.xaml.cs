/*
 * Dialog for choosing an integration point; when the context reports a selected point the dialog
 * closes with a positive result.
 */
using System;
using System.Windows;
using SolriNix.DoublePics.AppState.UserFeedback;

namespace SolriNix.DoublePics.Cockpit.Dialogs
{
	public partial class IntegrationPointSelectorWindow : Window
	{
		private readonly IntegrationPointSelectorContext context;

		public IntegrationPointSelectorWindow(IntegrationPointSelectorContext context)
		{
			this.context = context;
			this.InitializeComponent();
			this.DataContext = context;
			context.PointSelected += this.ContextOnPointSelected;
			this.TrackWindow();
		}

		protected override void OnClosed(EventArgs e)
		{
			this.context.PointSelected -= this.ContextOnPointSelected;
			base.OnClosed(e);
		}

		private void ContextOnPointSelected(object sender, EventArgs e)
		{
			this.DialogResult = true;
		}
	}
}
