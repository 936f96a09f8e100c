/*
 * Predicts what a renewal sale would do to the current license. It moves the latest valid build
 * date forward by the sale's validity months, tells whether that date still lies before the
 * running build's date, and derives the earliest upgrade date from it. All values are computed
 * once in the constructor from Context.
 */
using System;
using JetBrains.Annotations;
using CustomerCare = SolriNix.Common.REST.CustomerCare;

namespace SolriNix.WPF.CommonWindows
{
	internal class RenewalSaleInfoWrapper : SaleInfoWrapper {
		/// <summary>
		/// Stays DateTime.MinValue when the license has no latest valid date or the sale has no
		/// validity months; the getters treat that as unknown.
		/// </summary>
		private readonly DateTime afterRenewalLatestValidExeDate;
		private readonly DateTime afterRenewalEarliestUpgradeDate;
		private readonly bool afterRenewalStillExpired;
		public RenewalSaleInfoWrapper( CustomerCare.SaleInfo si, [NotNull] ProductInfoWrapper owner ) : base( si, owner ) {
			var oldDate = Context.License.LatestValidExeDate;
			// ReSharper disable CompareOfFloatsByEqualityOperator
			if ( oldDate != null && DataObj.LicenseValidityMonths != null ) {
				// ReSharper restore CompareOfFloatsByEqualityOperator
				var months = DataObj.LicenseValidityMonths.Value;
				// AddMonths clamps to the last day of the target month, so the 31st plus one month
				// can land on the 30th.
				afterRenewalLatestValidExeDate = oldDate.Value.AddMonths( months );
				// Compared with the date part of the build date, so a renewal that reaches exactly
				// that day is not expired.
				afterRenewalStillExpired = afterRenewalLatestValidExeDate < Context.BuildDate.Date;
				DateTime dummy;
				CustomerCare.ProductInfo.CalculateAtTheEarliestDates( afterRenewalLatestValidExeDate, months, out afterRenewalEarliestUpgradeDate, out dummy );
			}
		}

		public DateTime? AfterRenewalLatestValidExeDate {
			// Null instead of MinValue when nothing was computed.
			get { return afterRenewalLatestValidExeDate == DateTime.MinValue ? (DateTime?)null : afterRenewalLatestValidExeDate; }
		}

		public DateTime AfterRenewalEarliestUpgradeDate {
			get { return afterRenewalEarliestUpgradeDate; }
		}

		public bool NextUpgradeDelayed {
			// False when nothing was computed, since MinValue is never after today.
			get { return afterRenewalEarliestUpgradeDate > DateTime.Today; }
		}

		public bool AfterRenewalStillExpired {
			get { return afterRenewalStillExpired; }
		}
	}
}
