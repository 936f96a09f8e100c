/*
 * Provides F1 help from a wiki. Attached properties give each element a page name and a URL
 * template, and a Help command binding registered for every DependencyObject turns them into a
 * page URL. The command is enabled only when a HEAD request shows the page exists, with results
 * cached per URL for a minute. Executing it opens or reuses one browser window per owner window
 * and navigates it to the page.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using SolriNix.Common;
using SolriNix.WPF.CommonWindows;
using SolriNix.WPF.Controls.Dictionaries;

#endregion

namespace SolriNix.WPF.Controls {
	[Obsolete("Klasse HelpProvider im selben Namespace kann jetzt beides: " + "Browser-Onlinehilfe und CHM-Offline-Hilfe")]
	public static class WikiBasedHelpProvider {
		public static readonly DependencyProperty WikiUrlTemplateProperty;
		public static readonly DependencyProperty PageNameProperty;
		private const string HttpUserAgent = "WikiBasedHelpProvider-Seek";
		/// <summary>
		/// Default of PageName; treated the same as an empty name.
		/// </summary>
		private const string UndefinedPageName = "~undefined~";
		/// <summary>
		/// On an owner window it holds that window's help browser, and on each browser it holds the
		/// browser itself.
		/// </summary>
		private static readonly DependencyProperty HelpWinPerBaseWinProperty;
		private static readonly IDictionary<Uri, CachedPageResult> PageNameCache;
		private static string wikiUrlTemplateField;
		private static bool useWindowOrPageClassForFallbackField;

		static WikiBasedHelpProvider() {
			//register attached properties
			WikiUrlTemplateProperty = DependencyProperty.RegisterAttached(
				"WikiUrlTemplate",
				typeof(string),
				typeof(WikiBasedHelpProvider),
				new UIPropertyMetadata(string.Empty));

			// The validate callback rejects null, empty and values for which
			// Encoding.ASCII.CanConvertLossless is false, so setting such a value throws; the
			// default passes it.
			PageNameProperty = DependencyProperty.RegisterAttached(
				"PageName",
				typeof(string),
				typeof(WikiBasedHelpProvider),
				new PropertyMetadata(UndefinedPageName),
				obj => {
					var str = obj as string;
					return !string.IsNullOrEmpty(str) &&
						Encoding.ASCII.CanConvertLossless(str);
				});

			HelpWinPerBaseWinProperty =
				DependencyProperty.RegisterAttached(
					"HelpBrowserWin",
					typeof(SimpleBrowserWindow),
					typeof(WikiBasedHelpProvider));

			// Indexed by full page URL; entries are built from the URL by the given factory.
			PageNameCache =
				new AutoConstructDictionary<Uri, CachedPageResult>(
					url => new CachedPageResult(url));

			useWindowOrPageClassForFallbackField = true;
			HelpOnHelpPageName = "HelpOnHelp";

			//register UI command
			var helpCommandBinding = new CommandBinding(ApplicationCommands.Help);

			helpCommandBinding.CanExecute += Binding_CanExecute;
			helpCommandBinding.Executed += Binding_Executed;

			// Registering on DependencyObject routes the Help command from any element to these
			// handlers unless an instance binding handles it first.
			CommandManager.RegisterClassCommandBinding(typeof(DependencyObject), helpCommandBinding);

			CommonCommands.EnsureClassLoaded();
		}

		/// <summary>
		///   Sofern dies nicht null ist, wird das Überschreiben der URL beim
		///   Navigieren in die WikiHilfe verhindert.
		/// </summary>
		public static Uri ForcedNavigationRoot {
			get; set;
		}

		public static string HelpOnHelpPageName {
			get; set;
		}

		public static void Initialize(
			string wikiAddressTemplate,
			bool useWindowOrPageClassForFallback) {
			wikiUrlTemplateField = wikiAddressTemplate;
			useWindowOrPageClassForFallbackField = useWindowOrPageClassForFallback;
			PageNameCache.Clear();
			// Sends a diagnostic HEAD request to the wiki host on a thread-pool thread; its result
			// is only traced.
			new Action<string>(TestRequestHandler).BeginInvoke(wikiAddressTemplate, null, null);
		}

		public static string GetWikiUrlTemplate(DependencyObject obj) {
			return (string)obj.GetValue(WikiUrlTemplateProperty);
		}

		public static void SetWikiUrlTemplate(DependencyObject obj, string value) {
			obj.SetValue(WikiUrlTemplateProperty, value);
		}

		public static string GetPageName(DependencyObject obj) {
			return (string)obj.GetValue(PageNameProperty);
		}

		public static void SetPageName(DependencyObject obj, string value) {
			obj.SetValue(PageNameProperty, value);
		}

		[DebuggerStepThrough]
		private static void TestRequestHandler(string address) {
			// The page name is only filler: GetLeftPart(Authority) keeps just scheme, host and
			// port.
			var url = GetUri("dummy", address).GetLeftPart(UriPartial.Authority);
			HttpWebRequest req = null;
			try {
				req = (HttpWebRequest)WebRequest.Create(url);
				req.Method = "HEAD";
				req.UserAgent = HttpUserAgent;
				try {
					using (var resp = req.GetResponse()) {
						Trace.WriteLine(resp.ResponseUri, url);
					}
				}
				catch (Exception ex) {
					Trace.TraceError(ex.ToString());
				}
			}
			finally {
				DisposableHelpers.DisposeIfDisposableAndSetNull(ref req);
			}
		}

		/// <summary>
		/// Returns the page name and its URL, or null with a null URL when either is missing. An
		/// unset name on a Window or Page falls back to the type name if enabled. The template is
		/// searched up the logical parent chain while it is null. The global template from
		/// Initialize is used when the element's template is empty.
		/// </summary>
		private static string GetPageNameWithFallback(DependencyObject obj, out Uri url) {
			var pageName = GetPageName(obj);
			if (string.IsNullOrEmpty(pageName) || pageName == UndefinedPageName) {
				if (useWindowOrPageClassForFallbackField) {
					if (obj is Window || obj is Page) {
						pageName = obj.GetType().Name;
					}
				}
			}

			if (string.IsNullOrEmpty(pageName) || pageName == UndefinedPageName) {
				url = null;
			}
			else {
				string wikiUrlTemplate;
				var current = obj;

				do {
					wikiUrlTemplate = GetWikiUrlTemplate(current);
					current = (current as FrameworkElement)?.Parent;
				} while (wikiUrlTemplate == null && current != null);

				url = string.IsNullOrEmpty(wikiUrlTemplate) ?
					(string.IsNullOrEmpty(wikiUrlTemplateField) ?
						null :
						GetUri(pageName, wikiUrlTemplateField)) :
					GetUri(pageName, wikiUrlTemplate);
				if (url == null) {
					pageName = null;
				}
			}

			return pageName;
		}

		private static void Binding_CanExecute(object untypedSender, CanExecuteRoutedEventArgs e) {
			var sender = untypedSender as DependencyObject;
			var obj = sender;

			// Elements outside any window, and senders that are not DependencyObjects, never
			// enable help.
			if (sender == null || Window.GetWindow(obj) == null) {
				e.CanExecute = false;
				return;
			}

			Uri url;
			var pageName = GetPageNameWithFallback(obj, out url);

			// A new or stale cache entry makes this a blocking HEAD request of up to three
			// seconds.
			e.CanExecute = !string.IsNullOrEmpty(pageName) && url != null && PageNameCache[url].Exists;
		}

		private static void Binding_Executed(object untypedSender, ExecutedRoutedEventArgs e) {
			var sender = (DependencyObject)untypedSender;
			var ownerWin = Window.GetWindow(sender);
			if (ownerWin == null) {
				return;
			}

			Uri url;
			GetPageNameWithFallback(sender, out url);
			Trace.WriteLine(url, "WikiBasedHelpProvider.Execute");

			e.Handled = true;
			ShowHelpWindow(ownerWin, url, false);
		}

		/// <summary>
		/// Keeps one browser per owner and focuses it on repeat calls. A new browser's title
		/// follows the owner's title through a localized format, and it closes together with the
		/// owner. With forceCreateNew the browser is neither shown nor stored on the owner, and its
		/// Closed handler leaves the owner's slot alone.
		/// </summary>
		private static SimpleBrowserWindow ShowHelpWindow(Window owner, Uri uri, bool forceCreateNew) {
			var browserWin = (SimpleBrowserWindow)owner.GetValue(HelpWinPerBaseWinProperty);
			var browserWinInitiallyNull = browserWin == null;

			if (browserWinInitiallyNull || forceCreateNew) {
				browserWin = new SimpleBrowserWindow();
				browserWin.SetBinding(
					Window.TitleProperty,
					new Binding("Title") {
						Source = owner,
						StringFormat = Messages.Get(Message.WikiHelpWindowTitle)
					});

				SetPageName(browserWin, HelpOnHelpPageName);
				browserWin.ForcedNavigationRoot = ForcedNavigationRoot;

				owner.Closed += (s2, e2) => browserWin.Close();
				browserWin.Closed += (s2, e2) => {
					if (browserWinInitiallyNull) {
						owner.SetValue(HelpWinPerBaseWinProperty, null);
					}
				};

				if (browserWinInitiallyNull) {
					owner.SetValue(HelpWinPerBaseWinProperty, browserWin);
				}
				// Because the browser points at itself, F1 inside it, where Window.GetWindow
				// returns the browser, reuses that same window for the HelpOnHelpPageName page.
				browserWin.SetValue(HelpWinPerBaseWinProperty, browserWin);

				if (!forceCreateNew) {
					browserWin.Show();
				}
			}
			else {
				browserWin.Focus();
			}

			browserWin.Navigate(uri);

			return browserWin;
		}

		private static Uri GetUri(string pageName, string wikiUrlTemplate) {
			// Replaces the placeholders with the page name and current UI culture; under de-DE,
			// {ShortLanguage} becomes de and {Language} becomes de-DE. The result must be an
			// absolute URI, or the constructor throws.
			return new Uri(
				wikiUrlTemplate
					.Replace("{PageName}", pageName)
					.Replace("{ShortLanguage}", CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
					.Replace("{Language}", CultureInfo.CurrentUICulture.Name));
		}

		private sealed class CachedPageResult {
			private readonly Uri url;
			private DateTime lastRefresh;
			private bool exists;

			public CachedPageResult(Uri url) {
				this.url = url;
			}

			public bool Exists {
				get {
					RefreshIfOutdated();
					return exists;
				}
			}

			[DebuggerStepThrough]
			private void RefreshIfOutdated() {
				// lastRefresh starts at DateTime.MinValue, so the first read always queries. A
				// refresh at 10:00:30 is still used at 10:01:10, because it is later than
				// 10:00:10.
				if (lastRefresh > DateTime.Now.AddMinutes(-1)) {
					return;
				}

				var req = (HttpWebRequest)WebRequest.Create(url);
				req.UserAgent = HttpUserAgent;
				req.Method = "HEAD";
				req.Timeout = 3000;

				try {
					using (var resp = (HttpWebResponse)req.GetResponse()) {
						exists = (resp.StatusCode == HttpStatusCode.OK);
					}
				}
				catch (WebException ex) {
					//assumes that the wiki is read-protected
					//in the case that this result is sent:
					//user not logged in or not allowed to see this page
					using (ex.Response) {
					var resp = ex.Response as HttpWebResponse;
					// Any other status, or no response at all, counts as missing. Other exception
					// types propagate and leave lastRefresh unchanged, so the next read tries
					// again.
					exists = resp != null && (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden);
					}
				}

				lastRefresh = DateTime.Now;
			}
		}
	}
}
