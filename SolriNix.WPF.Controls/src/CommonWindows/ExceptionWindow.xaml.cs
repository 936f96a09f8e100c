/*
 * Shows an unexpected exception in a modal dialog. Informative exceptions get a plain message box
 * instead, and so does a 417 Expect-100 failure. The static HandleException entry points pick the
 * owner, build the window and store an optional callback that can amend the outgoing report.
 * Sending goes through ExceptionReporting.LogExceptionAsync: the window fills the request from its
 * form and then either saves it as XML or lets it be sent. The completion handler shows the
 * result, or retries once after turning off Expect: 100-continue. ExceptionWrapper exposes the
 * exception to the XAML bindings and maps a few known messages to German user texts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.DirectoryServices;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Serialization;
using SolriNix.Common;
using SolriNix.Common.BugServiceReference;
using SolriNix.WPF.Controls;
using SolriNix.WPF.Controls.Dictionaries;
using JetBrains.Annotations;
using Microsoft.Win32;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace SolriNix.WPF.CommonWindows
{
	/// <summary>
	/// Interaktionslogik für ExceptionWindow.xaml
	/// </summary>
	public partial class ExceptionWindow : Window
	{
		/// <summary>
		/// Read-only dependency properties let the XAML bind to the send state; only the private
		/// keys registered in the static constructor can set them.
		/// </summary>
		public static readonly DependencyProperty IsSendingReportProperty;
		public static readonly DependencyProperty SendReportResultProperty;
		private static readonly DependencyPropertyKey IsSendingReportPropertyKey;
		private static readonly DependencyPropertyKey SendReportResultPropertyKey;

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Yields the single wrapped root exception, giving the view a one-item sequence to bind
		/// to.
		/// </summary>
		public IEnumerable<object> Exceptions
		{
			[NotNull]
			get
			{
				yield return ex;
			}
		}

		/// <summary>
		/// Set only by the constructor that takes an exception, so the parameterless constructor
		/// alone leaves it null.
		/// </summary>
		private readonly ExceptionWrapper ex;

	    /// <summary>
	    /// Optional callback from HandleException that can edit the request after the form fields
	    /// have been copied into it.
	    /// </summary>
	    private Action<CreateReportRequest> customPreparation;

		/// <summary>
		/// True once a send succeeded; together with IsSendingReport it disables the send command,
		/// and a failed send resets it so the user can try again.
		/// </summary>
		private bool reportSent;

		static ExceptionWindow()
		{
			IsSendingReportPropertyKey = DependencyProperty.RegisterReadOnly("IsSendingReport", typeof(bool), typeof(ExceptionWindow), new UIPropertyMetadata(false));
			SendReportResultPropertyKey = DependencyProperty.RegisterReadOnly("SendReportResult", typeof(CreateReportResponse), typeof(ExceptionWindow), new UIPropertyMetadata(null));

			IsSendingReportProperty = IsSendingReportPropertyKey.DependencyProperty;
			SendReportResultProperty = SendReportResultPropertyKey.DependencyProperty;
		}

		private ExceptionWindow()
		{
			var userdata = ExceptionReporting.ExceptionReportingPersistentUserdata;

			var udWithWindow = userdata as IExceptionReportingPersistentUserdataWithWindow;
			if (udWithWindow != null)
			{
				// A missing placement record is created first, so WindowLocation always gets an
				// object to store into.
				if (udWithWindow.ExceptionWindowLocation == null)
					udWithWindow.ExceptionWindowLocation = new WindowPropertiesSettings();
				WindowLocation.SetStorage(this, udWithWindow.ExceptionWindowLocation);
			}
			else
				WindowStartupLocation = WindowStartupLocation.CenterScreen;

			InitializeComponent();
			Unloaded += (sender, e) => logger.Trace("Unloaded-Event");

			if (userdata != null)
			{
				// TextBox.Text binds two-way by default, so contact name and e-mail edited here
				// flow back into the user data object.
				BindingOperations.SetBinding(contactNameTB, TextBox.TextProperty, new Binding(userdata.GetPropertyName(ud => ud.ExceptionReportingContactName)) { Source = userdata });
				BindingOperations.SetBinding(contactEmailTB, TextBox.TextProperty, new Binding(userdata.GetPropertyName(ud => ud.ExceptionReportingContactEmail)) { Source = userdata });
			}

			// Looks up the Windows full name on a pool thread so the directory query does not hold
			// up opening the window.
			ThreadPool.QueueUserWorkItem(TryFillFullName);

			// Fades the label colour to red and back, endlessly.
			var animation = new ColorAnimation
                          	{
                          		To = Colors.Red,
                          		RepeatBehavior = RepeatBehavior.Forever,
                          		AutoReverse = true
                          	};
			// The brush is cloned because a brush from a style or resource is usually frozen and
			// cannot be animated; the animated copy then replaces the foreground.
			var brush = (SolidColorBrush)shortDescLabel.Foreground.Clone();
			brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
			shortDescLabel.Foreground = brush;
		}

		private ExceptionWindow([NotNull] Exception ex) : this()
		{
			logger.Warn(ex, "created ExceptionWindow for: {0}", ex?.Message ?? "{null}");
			this.ex = new ExceptionWrapper(ex);
			// The window is its own DataContext, so the XAML binds to Exceptions, RootException
			// and the send properties.
			DataContext = this;

			AnonymousWpfAppUsageCollector.TrackWindow(this);
		}

		public bool DumpReportToDisk { get; set; }

		public bool IsSendingReport
		{
			get { return (bool)GetValue(IsSendingReportProperty); }
			private set { SetValue(IsSendingReportPropertyKey, value); }
		}

		public object RootException { get { return ex; } }

		public CreateReportResponse SendReportResult
		{
			get { return (CreateReportResponse)GetValue(SendReportResultProperty); }
			private set { SetValue(SendReportResultPropertyKey, value); }
		}

		/// <summary>
		/// Checks run in order: informative, warning, user-message fault and wrapped informative
		/// exceptions get a simple message box; a 417 Expect-100 failure is repaired and reported
		/// as a configuration warning; everything else opens this dialog modally.
		/// </summary>
		public static void HandleException(Window owner, [NotNull] Exception ex, Action<CreateReportRequest> customPreparation)
		{
			var pie = ex as PureInformativeException;
			// A WarningException becomes an informative one with a warning icon and keeps its help
			// link.
			if (pie == null && ex is WarningException)
			{
				var wex = (WarningException)ex;
				pie = new PureInformativeException(wex.Message, wex.InnerException) { HelpLink = wex.HelpLink, Image = MessageBoxImage.Warning };
			}
			if (pie == null)
			{
				var faultException = ex as FaultException;
				var faultCode = WcfErrorLoggingBehaviorAttribute.JustUsermessageFaultCode;
				// Only a fault whose code matches JustUsermessageFaultCode in both name and
				// namespace counts as a plain user message.
				if ((faultException != null) && (faultException.Code.Name == faultCode.Name) && (faultException.Code.Namespace == faultCode.Namespace))
					pie = new PureInformativeException(faultException.Message, faultException);
			}
			// A ThreadInterruptedException is shown simply only when it wraps an informative
			// exception.
			if (pie == null && ex is ThreadInterruptedException)
				pie = ex.InnerException as PureInformativeException;
			if (pie != null)
			{
				pie.ShowSimpleMessagebox(owner);
				return;
			}

			HttpWebResponse response;
			if (Is417_100Exception(ex, out response))
			{
				Repair417_100Problem(response, ex);

				MessageBox.Show(
					owner,
					Messages.Get(Message.Expect100ContinueCorrectionNotification, ex.Message),
					Messages.Get(Message.ErroneousConfiguration),
					MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			var w = new ExceptionWindow(ex);
			// An owner that is not loaded is ignored, and the dialog then opens without one.
			if ((owner != null) && owner.IsLoaded)
				w.Owner = owner;
			w.customPreparation = customPreparation;
		    RuntimeVersionChecker.CloseSplashIfStillVisible();
			w.ShowDialog();
		}

		public static void HandleException(Exception ex, Action<CreateReportRequest> customPreparation)
		{
			// The owner is the active, visible window of the application, or none when there is no
			// application or no such window.
			var ownerWindow = Application.Current != null
				? Application.Current.Windows.OfType<Window>().SingleOrDefault(w => w.IsActive && (w.Visibility == Visibility.Visible))
					: null;
			HandleException(ownerWindow, ex, customPreparation);
		}

		public static void HandleException([NotNull] Exception ex)
		{
			HandleException(ex, null);
		}

		/// <summary>
		/// True only for a WebException, direct or as inner exception of a WCF ProtocolException,
		/// with protocol-error status and an HTTP 417 Expectation Failed response; response is then
		/// that response, otherwise null.
		/// </summary>
		private static bool Is417_100Exception(Exception ex, out HttpWebResponse response)
		{
			WebException webEx = ex as WebException;
			var protocolException = ex as ProtocolException;
			if ((webEx != null)
				|| ((protocolException != null) && ((webEx = protocolException.InnerException as WebException) != null)))
				if (webEx.Status == WebExceptionStatus.ProtocolError)
					if ((response = webEx.Response as HttpWebResponse) != null)
						if (response.StatusCode == HttpStatusCode.ExpectationFailed)
							return true;

			response = null;
			return false;
		}

		/// <summary>
		/// Turns off Expect: 100-continue for the failing endpoint and as the global default, then
		/// closes the endpoint's pooled connections so later requests go out without it.
		/// </summary>
		private static void Repair417_100Problem(HttpWebResponse response, Exception ex)
		{
			logger.Warn(
				ex,
				"Fixing 417_100 problem '{0} for result-uri '{1}'!",
				ex.Message,
				response.ResponseUri);
			var sp = ServicePointManager.FindServicePoint(response.ResponseUri, WebRequest.DefaultWebProxy);
			sp.Expect100Continue = false;
			ServicePointManager.Expect100Continue = false;
			sp.CloseConnectionGroup(null);
		}

		[DebuggerStepThrough]
		private void TryFillFullName([NotNull] object o)
		{
			string userName = null;
			try
			{
				string fullName;
				using (var currentIdentity = WindowsIdentity.GetCurrent())
				{
					if (currentIdentity == null)
						return;
					userName = "WinNT://" + currentIdentity.Name.Replace('\\', '/');
				}
				using (var userDirectory = new DirectoryEntry(userName))
					fullName = userDirectory.Properties["FullName"].Value as string;
				logger.Debug("async got FullName: {0}", fullName);
				Dispatcher.BeginInvoke(new Action(() =>
				{
					// Only an empty box is filled, so a name already bound from user data or typed
					// meanwhile stays.
					if (string.IsNullOrEmpty(contactNameTB.Text))
						contactNameTB.Text = fullName;
				}));
			}
			catch (COMException)
			{
			}
			catch (Exception ex)
			{
				// Any other failure is only traced; a COMException, such as from an unreachable
				// directory, is ignored silently.
				Trace.TraceError(userName + ": " + ex);
				DebuggerTools.Break("hier wird nur mit COMException gerechnet");
			}
		}

		private void SendReportCommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = !reportSent && !IsSendingReport;
		}

		private void SendReportCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			SendErrorReport();
		}

		/// <summary>
		/// The first callback fills the request and returns whether to send it; the second gets the
		/// completion together with the request captured by the first.
		/// </summary>
		private void SendErrorReport()
		{
			CreateReportRequest sentRequest = null;
			bool doSend = false;
			ExceptionReporting.LogExceptionAsync(ex.WrappedException, request =>
				{
					sentRequest = request;
					doSend = OnCustomPreparation(request);
					return doSend;
				}, crcea => SendReportCompletedHandler(crcea, sentRequest));
			// IsSendingReport takes the value doSend holds when LogExceptionAsync returns, so it
			// is true only if the preparation callback has already run and allowed the send.
			IsSendingReport = doSend;
		}

		/// <summary>
		/// Returns true to send, or false when DumpReportToDisk diverts the report to a file
		/// instead.
		/// </summary>
		private bool OnCustomPreparation(CreateReportRequest request)
		{
			request.contactName = contactNameTB.Text;
			request.contactEmail = contactEmailTB.Text;
			request.shortReport = shortDescriptionTB.Text;
			request.detailedReport = detailledDescriptionTB.Text;
			request.isReplicable = isReplicableCB.IsChecked;
			if (customPreparation != null)
				customPreparation(request);

			if (Owner != null)
			{
				var focusedElement = FocusManager.GetFocusedElement(Owner);
				// Prepends the owner type and focus chain, with the existing details after a ---
				// line, e.g. "Window: X", "Focus: A -> B", "---", then the old text.
				request.applicationDetails = "Window: " + Owner.GetType().FullName + Environment.NewLine
					+ (focusedElement == null ? string.Empty : "Focus: " + string.Join(" -> ", GetFocusChain(focusedElement)) + Environment.NewLine)
					+ (!string.IsNullOrWhiteSpace(request.applicationDetails) ? "---" + Environment.NewLine : string.Empty)
					+ request.applicationDetails;
			}

			if (DumpReportToDisk)
			{
				var dialog = new SaveFileDialog();
				// A sourceId of My.App gives ErrorReport_My-App_<UTC time>.xml in the documents
				// folder, whose directory is created if missing.
				var fileName = string.Format(
					"ErrorReport_{0}_{1}.xml",
					request.sourceId.Replace('.', '-').ReplaceInvalidFileNameChars('_'),
					DateTime.UtcNow.ToFilesystemSafeString());
				var defaultFullName = Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.Personal),
					fileName);
				var defaultInfo = new FileInfo(defaultFullName);
				if (!defaultInfo.Directory.Exists)
					defaultInfo.Directory.Create();
				dialog.FileName = defaultFullName;
				dialog.InitialDirectory = defaultInfo.DirectoryName;
				// ShowDialog returns a nullable bool, so only an explicit OK saves; cancelling
				// saves nothing.
				if (dialog.ShowDialog(this) == true)
				{
					// The anti-tampering token is added only on this path, right before the whole
					// request is serialised as XML.
					request.CreateAntiTamperingToken();

					var xsz = new XmlSerializer(request.GetType());
					using (var stream = dialog.OpenFile())
						xsz.Serialize(stream, request);

					AnonymousAppUsageCollector.Track(WpfCclFeature.SaveErrorReportToFile, 1, fileName);
					MessageBox.Show(this, Messages.Get(Message.ErrorLogSavedMessage, dialog.FileName), Messages.Get(Message.ErrorLogSavedTitle), MessageBoxButton.OK, MessageBoxImage.Information);
				}
				// Dumping always returns false, saved or not, so no report is sent when
				// DumpReportToDisk is set.
				return false;
			}
			return true;
		}

		private void SendReportCompletedHandler([NotNull] CreateReportCompletedEventArgs crcea,
			CreateReportRequest request)
		{
			IsSendingReport = false;
			var error = crcea.Error;
			if (error != null)
			{
				reportSent = false;

				HttpWebResponse response;
				// Repair417_100Problem sets ServicePointManager.Expect100Continue to false, so
				// this resend path runs at most once per process and a repeated 417 goes to the
				// error message.
				if (Is417_100Exception(error, out response) && ServicePointManager.Expect100Continue)
				{
					Repair417_100Problem(response, error);

					Thread.Sleep(1000);
					logger.Info("retry send after Repair417_100Problem");
					SendErrorReport();
				}
				else
				{
					logger.Error(error, "could not send error report: {0}", error.Message);
					MessageBox.Show(this,
						Messages.Get(Message.BugReportFailed, error.Message),
						Messages.Get(Message.BugReportFailedTitle),
						MessageBoxButton.OK,
						MessageBoxImage.Warning);
				}
			}
			else
			{
				var result = crcea.Result;
				reportSent = true;
				// The response is given the request that produced it before it is published and
				// the result tab is selected.
				result.Request = request;
				SendReportResult = result;
				mainTabControl.SelectedItem = contactDetailsTabItem;
				reportingTabControl.SelectedItem = reportResultTabItem;
			}
		}

		private void CloseCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			Close();
		}

		[NotNull]
		private static IEnumerable<string> GetFocusChain(IInputElement focus)
		{
			while (focus != null)
			{
				yield return focus.ToString();
				var focusParent = focus as DependencyObject;
				focus = focusParent != null ? FocusManager.GetFocusedElement(focusParent) : null;
			}
		}
	}

	/// <summary>
	/// Adapter für die <see cref="Exception"/> um Informationen
	/// an Views bereitstellen zu können.
	/// </summary>
	[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
	public sealed class ExceptionWrapper
	{
		/// <summary>
		/// IgnorePatternWhitespace lets the pattern below span several lines, so literal spaces are
		/// written as \s.
		/// </summary>
		const RegexOptions DefaultOptions
			= RegexOptions.IgnoreCase
			| RegexOptions.IgnorePatternWhitespace;

		/// <summary>
		/// The pattern is not anchored, so any message containing one of these three texts counts
		/// as low impact.
		/// </summary>
		private const string LowImpactMessageRegex = @"(?<LowImpactMessage>
  (Test\s\(outer\))
  |
  (The\smethod\sor\soperation\sis\snot\simplemented.)
  |
  (An\serror\soccurred\swhile\supdating\sthe\sentries\.\sSee\sthe\sinner\sexception\sfor\sdetails\.)
)";

		private readonly Exception ex;

		public ExceptionWrapper([NotNull] Exception ex)
		{
			this.ex = ex;
		}

		public Exception WrappedException
		{
			get { return ex; }
		}

		public string Message
		{
			get { return ex.Message; }
		}

		public string StackTrace
		{
			get { return ex.StackTrace; }
		}

		public string ClassName
		{
			get { return ex.GetType().FullName; }
		}

		public string HelpLink
		{
			get { return ex.HelpLink; }
		}

		public IDictionary Data
		{
			get { return ex.Data; }
		}

		public string Source
		{
			get { return ex.Source; }
		}

		/// <summary>
		/// False for blank messages, and also when the regex throws.
		/// </summary>
		public bool IsLowImpactException
		{
			get
			{
				if (string.IsNullOrWhiteSpace(Message))
					return false;
				try
				{
					var reLowImpact = new Regex(LowImpactMessageRegex, DefaultOptions);
					return reLowImpact.Match(Message)
						.Groups["LowImpactMessage"].Success;
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		public string PrimaryExceptionMessage
		{
			get
			{
				try
				{
					// Known messages are compared lowercased and replaced by German user texts; a
					// null Message throws here and the catch returns it unchanged.
					switch (Message.ToLowerInvariant())
					{
						case "the method or operation is not implemented.":
							return "Die aufgerufene Funktion ist noch nicht im Programm enthalten.";
						case "test (outer)":
							return "Sie haben erfolgreich eine Test-Exception ausgelöst. ;-)";
						case "an error occurred while updating the entries. see the inner exception for details.":
							if (WrappedException.InnerException == null)
								return "Fehler beim Aktualisieren der Datenbank, bitte prüfen Sie die Feldinhalte.";
							// The inner message is searched for a NULL-into-column text, e.g. "Der
							// Wert NULL kann in die Name-Spalte …" gives "Bitte prüfen Sie den
							// Inhalt von Name.".
							var reDbUpdate = new Regex(@"(Der\sWert\sNULL\skann\sin\sdie\s(?<LowImpactColumn>(.*))\-Spalte.*)", DefaultOptions);
							var match = reDbUpdate.Match(WrappedException.InnerException.Message);
							var lowImpactCol = match.Groups["LowImpactColumn"];
							if (lowImpactCol.Success)
								return string.Format("Bitte prüfen Sie den Inhalt von {0}.", lowImpactCol.Value);
							return "Fehler beim Aktualisieren der Datenbank, bitte prüfen Sie die Feldinhalte.";
						default:
							return Message;
					}
				}
				catch (Exception)
				{
					return Message;
				}
			}
		}
		public IEnumerable<ExceptionWrapper> Exceptions
		{
			get
			{
				// Each exception returned by GetInnerExceptionsIfAggregateException is wrapped,
				// giving the view a nested list.
				return ex.GetInnerExceptionsIfAggregateException().Select(x => new ExceptionWrapper(x));
			}
		}
	}
}
