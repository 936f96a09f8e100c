/*
 * Adds display flags to a wrapped sale record: Edition must contain non-blank text, while
 * CompanyPerson counts as set even if it is only whitespace.
 */
using SolriNix.Common;
using CustomerCare = SolriNix.Common.REST.CustomerCare;

namespace SolriNix.WPF.CommonWindows
{
	internal abstract class SaleBaseInfoWrapper<T> : GenericObjectWrapper<T> where T : CustomerCare.SaleBaseInfo {
		protected SaleBaseInfoWrapper( T dataObj ) : base( dataObj ) { }

		public bool HasEdition {
			get { return !string.IsNullOrWhiteSpace( DataObj.Edition ); }
		}

		public bool IsCompanyWideOtherUser {
			get { return !string.IsNullOrEmpty( DataObj.CompanyPerson ); }
		}
	}
}
