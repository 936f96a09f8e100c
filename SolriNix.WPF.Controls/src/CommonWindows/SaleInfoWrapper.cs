/*
 * Wraps one sale for binding, with a command that creates and activates a license from it and a
 * flag telling whether that is still allowed; the owning product wrapper supplies the context.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;
using SolriNix.WPF.Controls;
using JetBrains.Annotations;
using CustomerCare = SolriNix.Common.REST.CustomerCare;

namespace SolriNix.WPF.CommonWindows
{
	internal class SaleInfoWrapper : SaleBaseInfoWrapper<CustomerCare.SaleInfo> {
		private readonly ProductInfoWrapper owner;

		public SaleInfoWrapper( CustomerCare.SaleInfo si, [NotNull] ProductInfoWrapper owner ) : base( si ) {
			this.owner = owner;
		}

		public ICommand CreateNewLicenseCommand {
			// A new command is built on every read, and it passes the wrapped sale to the context.
			get { return new DirectCommand( _ => Context.CreateAndActivateLicense( DataObj ) ); }
		}

		public bool CanCreate {
			get {
				var si = DataObj;
				// A missing SaleQuantity counts as int.MaxValue, meaning no limit; with a quantity
				// of 5 and 5 already created, none are left.
				var tracksLeft = si.TracksCreated < si.SaleQuantity.GetValueOrDefault( int.MaxValue );
				// Renewals and upgrades never allow creating a license here.
				return !si.IsRenewal && !si.IsUpgrade && tracksLeft;
			}
		}
		public LicenseManagerContext Context {
			get { return owner.Owner; }
		}
	}
}
