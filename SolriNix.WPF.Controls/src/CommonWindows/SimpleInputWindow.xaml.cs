/*
 * Asks the user for one line of text in a modal window and writes it back through a ref parameter
 * only when the user confirms. The static Execute overloads pick an owner: the given window,
 * otherwise the single active visible window, otherwise none, with the window centered on screen.
 * They then hand over to InstanceExecute, which fills in the title, the label and the initial
 * text.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using SolriNix.WPF.Controls;

namespace SolriNix.WPF.CommonWindows
{
	public partial class SimpleInputWindow {
		/// <summary>
		/// The element currently shown below the description; it starts as the built-in
		/// subDescription and is replaced by SetCustomSubdescription.
		/// </summary>
		private UIElement currentSubdescription;

		public SimpleInputWindow() {
			InitializeComponent();
			currentSubdescription = subDescription;
		}

		/// <summary>
		/// Applied to every window created by the static Execute.
		/// </summary>
		public static bool DefaultShowInTaskBar { get; set; }

		public string SubDescriptionText {
			get { return subDescription.Text; }
			set {
				subDescription.Text = value;
				// Empty text collapses the block so it takes no space.
				subDescription.Visibility = String.IsNullOrEmpty( value ) ? Visibility.Collapsed : Visibility.Visible;
			}
		}

		[SuppressMessage( "Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", MessageId = "Application.Current.MainWindow", Justification = "I consider this safe here." )]
		public static bool Execute( Window owner, string windowTitle, string inputLabel, ref string text ) {
			var win = new SimpleInputWindow { ShowInTaskbar = DefaultShowInTaskBar };
			if ( owner != null )
				win.Owner = owner;
			else {
				// SingleOrDefault throws if more than one window is both active and visible.
				var actWin = Application.Current.Windows.OfType<Window>().
					SingleOrDefault( w => w.IsActive && w.Visibility == Visibility.Visible );
				if ( actWin != null )
					win.Owner = actWin;
				else 
					win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			}
			return win.InstanceExecute( windowTitle, inputLabel, ref text );
		}

		public static bool Execute( string windowTitle, string inputLabel, ref string text ) {
			// If MainWindow is null, this falls back to the active-window search.
			return Execute( Application.Current.MainWindow, windowTitle, inputLabel, ref text );
		}

		public bool InstanceExecute( string windowTitle, string inputLabel, ref string text ) {
			Title = windowTitle;
			descriptionTB.Text = inputLabel;
			// Prefilled with the caller's text; any dialog result other than true, including
			// closing the window, leaves text unchanged and returns false.
			inputTB.Text = text;
			// ReSharper disable ComplexConditionExpression
			if ( ShowDialog() == true ) {
				// ReSharper restore ComplexConditionExpression
				text = inputTB.Text;
				return true;
			}
			return false;
		}

		public void SetCustomSubdescription( UIElement element ) {
			// Removes whatever was shown before, built-in or custom, and appends the new element
			// as the last child of rootPanel; after that, SubDescriptionText changes an element
			// that is no longer in the panel.
			if ( currentSubdescription != null )
				rootPanel.Children.Remove( currentSubdescription );
			currentSubdescription = element;
			rootPanel.Children.Add( element );
		}
	}
}
