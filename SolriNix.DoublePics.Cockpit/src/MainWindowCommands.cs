/*
 * Exposes six static commands that switch between the main views of the cockpit. Each command only
 * raises the internal static event of the same name, so a view switches only if code inside the
 * assembly has subscribed to that event.
 */
#pragma warning disable 1066
using System;
using System.Windows;
using System.Windows.Input;
using SolriNix.WPF.Controls;

namespace SolriNix.DoublePics.Cockpit
{
	public static class MainWindowCommands
	{
		/// <summary>
		/// Every event is raised with this same sender, the MainWindowCommands type object, so a
		/// handler cannot tell a command from code that raises the event in some other way.
		/// </summary>
		private static readonly object sender = typeof(MainWindowCommands);

		#region events

		internal static event EventHandler ActivatePartOverview;
		internal static event EventHandler ActivatePartOverviewFolderTree;
		internal static event EventHandler ActivatePartOverviewFolderFilter;
		internal static event EventHandler ActivatePartScan;
		internal static event EventHandler ActivatePartSearchPreparation;
		internal static event EventHandler ActivatePartCategories;

		#endregion

		#region commands

		/// <summary>
		/// DirectCommand wraps a plain action, so binding one of these commands in XAML fires its
		/// event with no command parameter.
		/// </summary>
		public static readonly ICommand ActivatePartOverviewCommand = new DirectCommand(() => ActivatePartOverview.Fire(sender));
		public static readonly ICommand ActivatePartOverviewFolderTreeCommand = new DirectCommand(() => ActivatePartOverviewFolderTree.Fire(sender));
		public static readonly ICommand ActivatePartOverviewFolderFilterCommand = new DirectCommand(() => ActivatePartOverviewFolderFilter.Fire(sender));
		public static readonly ICommand ActivatePartScanCommand = new DirectCommand(() => ActivatePartScan.Fire(sender));
		public static readonly ICommand ActivatePartSearchPreparationCommand = new DirectCommand(() => ActivatePartSearchPreparation.Fire(sender));
		public static readonly ICommand ActivatePartCategoriesCommand = new DirectCommand(() => ActivatePartCategories.Fire(sender));

		#endregion
	}
}
