/*
 * Wraps one upgrade offer for a product, adding the computed price after coupon and a shop link
 * check. It also holds two observable packet lists. The lists are created once and never replaced,
 * so bindings to them stay valid, and ClearCustomerCareInfo empties them in place.
 */
using SolriNix.Common;
using SolriNix.Common.REST.CustomerCare;
using System.Collections.ObjectModel;
using System.Linq;

namespace SolriNix.WPF.CommonWindows
{
	internal class UpgradeWrapper : GenericObjectWrapper<UpgradeInfo>
	{
		private readonly ProductInfoWrapper owner;
        private readonly ObservableCollection<UpgradeSaleInfoWrapper> packets = new ObservableCollection<UpgradeSaleInfoWrapper>();
        private readonly ObservableCollection<SaleInfoWrapper> creationPackets = new ObservableCollection<SaleInfoWrapper>();


        public UpgradeWrapper(UpgradeInfo upgrade, ProductInfoWrapper owner)
            : base(upgrade)
        {
            this.owner = owner;
        }

        public ProductInfoWrapper Owner
        {
            get { return owner; }
        }

        public ObservableCollection<UpgradeSaleInfoWrapper> Packets
        {
            get { return packets; }
        }

        public ObservableCollection<SaleInfoWrapper> CreationPackets
        {
            get { return creationPackets; }
        }

        /// <summary>
        /// Returns the final price or null if the price is not set.
        /// </summary>
        public decimal? FinalPrice
		{
			get
			{
                // A null retail price gives null whatever the discount. For example 100 with a 15
                // coupon gives 85.
                decimal? price = DataObj.RecommendedRetailPrice;
                // The owning product's coupon applies only when this upgrade has a discount. A
                // missing coupon counts as zero, so 100 stays 100.
                decimal couponDiscount = DataObj.HasDiscount ? owner.DataObj.UpgradeCouponDiscount ?? decimal.Zero : decimal.Zero;
				return price != null ? price - couponDiscount : (decimal?)null;
			}
		}

        public bool HasShopUrl
        {
            // Null, empty or whitespace-only shop values all count as no URL.
            get { return !string.IsNullOrWhiteSpace(DataObj.Shop); }
        }

        /// <summary>
        /// Resets the info set that was retrieved from the customer care application.
        /// </summary>
        internal void ClearCustomerCareInfo()
        {
            packets.Clear();
            creationPackets.Clear();
        }
	}

    /// <summary>
    /// Adds no members to SaleInfoWrapper and keeps upgrade packets a distinct type from creation
    /// packets.
    /// </summary>
    class UpgradeSaleInfoWrapper : SaleInfoWrapper
    {
        public UpgradeSaleInfoWrapper(SaleInfo si, ProductInfoWrapper owner) : base(si, owner) { }
    }
}
