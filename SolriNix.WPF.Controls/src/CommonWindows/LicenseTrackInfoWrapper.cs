/*
 * Wraps a licence track record with three flags supplied by the caller, and derives from them the
 * states the dialog displays.
 */
using SolriNix.Common.REST.CustomerCare;

namespace SolriNix.WPF.CommonWindows {
  using Common;
  using JetBrains.Annotations;

  internal class LicenseTrackInfoWrapper : SaleBaseInfoWrapper<LicenseTrackInfo> {
    public LicenseTrackInfoWrapper(LicenseTrackInfo lti, bool inTime, bool validHardware, bool currentlyInUse) : base(lti) {
      InTime = inTime;
      ValidHardware = validHardware;
      CurrentlyInUse = currentlyInUse;
    }

    public bool InTime { get; }

    public bool ValidHardware { get; }

    public bool CurrentlyInUse { get; }

    public bool IsValid {
      // Requires both conditions: a licence in time but bound to other hardware is invalid.
      get { return InTime && ValidHardware; }
    }

    public bool CanSwitchTo {
      // Ignores the time window, so an expired licence on matching hardware that is not in use can
      // still be switched to.
      get { return ValidHardware && !CurrentlyInUse; }
    }

    public bool HardwareLocked {
      get { return !string.IsNullOrEmpty(DataObj.HardwareId); }
    }
  }
}
