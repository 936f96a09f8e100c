/*
 * The customer-care server's replies as the licence window reads them: the product of the running
 * licence (ProductInfo, with its upgrade offers) and the customer's sales packets and licence
 * tracks (CustomerCareContents). They are plain data objects, deserialized from the server's BSON
 * answers; only CalculateAtTheEarliestDates holds a rule.
 */
using System;
using System.Collections.Generic;

namespace SolriNix.Common.REST.CustomerCare
{
    public class ProductInfo
    {
        public int ProductId { get; set; }

        /// <summary>
        /// The licence track the running licence belongs to; null without a licence.
        /// </summary>
        public int? TrackId { get; set; }

        /// <summary>
        /// True when the server knows a newer licence for the running licence's track.
        /// </summary>
        public bool LicenseIsSuperseded { get; set; }

        public bool IsGratis { get; set; }

        public int? DefaultLicenseValidityMonths { get; set; }

        public string Shop { get; set; }

        public string RenewalUrl { get; set; }

        public decimal? UpgradeCouponDiscount { get; set; }

        public DateTime? EarliestUpgradeDate { get; set; }

        public DateTime? EarliestRenewalDate { get; set; }

        public List<UpgradeInfo> Upgrades { get; set; } = new List<UpgradeInfo>();

        /// <summary>
        /// A licence valid for builds up to latestValidExeDate covers one period of
        /// validityMonths that ends then. An upgrade may be bought from the start of that period,
        /// a renewal from its second half: for 2024-12-31 and 12 months, upgrades from 2023-12-31
        /// and renewals from 2024-06-30.
        /// </summary>
        public static void CalculateAtTheEarliestDates(DateTime latestValidExeDate, int validityMonths, out DateTime earliestUpgradeDate, out DateTime earliestRenewalDate)
        {
            earliestUpgradeDate = latestValidExeDate.AddMonths(-validityMonths);
            earliestRenewalDate = latestValidExeDate.AddMonths(-validityMonths / 2);
        }
    }

    public class UpgradeInfo
    {
        public int ProductId { get; set; }

        public string Edition { get; set; }

        public decimal? RecommendedRetailPrice { get; set; }

        /// <summary>
        /// Whether the product's upgrade coupon applies to this upgrade.
        /// </summary>
        public bool HasDiscount { get; set; }

        public string Shop { get; set; }
    }

    public abstract class SaleBaseInfo
    {
        public int ProductId { get; set; }

        public string Edition { get; set; }

        /// <summary>
        /// Rank of the edition; higher editions include lower ones.
        /// </summary>
        public int EditionOrder { get; set; }

        /// <summary>
        /// Set when the packet or track belongs to another person of the customer's company.
        /// </summary>
        public string CompanyPerson { get; set; }
    }

    public class SaleInfo : SaleBaseInfo
    {
        public string SaleNumber { get; set; }

        public DateTime SaleDate { get; set; }

        public string Comment { get; set; }

        /// <summary>
        /// How many licence tracks the packet may create; null for no limit.
        /// </summary>
        public int? SaleQuantity { get; set; }

        public int TracksCreated { get; set; }

        public bool IsRenewal { get; set; }

        public bool IsUpgrade { get; set; }

        public int? LicenseValidityMonths { get; set; }
    }

    public class LicenseTrackInfo : SaleBaseInfo
    {
        public int LicenseTrackId { get; set; }

        public bool IsGratis { get; set; }

        /// <summary>
        /// Regular expression for the hardware ids the track's licences run on; empty for any.
        /// </summary>
        public string HardwareId { get; set; }

        public DateTime? LatestValidExeDate { get; set; }
    }

    public class CustomerCareContents
    {
        public List<SaleInfo> Sales { get; set; } = new List<SaleInfo>();

        public List<LicenseTrackInfo> Licenses { get; set; } = new List<LicenseTrackInfo>();
    }
}
