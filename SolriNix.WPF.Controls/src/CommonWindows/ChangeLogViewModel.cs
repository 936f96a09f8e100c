/*
 * Shows an update change log and gates the download of its first listed version on licence
 * renewal. Version entries are wrapped with a reference back to this view model, so their edition
 * and licence checks both update shared state here. Editions that the provider reports as excluded
 * collect, without duplicates, in HigherEditions in edition order. Any release dated past the
 * licence's latest valid date sets LicenseRenewalNeeded, and the download then waits until the
 * user sets ConfirmedLicenseRenewalNeeded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using SolriNix.WPF.Controls;
using SolriNix.WPF.Controls.Dictionaries;
using SolriNix.Common;
using SolriNix.Common.UpdateCheck;

namespace SolriNix.WPF.CommonWindows
{
	/// <summary>
	/// Represents a change log ViewModel.
	/// </summary>
	public class ChangeLogViewModel : GenericObjectWrapper<ChangeLog>
	{
		private readonly IEditionProvider editionProvider;
		/// <summary>
		/// Built lazily from the change log on the first edition check; it maps each edition name
		/// to the key that orders HigherEditions.
		/// </summary>
		private IDictionary<string, int> editionOrder;
		/// <summary>
		/// Only ever set to true in this class, so once one release fails the licence check it
		/// stays set for the life of the view model.
		/// </summary>
		private bool licenseRenewalNeeded;
		private bool confirmedLicenseRenewalNeeded;

		/// <summary>
		/// Gets the higher editions.
		/// </summary>
		/// <value>
		/// The higher editions.
		/// </value>
		public ObservableCollection<string> HigherEditions { get; } = new ObservableCollection<string>();

		/// <summary>
		/// Initializes a new instance of the <see cref="ChangeLogViewModel"/> class.
		/// </summary>
		/// <param name="changeLog">The change log.</param>
		/// <param name="editionProvider">The edition provider.</param>
		public ChangeLogViewModel(ChangeLog changeLog, IEditionProvider editionProvider)
			: base(changeLog)
		{
			this.editionProvider = editionProvider;
		}

		/// <summary>
		/// Gets the open download command.
		/// </summary>
		/// <value>
		/// The open download command.
		/// </value>
		public ICommand OpenDownloadCommand
		{
			get { return new DirectCommand(OpenDownload); }
		}

		/// <summary>
		/// Gets the change log version wrapper function.
		/// </summary>
		/// <value>
		/// The change log version wrapper function.
		/// </value>
		public Func<ChangeLogVersion, ChangeLogVersionWrapper> ChangeLogVersionWrapperFunc
		{
			// Each wrapper receives this view model, so every version shares the same
			// HigherEditions list and renewal flag.
			get { return clv => new ChangeLogVersionWrapper(clv, this); }
		}

		/// <summary>
		/// Gets a value indicating whether license renewal is needed.
		/// </summary>
		/// <value>
		/// License renewal is needed.
		/// </value>
		public bool LicenseRenewalNeeded
		{
			get { return this.licenseRenewalNeeded; }
			private set { this.ChangeAndNotify(ref this.licenseRenewalNeeded, value, () => LicenseRenewalNeeded); }
		}

		/// <summary>
		/// Gets or sets a value indicating whether the needed license renewal was confirmed.
		/// </summary>
		/// <value>
		///   <c>true</c> if the needed renewal is confirmed; otherwise, <c>false</c>.
		/// </value>
		public bool ConfirmedLicenseRenewalNeeded
		{
			get { return this.confirmedLicenseRenewalNeeded; }
			set { this.ChangeAndNotify(ref this.confirmedLicenseRenewalNeeded, value, () => ConfirmedLicenseRenewalNeeded); }
		}

		internal EditionStatus HasEditionOrHigher(string minimumEdition)
		{
			// Without a provider no edition can be judged, and HigherEditions is left untouched.
			if (this.editionProvider == null) return EditionStatus.UnknownEdition;

			if (this.editionOrder == null) this.editionOrder = DataObj.BuildEditionOrderDictionary();

			var x = this.editionProvider.HasEditionOrHigher(minimumEdition);
			// The name comparison ignores case in the current culture, so "Pro" and "PRO" count as
			// one entry.
			if (x == EditionStatus.Excluded && !HigherEditions.Any(he => he.Equals(minimumEdition, StringComparison.CurrentCultureIgnoreCase)))
			{
				// The view is refreshed only when InsertSorted returns 0; other return values
				// leave the default view as it is.
				if (HigherEditions.InsertSorted(minimumEdition, s => this.editionOrder.TryGetValue(s).Value) == 0)
				{
					CollectionViewSource.GetDefaultView(HigherEditions).Refresh();
				}
			}

			return x;
		}

		internal bool IsValidForLicense(DateTime releaseDate)
		{
			// With no licence information, or no latest valid date, every release counts as valid
			// and no renewal is flagged.
			if (LicenseInformation.Default == null || !LicenseInformation.Default.LatestValidExeDate.HasValue) return true;

			// For example, a release dated one day after LatestValidExeDate gives false, which
			// raises the renewal flag.
			var valid = LicenseInformation.Default.LatestValidExeDate >= releaseDate;

			if (!valid) LicenseRenewalNeeded = true;

			return valid;
		}

		private void OpenDownload()
		{
			// Renewal is needed but not yet confirmed, so the download is refused with a warning
			// and nothing is tracked.
			if (LicenseRenewalNeeded && !ConfirmedLicenseRenewalNeeded)
			{
				MessageBox.Show(Messages.Get(Message.DownloadConfirmationsNeeded), "Download", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}

			AnonymousWpfAppUsageCollector.TrackFeatureUse(WpfCclFeature.OpenUpdateDownloadUri);
			// Process.Start on the URI string opens it with the shell's default handler, and only
			// the first entry in Versions is used.
			Process.Start(this.DataObj.Versions[0].DownloadUri.ToString());

		}
	}
}
