/*
 * Decides whether a licence dialog must appear, and hosts that dialog. ExecuteOnLicenseProblems
 * checks the local licence first. If the licence passes and is not awaiting an upgrade, it only
 * watches a background product-info request, and opens the dialog on the owner's dispatcher if the
 * server reports the licence superseded. Otherwise it waits until the owner is loaded and shows
 * the dialog modally. If the licence failed the check, closing the dialog shuts the whole
 * application down with exit code -1.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

  using SolriNix.Common;
using SolriNix.Common.REST.CustomerCare;
using SolriNix.Public.REST;
using SolriNix.WPF.Controls;
using JetBrains.Annotations;
using NLog;
using RestSharp;

namespace SolriNix.WPF.CommonWindows {
  /// <summary>
  ///   Interaction logic for LicenseManagerWindow.xaml
  /// </summary>
  [CLSCompliant(false)]
  public partial class LicenseManagerWindow {
    private readonly LicenseManagerContext context;

    public LicenseManagerWindow(string nolicenseEditionName = null) : this(null, nolicenseEditionName) {
    }

    /// <summary>
    /// The configurator runs before DataContext and InitializeComponent, so flags such as
    /// TerminatesOnClose are already set when the XAML bindings first read the context.
    /// </summary>
    private LicenseManagerWindow(Action<LicenseManagerWindow, LicenseManagerContext> configurator, string nolicenseEditionName) {
      context = new LicenseManagerContext(this, nolicenseEditionName);
      if(configurator != null)
        configurator(this, context);
      DataContext = context;
      InitializeComponent();
      AnonymousWpfAppUsageCollector.TrackWindow(this);
    }

    public static void ExecuteOnLicenseProblems([NotNull] Window owner, bool acceptEvaluation = true, string nolicenseEditionName = null) {
      // && binds tighter than ||, so a fully valid licence always passes, while an evaluation
      // licence passes only when acceptEvaluation is true.
      Func<LicenseInformation, bool> validator = li => li.LicenseIsValid || acceptEvaluation && li.LicenseIsValidOrEval;
      ExecuteOnLicenseProblems(owner, validator, nolicenseEditionName);
    }

    public static void ExecuteOnLicenseProblems([NotNull] Window owner, Func<LicenseInformation, bool> validator, string nolicenseEditionName = null) {
      var local = LicenseInformation.Default;
      var line = LicenseManagerContext.GetOrCreateProductInfoTask(LicenseManagerContext.GetEdition(nolicenseEditionName));
      var valid = validator(local);
      // A licence awaiting upgrade takes the dialog path even when the validator accepts it;
      // because valid is then true, the configurator leaves the application running on close.
      bool cont=local.LicenseStatus == MappedLicenseStatus.AwaitingUpgrade;
      if(valid && !cont)
        // ReSharper disable once AssignNullToNotNullAttribute
        line.ContinueWith(task => {
          ProductInfo prodInfo;
          try {
            // Each stage returns without a dialog on a fault or a null result, so a failed request
            // never interrupts the user. Unexpected exceptions are only logged as a warning.
            if(task.Exception != null || task.Result == null)
              return;
            var responseTask = task.Result.Item1;
            if(responseTask.Exception != null || responseTask.Result == null)
              return;
            prodInfo = responseTask.Result.TryDeserializeBsonResponse<ProductInfo>(System.Net.HttpStatusCode.OK);
            if(prodInfo == null)
              return;
          } catch(Exception ex) {
            LogManager.GetCurrentClassLogger().Warn(ex, "async ExecuteOnLicenseProblems-check failed");
            return;
          }
          if(!prodInfo.LicenseIsSuperseded)
            return;
          // The continuation runs off the UI thread, so the dialog is marshalled to the owner's
          // dispatcher. A null configurator means closing this dialog never terminates the app.
          owner.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => Execute(owner, null, nolicenseEditionName)));
        });
      else if(owner == null)
        throw new ArgumentNullException("owner");
      else if(!owner.IsLoaded) {
        // The whole check, including the validator, runs again once the owner has loaded, queued
        // at Input priority so the owner is on screen first.
        Action handler = () => ExecuteOnLicenseProblems(owner, validator, nolicenseEditionName);
        owner.Loaded += (sender, args) => owner.Dispatcher.BeginInvoke(DispatcherPriority.Input, handler);
      } else
        Execute(owner, (win, context) => {
          if(valid)
            return;
          // Reached only when validation failed: every close attempt is cancelled and the
          // application exits instead.
          win.Closing += TerminateOnClosing;
          context.TerminatesOnClose = true;
        }, nolicenseEditionName);
    }

    internal static void Execute(Window owner, Action<LicenseManagerWindow, LicenseManagerContext> configurator, string nolicenseEditionName = null) {
      new LicenseManagerWindow(configurator, nolicenseEditionName) {
        Owner = owner
      }.ShowDialog();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
      // Logout runs before base.OnClosing raises Closing, so it also runs when TerminateOnClosing
      // then cancels the close.
      context.Logout();
      base.OnClosing(e);
    }


    private static void TerminateOnClosing(object sender, System.ComponentModel.CancelEventArgs e) {
      e.Cancel = true;
      Application.Current.Shutdown(-1);
    }

    private void CloseCommandExecuted(object sender, ExecutedRoutedEventArgs e) {
      Close();
    }

    private void CustomerCenterLink_OnClick(object sender, RoutedEventArgs e) {
      Process.Start("https://customercare.example/");
    }

    private void WebSiteInfoText_OnInitialized(object sender, EventArgs eventArgs) {
      // Single throws unless the text block holds exactly one hyperlink, and that hyperlink
      // exactly one run.
      var hyperlink = ((TextBlock)sender).Inlines.OfType<Hyperlink>().Single();
      var run = hyperlink.Inlines.OfType<Run>().Single();
      var page = "https://customercare.example/";
      // If the run already shows the target text, the handler was attached earlier, so a repeated
      // Initialized does not add a second click handler.
      if(run.Text == page)
        return;
      hyperlink.Click += CustomerCenterLink_OnClick;
      run.Text = page;
    }

    private void DortarenLogoClick(object sender, MouseButtonEventArgs e) {
      Process.Start("http://www.vendor.example/");
    }

    private void TextBlockWithOfflineModeHyperlinkInitialized(object sender, EventArgs e) {
      var hyperlink = ((TextBlock)sender).Inlines.OfType<Hyperlink>().Single();
      // Removing before adding leaves exactly one subscription, even if Initialized fires more
      // than once.
      hyperlink.Click -= OfflineHyperlinkOnClick;
      hyperlink.Click += OfflineHyperlinkOnClick;
    }

    private void OfflineHyperlinkOnClick(object o, RoutedEventArgs args) {
      mainTabControl.SelectedItem = offlineTab;
    }
  }
}
