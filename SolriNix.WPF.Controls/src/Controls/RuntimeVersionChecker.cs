/*
 * Runs a startup gate that checks the running .NET 4 runtime is new enough, optionally shows a
 * splash screen, then confirms that this library's embedded XAML resources can be loaded.
 * Check403Installed detects the runtime update by looking for an enum member, while the older
 * Check40Installed overloads compare Environment.Version. The overloads marked as obsolete with
 * the error flag only throw. A failed check shows a message box and returns false or null, leaving
 * it to the caller to stop. The splash close delegate is also kept in a static field so
 * CloseSplashIfStillVisible can remove the splash later.
 */
namespace SolriNix.WPF.Controls
{
  using System;
  using System.Linq;
  using System.Runtime;
  using System.Windows;

  using SolriNix.Common;
  using SolriNix.Common.Properties;

  using NLog;

  public static class RuntimeVersionChecker
  {
    /// <summary>
    /// ShowSplash sets this field and the close delegate clears it, so it is null whenever no
    /// tracked splash is open.
    /// </summary>
    private static Action currentCloseSplashMethod;

    /// <summary>
    /// Überprüft, ob die Runtime-Version 4.0 (bzw. 4.0.3 Patch 1 oder neuer) vorhanden ist.
    /// Andernfalls wird der Benutzer entsprechend informiert, und der Prozess wird beendet (exit code 1, falhur).
    /// </summary>
    /// <param name="splashResourceUri">Relative Uri-Resource eines Splash-Screens im aktuellen Project. Darf NULL sein</param>
    [Obsolete(@"AutoCloseSplash macht einfach nur Ärger -- Overload ohne Parameter 'autoClose' verwenden", true)]
    public static Action Check40Installed(Uri splashResourceUri, bool autoClose)
    {
      // The Obsolete attribute with its error flag makes every ordinary call a build error, so
      // this body is not reached from compiled callers.
      throw new NotSupportedException();
    }

    /// <summary>
    /// Überprüft ob die .NET-Runtime 4.0 bzw. 4.0.3 installiert ist.
    /// Gleichzeitig kann ein Splashscreen angezeigt werden.
    /// </summary>
    /// <param name="splashResourceUri">Vollständige Pack-Uri für den Splashscreen oder NULL (dann kein Splashscreen anzeigen)</param>
    /// <param name="closeSplashMethod">Soll der Splashscreen zur Anwendungslaufzeit manuell entfernt werden, kann der Delegat hier abgerufen werden.</param>
    /// <returns>TRUE, wenn die Runtime 4.x vorhanden ist, FALSE im Fehlerfall.</returns>
    [Obsolete(@"AutoCloseSplash macht einfach nur Ärger -- Overload ohne Parameter 'autoClose' verwenden", true)]
    public static bool Check40Installed(Uri splashResourceUri, bool autoClose, out Action closeSplashMethod)
    {
      // Rejected at build time like the other autoClose overload.
      throw new NotSupportedException();
    }

    /// <summary>
    /// Überprüft, ob die Runtime-Version 4.0 (bzw. 4.0.3 Patch 1 oder neuer) vorhanden ist.
    /// Andernfalls wird der Benutzer entsprechend informiert, und der Prozess wird beendet (exit code 1, falhur).
    /// </summary>
    /// <param name="splashResourceUri">Relative Uri-Resource eines Splash-Screens im aktuellen Project. Darf NULL sein</param>
    [Obsolete(@".net4-Anwendungen auf Check403Installed umstellen -- bei 4.5(.1) sollte die SKU-Angabe in app.config ausreichend sein.")]
    public static Action Check40Installed(Uri splashResourceUri)
    {
      Action closeNowMethod;
      // A failed check yields null instead of a close delegate, so callers can test the result for
      // null.
      if (!Check40Installed(splashResourceUri, out closeNowMethod))
      {
        closeNowMethod = null;
      }

      return closeNowMethod;
    }

    /// <summary>
    /// Überprüft ob die .NET-Runtime 4.0 bzw. 4.0.3 installiert ist.
    /// Gleichzeitig kann ein Splashscreen angezeigt werden.
    /// </summary>
    /// <param name="splashResourceUri">Vollständige Pack-Uri für den Splashscreen oder NULL (dann kein Splashscreen anzeigen)</param>
    /// <param name="closeSplashMethod">Soll der Splashscreen zur Anwendungslaufzeit manuell entfernt werden, kann der Delegat hier abgerufen werden.</param>
    /// <returns>TRUE, wenn die Runtime 4.x vorhanden ist, FALSE im Fehlerfall.</returns>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    [Obsolete(@".net4-Anwendungen auf Check403Installed umstellen -- bei 4.5(.1) sollte die SKU-Angabe in app.config ausreichend sein.")]
    public static bool Check40Installed(Uri splashResourceUri, out Action closeSplashMethod, Uri logoUri = null)
    {
      // Passes the minimum version and the readable name used in the failure text; the comparison
      // and all other work happen in CheckNetXyInstalled.
      return CheckNetXyInstalled(new Version(4, 0, 30319, 1), "4.0", splashResourceUri, out closeSplashMethod, logoUri);
    }

    /// <summary>
    /// Überprüft ob die .NET-Runtime 4.0.3 (bzw. 4.0.3 Patch 1 oder neuer) installiert ist.
    /// Gleichzeitig kann ein Splashscreen angezeigt werden.
    /// </summary>
    /// <param name="splashResourceUri">Vollständige Pack-Uri für den Splashscreen oder NULL (dann kein Splashscreen anzeigen)</param>
    /// <param name="closeSplashMethod">Soll der Splashscreen zur Anwendungslaufzeit manuell entfernt werden, kann der Delegat hier abgerufen werden.</param>
    /// <returns>TRUE, wenn die Runtime 4.x vorhanden ist, FALSE im Fehlerfall.</returns>
    public static bool Check403Installed(Uri splashResourceUri, out Action closeSplashMethod, Uri logoUri = null)
    {
      // Reflection inspects the enum of the runtime actually loaded, so the answer reflects the
      // installed runtime rather than the one compiled against.
      var isNet403 = typeof(GCLatencyMode).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Select(f => f.Name).Contains("SustainedLowLatency");

      if (isNet403)
      {
        // ShowSplash hands back a do-nothing delegate for a null Uri, so closeSplashMethod is
        // always set on this path.
        ShowSplash(splashResourceUri, out closeSplashMethod);
        // The logo Uri falls back to the splash Uri, and resources are checked only after the
        // splash is up.
        PreCheckResources(logoUri ?? splashResourceUri);
        return isNet403;
      }
      else
      {
        string minOsReqReadable;
        string urlInstallerPage;

        // A major OS version below 6 selects the older installer and its version text; newer
        // systems are sent to the newer one.
        if (Environment.OSVersion.Version.Major < 6)
        {
          minOsReqReadable = "4.0.3";
          urlInstallerPage = @"http://www.microsoft.com/download/details.aspx?id=29053";
        }
        else
        {
          minOsReqReadable = "4.5.2";
          urlInstallerPage = @"http://www.microsoft.com/download/details.aspx?id=42643";
        }

        // The page is opened in the default browser before the message box appears, so it is
        // already open when the user reads the text.
        System.Diagnostics.Process.Start(urlInstallerPage);

        ShowMessage(string.Format("Your version of .NET 4 is rather old. Please install the newest updates available for your operating system.\r\n\r\nYou can install version {0} from the following URL (your default web browser should already have opened it):\r\n  {1}", minOsReqReadable, urlInstallerPage), "Outdated .NET Runtime Version");

        // No splash was shown on this path, so the caller gets no close delegate together with a
        // false result.
        closeSplashMethod = null;
        return isNet403;
      }
    }

    internal static void CloseSplashIfStillVisible()
    {
      // Does nothing when no splash was shown or it has already been closed.
      if (currentCloseSplashMethod != null)
      {
        currentCloseSplashMethod();
      }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool CheckNetXyInstalled(Version minVer, string minVerNiceName, Uri splashResourceUri, out Action closeSplashMethod, Uri logoUri)
    {
      // Set first so every early return leaves the out parameter assigned.
      closeSplashMethod = null;

      var currentVersion = Environment.Version;
      try
      {
        if (currentVersion < minVer)
        {
          // Routes the too-old case into the TypeLoadException handler, which also serves a real
          // type load failure in this block.
          throw new TypeLoadException();
        }
      }
      catch (TypeLoadException)
      {
        // The handler repeats the version comparison to pick the text. Below the minimum, the
        // old-runtime text receives the minimum version, the current version and the readable
        // name. Otherwise, the feature-not-found text receives only the current version and the
        // name.
        var netYversionMessage = currentVersion < minVer ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.NetXYOldRuntimeMessage, minVer, currentVersion, minVerNiceName) : string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.NetXYFeatureNotFoundMessage, currentVersion, minVerNiceName);
        ShowMessage(netYversionMessage, Resources.FailureMessage);
        return false;
      }
      catch (Exception x)
      {
        ShowMessage(x.Message, x.GetType().AssemblyQualifiedName);
        return false;
      }

      if (splashResourceUri != null)
      {
        ShowSplash(splashResourceUri, out closeSplashMethod);
      }
      else
      {
        // With no splash, callers still receive a callable delegate that does nothing.
        closeSplashMethod = () => { };
      }

      PreCheckResources(logoUri ?? splashResourceUri);
      return true;
    }

    private static void ShowMessage(string message, string title)
    {
      // Right-to-left UI cultures get right-to-left reading. DefaultDesktopOnly lets the box
      // appear without an owner window, so it can show before any application window exists.
      var windowFlowSettings = System.Globalization.CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? MessageBoxOptions.RtlReading : MessageBoxOptions.None;
      MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK, windowFlowSettings | MessageBoxOptions.DefaultDesktopOnly);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void PreCheckResources(Uri logoUri)
    {
      // Runs before the about-box background is assigned; a null logo Uri is passed on as null.
      CommonCommands.EnsureClassLoaded();
      CommonCommands.DefaultAboutBoxBackgroundUri = logoUri;

      // Paths are relative to this assembly's component root; EnsureResourceExists adds the
      // assembly prefix.
      var resxUris = new[]
                {
                  "/windows/aboutboxwindow.xaml",
                  "/windows/changelogwindow.xaml", 
                  "/windows/dongleselector.xaml",
                  "/windows/exceptionwindow.xaml",
                  "/windows/jobdirectorymanagerwindow.xaml",
                  "/windows/licensemanagerwindow.xaml",
                  "/windows/printpreviewwindow.xaml",
                  "/windows/progresswindow.xaml",
                  "/windows/simplebrowserwindow.xaml", 
                  "/windows/simpleinputwindow.xaml",
                  "/dictionaries/images.xaml",
                  "/dictionaries/licenseagreement.xaml",
                  "/dictionaries/messages.xaml",
                  "/silverlight/controls/asyncoperationpendinganimation.xaml",
                  "/themes/generic.xaml",
                };

      // Every path is checked even after a failure, so the user sees one message box per missing
      // resource.
      foreach (var resUri in resxUris)
      {
        EnsureResourceExists(resUri);
      }
    }

    private static void EnsureResourceExists(string relativeUrlPart)
    {
      System.Windows.Resources.StreamResourceInfo sri;
      try
      {
        // A missing resource can surface as an IOException or as a null result, and both are
        // treated as missing.
        sri = Application.GetResourceStream(new Uri("/SolriNix.WPF.Controls;component" + relativeUrlPart, UriKind.Relative));
      }
      catch (System.IO.IOException)
      {
        sri = null;
      }

      if (sri == null)
      {
        // Only informs the user; startup continues once the box is dismissed.
        ShowMessage("resource is missing: " + relativeUrlPart, "compile-error: rebuild to fix");
      }
      else
      {
        using (sri.Stream)
        {
          // A resource that exists but is empty fails this assertion, and the using block disposes
          // the stream either way.
          System.Diagnostics.Trace.Assert(sri.Stream.Length > 0);
        }
      }
    }

    private static void ShowSplash(Uri resourceUri, out Action closeNowMethod)
    {
      if (resourceUri == null)
      {
        closeNowMethod = () => { };
        return;
      }

      // SplashScreen takes a resource name, so only the Uri's original text is passed.
      var splash = new SplashScreen(resourceUri.OriginalString);

      // The splash is not auto-closed, so it stays until the close delegate runs. It is topmost
      // only when no debugger is attached, so it does not cover the debugger.
      splash.Show(false, !System.Diagnostics.Debugger.IsAttached);
      // The closure nulls its captured splash after closing, so a second call returns at once.
      // TimeSpan.Zero closes the splash without a fade.
      closeNowMethod = () =>
      {
        if (splash == null)
        {
          return;
        }

        splash.Close(TimeSpan.Zero);
        splash = null;
        currentCloseSplashMethod = null;
      };

      // Only the most recent splash is tracked, so another ShowSplash call replaces the stored
      // delegate.
      currentCloseSplashMethod = closeNowMethod;
    }
  }
}
