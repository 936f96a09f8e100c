/*
 * View model of the licence window. It shows the running licence and asks the customer-care
 * server about the licence's product (one request per edition and process, shared with the
 * background check of LicenseManagerWindow.ExecuteOnLicenseProblems), then about the customer's
 * sales packets and licence tracks, which ProductInfoWrapper sorts for display. Creating or
 * downloading a licence asks the server for a licence file, stores it where the licence is looked
 * for and restarts the program: the new file is then checked like any other licence file on start.
 * Nothing here changes the running licence's status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using SolriNix.Common;
using SolriNix.Common.REST;
using SolriNix.Common.REST.CustomerCare;
using SolriNix.Public.REST;
using RestSharp;

namespace SolriNix.WPF.CommonWindows {
  [CLSCompliant(false)]
  public class LicenseManagerContext : PureNotifyPropertyChangedBase {
    private static readonly Dictionary<string, Task<Tuple<Task<IRestResponse>, RestClient>>> productInfoTasks = new Dictionary<string, Task<Tuple<Task<IRestResponse>, RestClient>>>();

    private readonly LicenseManagerWindow window;
    private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
    /// <summary>
    /// The window's thread, on which the server's answers are taken in.
    /// </summary>
    private readonly TaskScheduler uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();
    private RestClient client;
    private object product;
    private string serverMessage;
    private int selectedTabIndex;
    private bool terminatesOnClose;

    public LicenseManagerContext(LicenseManagerWindow window, string nolicenseEditionName) {
      this.window = window;
      License = LicenseInformation.Default;
      BuildDate = License?.VersionHolder?.BuildDate ?? DateTime.Today;
      GetOrCreateProductInfoTask(GetEdition(nolicenseEditionName))
        .ContinueWith(ProductInfoArrived, cancellation.Token, TaskContinuationOptions.None, uiScheduler);
    }

    public LicenseInformation License { get; }

    public DateTime BuildDate { get; }

    /// <summary>
    /// The product as a ProductInfoWrapper, once the server has answered.
    /// </summary>
    public object Product {
      get { return product; }
      private set { this.ChangeAndNotify(ref product, value, c => c.Product); }
    }

    /// <summary>
    /// Why the server part of the window is empty, when it is.
    /// </summary>
    public string ServerMessage {
      get { return serverMessage; }
      private set { this.ChangeAndNotify(ref serverMessage, value, c => c.ServerMessage); }
    }

    public int SelectedTabIndex {
      get { return selectedTabIndex; }
      set { this.ChangeAndNotify(ref selectedTabIndex, value, c => c.SelectedTabIndex); }
    }

    /// <summary>
    /// Set when the licence failed its check; closing the window then ends the program.
    /// </summary>
    public bool TerminatesOnClose {
      get { return terminatesOnClose; }
      set { this.ChangeAndNotify(ref terminatesOnClose, value, c => c.TerminatesOnClose); }
    }

    /// <summary>
    /// The licence's edition, or the given name while there is no licence.
    /// </summary>
    public static string GetEdition(string nolicenseEditionName) {
      var li = LicenseInformation.Default;
      if(li == null || li.LicenseStatus == MappedLicenseStatus.NotLicensed)
        return nolicenseEditionName;
      return li[WellknownLicenseinformation.Edition].NullIfEmpty() ?? nolicenseEditionName;
    }

    /// <summary>
    /// Starts the product-info request for the edition once per process; the outer task builds
    /// the request (reading the hardware id takes a while), the inner one is the request itself.
    /// </summary>
    public static Task<Tuple<Task<IRestResponse>, RestClient>> GetOrCreateProductInfoTask(string edition) {
      lock(productInfoTasks) {
        Task<Tuple<Task<IRestResponse>, RestClient>> task;
        if(!productInfoTasks.TryGetValue(edition ?? string.Empty, out task))
          productInfoTasks[edition ?? string.Empty] = task = Task.Run(() => {
            var restClient = new RestClient(CommonConstants.SolriNixCustomerCareRoot);
            var request = CreateRequest("productinfo", Method.GET);
            request.AddParameter("edition", edition);
            return Tuple.Create(restClient.ExecuteTaskAsync(request), restClient);
          });
        return task;
      }
    }

    public void CreateAndActivateLicense(SaleInfo sale) {
      var request = CreateRequest("licenses", Method.POST);
      request.AddParameter("saleNumber", sale.SaleNumber);
      ActivateLicenseFrom(request);
    }

    public void DownloadAndActivateLicense(int licenseTrackId) {
      var request = CreateRequest("licenses/{trackId}", Method.GET);
      request.AddUrlSegment("trackId", licenseTrackId.ToString());
      ActivateLicenseFrom(request);
    }

    public void OpenShop(string url) {
      Process.Start(url);
    }

    /// <summary>
    /// Ends the session with the server: answers still outstanding are dropped.
    /// </summary>
    public void Logout() {
      cancellation.Cancel();
      client = null;
    }

    /// <summary>
    /// Every request names the application and the machine, so that the server answers for this
    /// installation only.
    /// </summary>
    private static RestRequest CreateRequest(string resource, Method method) {
      var request = new RestRequest(resource, method);
      request.AddHeader("Accept", RestInterfaceBase.ApplicationBson);
      var li = LicenseInformation.Default;
      if(li != null) {
        request.AddParameter("app", li.VersionHolder?.CombinedSuiteAndAppName);
        request.AddParameter("hardwareId", li.CurrentMachineHardwareId);
      }
      return request;
    }

    private void ProductInfoArrived(Task<Tuple<Task<IRestResponse>, RestClient>> task) {
      if(task.Exception != null || task.Result == null) {
        ServerMessage = "The customer care server could not be asked.";
        return;
      }
      client = task.Result.Item2;
      task.Result.Item1.ContinueWith(responseTask => {
        var prodInfo = responseTask.Exception == null ? responseTask.Result.TryDeserializeBsonResponse<ProductInfo>(HttpStatusCode.OK) : null;
        if(prodInfo == null) {
          ServerMessage = "The customer care server did not answer.";
          return;
        }
        var wrapper = new ProductInfoWrapper(prodInfo, this);
        Product = wrapper;
        client?.ExecuteTaskAsync(CreateRequest("customercare", Method.GET))
          .ContinueWith(ccTask => {
            var contents = ccTask.Exception == null ? ccTask.Result.TryDeserializeBsonResponse<CustomerCareContents>(HttpStatusCode.OK) : null;
            if(contents == null)
              return;
            wrapper.ClearCustomerCareInfo();
            wrapper.GotCustomerCareInfo(contents);
          }, cancellation.Token, TaskContinuationOptions.None, uiScheduler);
      }, cancellation.Token, TaskContinuationOptions.None, uiScheduler);
    }

    /// <summary>
    /// Stores the licence file the server answers with where the program looks for its licence,
    /// and restarts the program so that it is read and checked.
    /// </summary>
    private void ActivateLicenseFrom(RestRequest request) {
      var response = client?.Execute(request);
      var path = License?.DefaultLicenseFileAbsolutePath;
      if(response == null || response.StatusCode != HttpStatusCode.OK || response.RawBytes == null || response.RawBytes.Length == 0 || path == null) {
        MessageBox.Show(window, "The licence could not be obtained from the customer care server.", window.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllBytes(path, response.RawBytes);
      MessageBox.Show(window, "The licence has been stored. The program restarts now to read it.", window.Title, MessageBoxButton.OK, MessageBoxImage.Information);
      Process.Start(Environment.GetCommandLineArgs()[0]);
      Application.Current.Shutdown();
    }
  }
}
