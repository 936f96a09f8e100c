/*
 * Hosts a web browser control that can be held to one address root. BrowserNavigating cancels
 * absolute navigations outside ForcedNavigationRoot and tells the user why. BrowserNavigated
 * records the address reached in a bound state object, and the hyperlink opens that address
 * outside the window. A message hook closes the window when the hosted page destroys its window.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using SolriNix.Common;
using SolriNix.WPF.Controls.Dictionaries;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using JetBrains.Annotations;

namespace SolriNix.WPF.CommonWindows
{
	/// <summary>
	///   Enables navigation only under a given uri (if set).
	/// </summary>
	public partial class SimpleBrowserWindow {
		/// <summary>
		///   Holds everything that should be changable via binding.
		/// </summary>
		[Obfuscation]
		[UsedImplicitly( ImplicitUseTargetFlags.WithMembers )]
		private sealed class SimpleBrowserWindowState : PureNotifyPropertyChangedBase {
			private Uri uri;

			/// <summary>
			/// Raises change notification through SetProperty, so the bound address display follows
			/// navigation.
			/// </summary>
			public Uri CurrentUri {
				get { return uri; }
				internal set {
					this.ChangeAndNotify( ref uri, value, sbws => sbws.CurrentUri );
				}
			}
		}

		private readonly SimpleBrowserWindowState state = new SimpleBrowserWindowState();
		public SimpleBrowserWindow() {
			InitializeComponent();
			browser.MessageHook += BrowserMessageHook;
			DataContext = state;
		}

		[SuppressMessage( "Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands" )]
		public Uri ForcedNavigationRoot { get; set; }

		[SuppressMessage( "Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands" )]
		public void Navigate( Uri uri ) {
			browser.Navigate( uri );
		}

		private void BrowserNavigating( object sender, NavigatingCancelEventArgs e ) {
			Trace.WriteLine( e.Uri, "Browser_Navigating " + e.NavigationMode );
			// Relative and javascript: addresses are never blocked; otherwise the target must lie
			// under the root, so a root ending in /docs/ admits /docs/page but blocks /other.
			e.Cancel = ForcedNavigationRoot != null && e.Uri.IsAbsoluteUri &&
			           !e.Uri.Scheme.Equals( "javascript", StringComparison.OrdinalIgnoreCase ) && !ForcedNavigationRoot.IsBaseOf( e.Uri );

			if ( e.Cancel )
				MessageBox.Show( this, Messages.Get( CultureInfo.CurrentCulture, Message.UriNotRelative, ForcedNavigationRoot ),
				                 "Canceled " + e.Uri,
				                 MessageBoxButton.OK,
				                 MessageBoxImage.Exclamation );
		}

		private void BrowserNavigated( object sender, NavigationEventArgs e ) {
			Trace.WriteLine( e.Uri, "Browser_Navigated " + e.ExtraData );
			// Keeps the address that is shown and used by HyperlinkClick in step with the page
			// actually reached.
			state.CurrentUri = e.Uri;
		}

		private IntPtr BrowserMessageHook( IntPtr hwnd,
		                                   int msg,
		                                   IntPtr wParam,
		                                   IntPtr lParam,
		                                   ref bool handled
		                                   ) {
			// Const takeover from Win32 headers:
			const int WM_NCDESTROY = 0x0082;
			// Stop javascript from closing all browser windows recursively, because (h)wnd == 0 then:
			if ( msg == WM_NCDESTROY && lParam == IntPtr.Zero && IsLoaded )
				Close();
			// handled stays false, so the message goes on to normal processing.
			return IntPtr.Zero;
		}

		private void HyperlinkClick( object sender, RoutedEventArgs e ) {
			// Opens the current address with the shell's default handler, outside the restricted
			// browser.
			Process.Start( state.CurrentUri.ToString() );
		}

		private void CloseCommandBindingExecuted( object sender, ExecutedRoutedEventArgs e ) {
			Close();
		}
	}
}
