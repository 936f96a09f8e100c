/*
 * One version of a change log as the change log window shows it: the version itself, whether the
 * running licence covers its release, and each detail with whether the licensed edition includes
 * it. Both checks go through the owning ChangeLogViewModel, which collects the higher editions and
 * the renewal flag for the whole window. Details arrive while the log loads, so a change of the
 * version's detail list is announced as a change of Details.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using SolriNix.Common;
using SolriNix.Common.UpdateCheck;
using SolriNix.WPF.Controls;

namespace SolriNix.WPF.CommonWindows
{
	public class ChangeLogVersionWrapper : GenericObjectWrapper<ChangeLogVersion>
	{
		private readonly ChangeLogViewModel owner;

		public ChangeLogVersionWrapper(ChangeLogVersion version, ChangeLogViewModel owner)
		{
			this.owner = owner;
			DataObj = version;
		}

		public bool IsValidForLicense
		{
			get { return owner.IsValidForLicense(DataObj.ReleaseDate); }
		}

		/// <summary>
		/// Details without a minimum edition belong to every edition.
		/// </summary>
		public IEnumerable<Tuple<ChangeLogDetail, EditionStatus>> Details
		{
			get
			{
				return DataObj.Details.Select(d => Tuple.Create(d, string.IsNullOrEmpty(d.MinimumEdition) ? EditionStatus.Included : owner.HasEditionOrHigher(d.MinimumEdition))).ToList();
			}
		}

		protected override void AttachDependencies(ChangeLogVersion newInstance)
		{
			newInstance.Details.CollectionChanged += DetailsOnCollectionChanged;
		}

		protected override void DetachDependencies(ChangeLogVersion leavingInstance)
		{
			leavingInstance.Details.CollectionChanged -= DetailsOnCollectionChanged;
		}

		private void DetailsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			this.OnPropertyChanged(w => w.Details);
		}
	}
}
