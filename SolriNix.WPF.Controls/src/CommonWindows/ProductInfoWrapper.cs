/*
 * Wraps one product's license data for a WPF license window and turns the server's customer care
 * contents into bindable lists of sales packets, renewal packets, upgrade packets and license
 * tracks. The constructor builds the upgrade wrappers and computes how many renewals the current
 * license needs to reach the build date. ClearCustomerCareInfo must run before
 * GotCustomerCareInfo. GotCustomerCareInfo fills the lists and picks a default switch target. For
 * gratis products it may also switch to or create a license at once through the owning context.
 * The switch and create commands act on the SwitchTarget and CreationSource selections, and the
 * setters of those two properties refresh the commands' enabled state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;

using SolriNix.Common;
using SolriNix.Common.REST.CustomerCare;
using SolriNix.WPF.Controls;


namespace SolriNix.WPF.CommonWindows
{
  /// <summary>
  /// Presents <see cref="ProductInfo"/> to a WPF DataTemplate with a few extras.
  /// </summary>
  /// <remarks>
  /// <para>Wraps an instance of <see cref="ProductInfo"/> and extracts the license tracks and sales
  /// packets from the data provided by the License Server.
  /// It is assumed that <see cref="ClearCustomerCareInfo"/> will be called before
  /// <see cref="GotCustomerCareInfo"/> is called and that only the latter's data should be relevant.
  /// <para>Note that the current license and sales package are listed in their normal places
  /// but marked as such. This is so that the same presentation can be used to show all
  /// the current license's properties as is used in the other license lists.</para></para>
  /// </remarks>
  internal class ProductInfoWrapper : GenericObjectWrapper<ProductInfo>
  {
    /// <summary>
    /// Keyed by upgrade product id so that ExtractSales can route upgrade and creation packets to
    /// the matching upgrade.
    /// </summary>
    private readonly Dictionary<int, UpgradeWrapper> upgrades;
    /// <summary>
    /// Kept as fields rather than rebuilt on each get, so the SwitchTarget and CreationSource
    /// setters can raise CanExecuteChanged on the same instances the UI bound to.
    /// </summary>
    private readonly DirectCommand switchTargetCommand;
    private readonly DirectCommand createLicenseCommand;

    public ProductInfoWrapper(ProductInfo pi, LicenseManagerContext owner)
      : base(pi)
    {
      Owner = owner;

      switchTargetCommand = new DirectCommand(_ => UseSwitchTarget(), _ => SwitchTarget != null && SwitchTarget.CanSwitchTo);
      createLicenseCommand = new DirectCommand(_ => CreateNewLicense(), _ => CreationSource != null && CreationSource.CanCreate);

      // ToDictionary throws if two upgrades share a product id.
      upgrades = pi.Upgrades.ToDictionary(ui => ui.ProductId, ui => new UpgradeWrapper(ui, this));

      // The sales and licenses group starts expanded only when the product has no upgrades to show
      // instead.
      salesAndLicensesExpanded = upgrades.Count == 0;

      // A missing validity period becomes 0, and 0 later forces a count of exactly one renewal.
      DefaultLicenseValidityMonths = pi.DefaultLicenseValidityMonths.GetValueOrDefault(0);

      var ultimateExpirationDate = owner.License.LatestValidExeDate;
      // NeededRenewalCount stays 0 when the license has no latest valid build date or when the
      // build is not newer than that date.
      if (ultimateExpirationDate == null || owner.BuildDate <= ultimateExpirationDate.Value)
        return; // Mark as not needing renewal so we never try to open the shop

      // Counts whole validity periods added to the expiry until the date reaches the build date.
      // For example, with 6 months and a build 14 months after expiry, the dates run +6, +12, +18
      // and the count ends at 3. The do-while always yields at least 1, because the build is known
      // to be later here.
      if (DefaultLicenseValidityMonths > 0)
      {
        NeededRenewalCount = 0;
        var date = ultimateExpirationDate.Value;
        do
        {
          NeededRenewalCount++;
          date = date.AddMonths(DefaultLicenseValidityMonths);
        } while (date < owner.BuildDate);
      }
      else
      {
        // This still may be mistaken but it is impossible to compute
        // how many renewals are needed based on time
        NeededRenewalCount = 1;
      }
    }


    #region Public Properties

    /// <summary>
    /// Gets the command handling <see cref="UseSwitchTarget"/>.
    /// </summary>
    /// <value>The switch command.</value>
    public ICommand SwitchLicenseCommand { get { return switchTargetCommand; } }

    /// <summary>
    /// Gets the command handling <see cref="CreateNewLicense"/>.
    /// </summary>
    /// <value>The create command.</value>
    public ICommand CreateLicenseCommand { get { return createLicenseCommand; } }

    /// <summary>
    /// Gets the command handling <see cref="OpenRenewalShop"/>.
    /// </summary>
    public ICommand OpenRenewalShopCommand { get => new DirectCommand(OpenRenewalShop); }

    /// <summary>
    /// Gets the application using this wrapper.
    /// </summary>
    /// <value>The owning context.</value>
    public LicenseManagerContext Owner { get; private set; }

    /// <summary>
    /// Gets the upgrades possibly available for this product.
    /// </summary>
    /// <remarks>
    /// <para>Some upgrades may be wares owned by the current user ID.
    /// From a technical standpoint these are not upgrades because currently
    /// all owned wares are downloaded or updated. Their real purpose is to
    /// change the selection action for the sales to buy actual upgrades
    /// with something sensible.</para>
    /// </remarks>
    public ICollection<UpgradeWrapper> Upgrades { get => upgrades.Values; }

    /// <summary>
    /// Gets a value indicating whether this instance may buy a renewal for a product.
    /// </summary>
    /// <value><c>true</c> if this instance can buy a renewal for a product; otherwise, <c>false</c>.</value>
    public bool CanBuyRenewal { get => !string.IsNullOrWhiteSpace(DataObj.RenewalUrl); }

    /// <summary>
    /// Gets a value indicating whether this instance may buy a new edition of a product.
    /// </summary>
    /// <value><c>true</c> if this instance can buy an edition for a product; otherwise, <c>false</c>.</value>
    public bool CanBuyEdition { get => !string.IsNullOrWhiteSpace(DataObj.Shop); }

    /// <summary>
    /// Determines whether [is in time for upgrade].
    /// </summary>
    /// <value><c>true</c> if [is in time for upgrade]; otherwise, <c>false</c>.</value>
    public bool IsInTimeForUpgrade { get => DateTime.Today >= DataObj.EarliestUpgradeDate; }

    /// <summary>
    /// Determines whether [is in time for renewal].
    /// </summary>
    /// <value><c>true</c> if [is in time for renewal]; otherwise, <c>false</c>.</value>
    public bool IsInTimeForRenewal { get => DateTime.Today >= DataObj.EarliestRenewalDate; }

    /// <summary>
    /// Gets or sets the sales packet selected as source for license creation.
    /// </summary>
    /// <value>The creation source.</value>
    public SaleInfoWrapper CreationSource
    {
      get => creationSource;
      set
      {
        // ChangeAndNotify returns true only on an actual change, so the create command's
        // CanExecute is re-evaluated only then.
        if (this.ChangeAndNotify(ref creationSource, value, piw => piw.CreationSource))
          createLicenseCommand.OnCanExecuteChanged();
      }
    }

    /// <summary>
    /// Gets or sets the license track selected as the target for a switch operation.
    /// </summary>
    /// <value>The switch target.</value>
    public LicenseTrackInfoWrapper SwitchTarget
    {
      get => switchTarget;
      set
      {
        // As with CreationSource, the switch command's enabled state is refreshed only when the
        // target really changes.
        if (this.ChangeAndNotify(ref switchTarget, value, piw => piw.SwitchTarget))
          switchTargetCommand.OnCanExecuteChanged();
      }
    }

    /// <summary>
    /// Gets a collection of available sales packets that may be used to create new licenses.
    /// </summary>
    /// <value>The sales.</value>
    public ObservableCollection<SaleInfoWrapper> SalesForCreation { get; } = new ObservableCollection<SaleInfoWrapper>();

    /// <summary>
    /// Gets a collection of available sales packets that may be used for renewal.
    /// </summary>
    /// <value>The renewal packets.</value>
    /// <remarks>
    /// In most cases there should be only one of these, but if one of those
    /// gratis packets lacking a finite license time appears unlimited, this
    /// collection will be likely empty.
    /// </remarks>
    public ObservableCollection<RenewalSaleInfoWrapper> PacketsForRenewal { get; } = new ObservableCollection<RenewalSaleInfoWrapper>();

    /// <summary>
    /// Gets a collection of available licenses not owned or derived from ownership.
    /// </summary>
    /// <value>The other licenses.</value>
    public ObservableCollection<LicenseTrackInfoWrapper> OtherLicenses { get; } = new ObservableCollection<LicenseTrackInfoWrapper>();

    /// <summary>
    /// Gets or sets a value indicating whether the sales and licenses group is expanded.
    /// </summary>
    /// <value><c>true</c> if expanded; otherwise, <c>false</c>.</value>
    /// <remarks>
    /// <para>This is not automatically set by retrieving CC info because in a queue situation
    /// it might result in flicker had people already collapsed it in time.</para>
    /// <para>This value is also retained so that the UI will maintain any changes to this property
    /// over running subsequent checks for URLs without almost duplicate code.</para>
    /// </remarks>
    public bool SalesAndLicensesExpanded
    {
      get => salesAndLicensesExpanded;
      set => this.ChangeAndNotify(ref salesAndLicensesExpanded, value, piw => piw.SalesAndLicensesExpanded);
    }

    /// <summary>
    /// Gets the default validity period in months for new licenses.
    /// </summary>
    /// <value>The default validity period.</value>
    public int DefaultLicenseValidityMonths { get; }

    /// <summary>
    /// Gets the number of renewals needed for current license to at least current build date.
    /// </summary>
    /// <value>The needed renewal count.</value>
    /// <remarks>
    /// This is a computed value looking up the currently owned license expiration date and comparing that
    /// with the current assembly build date. If due to any reason this does not yield a plausible value
    /// or cannot be computed, this value will be zero.
    /// </remarks>
    public int NeededRenewalCount { get; }

    /// <summary>
    /// Gets a value indicating whether the current license has expired even accounting for various options.
    /// </summary>
    /// <value><c>true</c> if the current license has expired; otherwise, <c>false</c>.</value>
    public bool LicenseExpired { get => NeededRenewalCount > 0; }
    #endregion Public Properties


    #region Internal methods


    /// <summary>
    /// Resets every selection and list, including each upgrade's, before fresh data arrives. Going
    /// through the property setters also refreshes the commands' enabled state.
    /// </summary>
    internal void ClearCustomerCareInfo()
    {
      SwitchTarget = null;
      OtherLicenses.Clear();
      CreationSource = null;
      SalesForCreation.Clear();
      PacketsForRenewal.Clear();
      foreach (var u in Upgrades)
        u.ClearCustomerCareInfo();
    }

    /// <summary>
    /// Fills the lists from a fresh server reply. It then chooses a default switch target: the
    /// track in use, or else the only valid track.
    /// </summary>
    internal void GotCustomerCareInfo(CustomerCareContents ccc)
    {
      ExtractSales(ccc);
      ExtractLicenses(ccc);

      // SingleOrDefault throws if more than one track is marked as currently in use.
      SwitchTarget = OtherLicenses.SingleOrDefault(ltiw => ltiw.CurrentlyInUse);
      if (SwitchTarget == null)
      {
        Func<LicenseTrackInfoWrapper, bool> isValid = ltiw => ltiw.IsValid;
        // With two or more valid tracks none is chosen, and the choice is left to the user.
        if (OtherLicenses.Count(isValid) == 1)
        {
          SwitchTarget = OtherLicenses.Single(isValid);
          SalesAndLicensesExpanded = true; // So that it is clear what is going on and open the tooltip
        }
      }

      // Without any license but with something to create from or switch to, the group opens so the
      // options are visible.
      if (Owner.License.LicenseStatus == MappedLicenseStatus.NoLicense &&
          (SalesForCreation.Count > 0 || OtherLicenses.Count > 0))
      { // Then do not nag about edition needing to be changed
        SalesAndLicensesExpanded = true;
      }

      // The automatic actions below apply only to gratis products.
      if (!DataObj.IsGratis)
        return;

      switch (Owner.License.LicenseStatus)
      {
        case MappedLicenseStatus.NoLicense:
          TryEnableGratisLicenseAutomatically();
          break;
        case MappedLicenseStatus.LicenseNotValid:
        case MappedLicenseStatus.LicenseExpired:
          // An invalid or expired license is renewed automatically only when the chosen target is
          // itself gratis.
          if (SwitchTarget != null && SwitchTarget.DataObj.IsGratis)
            RenewExpiredGratisLicense();
          break;
      }
    }


    #endregion Internal methods


    #region Private methods

    private void ExtractSales(CustomerCareContents ccc)
    {
      // Sorts by highest edition order, then newest sale, so the first packet kept is the top
      // edition's latest. A null SaleQuantity counts as Int32.MaxValue, so it is never used up.
      // Packets whose created tracks reach the quantity are skipped, e.g. quantity 2 with 2 tracks
      // created.
      foreach (var si in ccc.Sales.OrderByDescending(si => si.EditionOrder).ThenByDescending(si => si.SaleDate))
      {
        si.Comment = si.Comment.NullIfEmpty(true);
        if (si.TracksCreated >= si.SaleQuantity.GetValueOrDefault(Int32.MaxValue))
          continue;

        // Renewal packets for other products are dropped and appear in no list.
        if (si.IsRenewal)
        {
          if (si.ProductId == DataObj.ProductId)
            PacketsForRenewal.Add(new RenewalSaleInfoWrapper(si, this));
          continue;
        }

        if (si.IsUpgrade)
        {
          // Upgrade packets for a product id not listed among the upgrades are dropped.
          UpgradeWrapper packetUpgrade;
          if (upgrades.TryGetValue(si.ProductId, out packetUpgrade))
            packetUpgrade.Packets.Add(new UpgradeSaleInfoWrapper(si, this));
          continue;
        }

        var w = new SaleInfoWrapper(si, this);
        UpgradeWrapper upgradeWrapper;
        // A plain sale for a product listed among the upgrades belongs to that upgrade. All other
        // plain sales can create licenses for this product.
        if (upgrades.TryGetValue(si.ProductId, out upgradeWrapper))
          upgradeWrapper.CreationPackets.Add(w);
        else
          SalesForCreation.Add(w);
      }
    }

    private void ExtractLicenses(CustomerCareContents ccc)
    {
      // Sorts valid tracks first, then higher edition, matching hardware, in time, latest valid
      // build date and highest track id (OrderByDescending puts true before false).
      // TryEnableGratisLicenseAutomatically relies on the valid tracks coming first.
      foreach (var lti in
        Transform(ccc.Licenses)
        .OrderByDescending(ltiw => ltiw.IsValid)
        .ThenByDescending(ltiw => ltiw.DataObj.EditionOrder)
        .ThenByDescending(ltiw => ltiw.ValidHardware)
        .ThenByDescending(ltiw => ltiw.InTime)
        .ThenByDescending(ltiw => ltiw.DataObj.LatestValidExeDate)
        .ThenByDescending(ltiw => ltiw.DataObj.LicenseTrackId))
      {
        OtherLicenses.Add(lti);
      }
    }

    /// <summary>
    /// Attempts to determine which action would be best in case the current license is gratis.
    /// </summary>
    /// <remarks>
    /// <para>This function assumes the license is gratis.
    /// The attempted actions are:</para>
    /// <list type="bullet">
    ///   <item><description>If the switch target is set and currently in use, do nothing.</description></item>
    ///   <item><description>If any possible switch target is valid, use that one (see however next two, also for sale).</description></item>
    ///   <item><description>If the switch target is set and not for the current product, expand the sales grid and exit.</description></item>
    ///   <item><description>If the switch target is set, use it.</description></item>
    ///   <item><description>Otherwise if any gratis license is available, switch to that one.</description></item>
    ///   <item><description>If no sales packets are available, do nothing.</description></item>
    ///   <item><description>Otherwise create a new one for the most expensive.</description></item>
    /// </list>
    /// </remarks>
    private void TryEnableGratisLicenseAutomatically()
    {
      if (SwitchTarget != null && SwitchTarget.CurrentlyInUse)
      {
        return;
      }

      // OtherLicenses is sorted to have valid ones first
      var availableLicenses = OtherLicenses.Where(ltiw => ltiw.ValidHardware).ToList();

      // Only hardware-matching tracks are considered. An unset target becomes the first of these
      // that is in time, which by the sort prefers valid, higher-edition tracks.
      if (SwitchTarget == null)
        SwitchTarget = availableLicenses.FirstOrDefault(ltiw => ltiw.InTime);

      if (SwitchTarget != null)
      {
        // A target belonging to another product is not activated automatically; opening the group
        // leaves the decision to the user.
        if (SwitchTarget.DataObj.ProductId != DataObj.ProductId)
        {
          SalesAndLicensesExpanded = true; // Please don't use gratis for everything!
          return;
        }

        UseSwitchTarget();
        return;
      }

      // Reached only when no hardware-matching track is in time, so a gratis track found here goes
      // through the renewal path.
      var availableGratisLicense = availableLicenses.FirstOrDefault(ltiw => ltiw.DataObj.IsGratis);
      if (availableGratisLicense != null)
      {
        SwitchTarget = availableGratisLicense;
        RenewExpiredGratisLicense();
        return;
      }

      if (SalesForCreation.Count == 0)
        return; // This product is not a candidate for this gratis package, or the sales are sold out

      // Creates from the first packet, which by ExtractSales' ordering has the highest edition
      // order and the latest sale date.
      CreationSource = SalesForCreation.First();
      CreateNewLicense();
    }

    /// <summary>
    /// Requires SwitchTarget to be set. An in-time target is simply activated; otherwise the first
    /// renewal packet whose sale number starts with R becomes a new license.
    /// </summary>
    private void RenewExpiredGratisLicense()
    {
      if (SwitchTarget.InTime)
      { // Happens after the last track expires and renewal has not been placed yet
        UseSwitchTarget();
        return;
      }

      // In practice, the PacketsForRenewal list may by now have one
      // with non-gratis price, but let us assume that for now it is the one
      var renewal = PacketsForRenewal.FirstOrDefault(rsiw => rsiw.DataObj.SaleNumber.StartsWith("R"));
      // The WarningException thrown when no such packet was received propagates out of
      // GotCustomerCareInfo.
      if (renewal == null)
        throw new WarningException("Server failed to create or transmit a gratis product renewal packet!");

      Owner.CreateAndActivateLicense(renewal.DataObj);
    }

    /// <summary>
    /// Downloads the selected track by its id and activates it through the owner. SwitchTarget must
    /// not be null, which the command's CanExecute also checks.
    /// </summary>
    private void UseSwitchTarget()
    {
      var ltid = SwitchTarget.DataObj;
      Owner.DownloadAndActivateLicense(ltid.LicenseTrackId);
    }

    private void CreateNewLicense()
    {
      Owner.CreateAndActivateLicense(CreationSource.DataObj);
    }

    /// <summary>
    /// Asks the shop for enough renewal packets to reach the build date, minus packets already
    /// bought but not yet turned into tracks.
    /// </summary>
    private void OpenRenewalShop()
    {
      int numberOfPackets;
      // Only a product tied to a track gets the computed count; otherwise a single packet is
      // requested.
      if (DataObj.TrackId.HasValue)
      {
        // Take default validity period, the track validity period or months until this license would expire,
        // take the larger of that and 1, and deduct from that any renewals already lined up

        numberOfPackets = NeededRenewalCount;

        foreach (var item in PacketsForRenewal)
        {
          // Deducts the unused units of each pending packet. For example, NeededRenewalCount 3 and
          // a packet with quantity 2 and no tracks created leaves 1. Packets without a quantity
          // deduct nothing.
          if (item.DataObj.SaleQuantity.HasValue)
            numberOfPackets -= item.DataObj.SaleQuantity.Value - item.DataObj.TracksCreated;
        }
      }
      else
      {
        numberOfPackets = 1;
      }

      // At least one packet is always requested, even when the pending packets exceed the need.
      if (numberOfPackets < 1)
        numberOfPackets = 1;

      // Puts the computed count into the renewal URL under the name quantity.
      var url = DataObj.RenewalUrl.InjectSingleValue("quantity", numberOfPackets);
      Owner.OpenShop(url);
    }

    #endregion Private methods

    /// <summary>
    /// Lazily wraps each server track with flags computed against the build date, the current
    /// machine's hardware id and this product's track id.
    /// </summary>
    private IEnumerable<LicenseTrackInfoWrapper> Transform(IEnumerable<LicenseTrackInfo> source)
    {
      var trackId = DataObj.TrackId;
      var date = Owner.BuildDate.Date;
      var hwId = Owner.License.CurrentMachineHardwareId;
      foreach (var lti in source)
      {
        // A track without a latest valid build date is valid for any build. Dates are compared
        // without time of day.
        bool isValid = lti.LatestValidExeDate == null || lti.LatestValidExeDate.Value.Date >= date;
        // Uses the track's hardware id as a regular expression against the current machine's id;
        // an empty one matches any machine.
        bool limitedToHardware = string.IsNullOrEmpty( lti.HardwareId ) || Regex.IsMatch(hwId, lti.HardwareId);
        // Marks the track this product currently uses.
        bool isCurrentTrack = lti.LicenseTrackId == trackId;
        yield return new LicenseTrackInfoWrapper(lti, isValid, limitedToHardware, isCurrentTrack);
      }
    }

    #region Fields

    private LicenseTrackInfoWrapper switchTarget;
    private SaleInfoWrapper creationSource;
    private bool salesAndLicensesExpanded;

    #endregion Fields

  }
}
