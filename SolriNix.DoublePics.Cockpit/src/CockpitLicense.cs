/*
 * The Cockpit's licensed features. A licence names its edition (the Edition value of the licence
 * file); the editions form a ladder from FREE up to FORENSIC, and every feature is part of one
 * edition and of all higher ones. Without a valid or evaluation licence the edition is FREE, which
 * holds no licensed feature. The same ladder answers the change log's question whether a change
 * belongs to the licensed edition.
 */
using System;
using SolriNix.Common;
using SolriNix.WPF.Controls;

namespace SolriNix.DoublePics.Cockpit
{
	public sealed class CockpitLicense : AppState.AppState.IFeatureSet, IEditionProvider
	{
		/// <summary>
		/// The edition without a licence, also handed to the licence window as the edition to offer.
		/// </summary>
		internal const string NoLicenseEdition = "FREE";
		private const string Standard = "STANDARD";
		private const string Professional = "PROFESSIONAL";
		private const string Forensic = "FORENSIC";

		/// <summary>
		/// Lowest first: an edition includes the features of every edition before it.
		/// </summary>
		private static readonly string[] EditionOrder = { NoLicenseEdition, Standard, Professional, Forensic };

		private readonly Func<string> edition;

		internal CockpitLicense(Func<string> edition)
		{
			this.edition = edition;
		}

		public static CockpitLicense Singleton { get; } = new CockpitLicense(LicensedEdition);

		public bool FeatureDelete => Includes(Standard);
		public bool FeatureRecursiveFilter => Includes(Standard);
		public bool FeatureFilteredSearchInput => Includes(Standard);
		public bool FeatureSimpleReports => Includes(Standard);
		public bool FeatureImageSearchOptimizers => Includes(Professional);
		public bool FeatureCategories => Includes(Professional);
		public bool FeatureAdditionalHashes => Includes(Professional);
		public bool FeatureCategoryExport => Includes(Professional);
		public bool FeatureCopyFullStructure => Includes(Professional);
		public bool FeatureServerConnection => Includes(Forensic);
		public bool FeatureSqlWindow => Includes(Forensic);

		/// <summary>
		/// Editions are compared by name, ignoring case; a name outside the ladder, on either side,
		/// gives UnknownEdition.
		/// </summary>
		public EditionStatus HasEditionOrHigher(string minimumEdition)
		{
			int minimum = IndexOf(minimumEdition);
			int current = IndexOf(this.edition());

			if (minimum < 0 || current < 0)
			{
				return EditionStatus.UnknownEdition;
			}

			return current >= minimum ? EditionStatus.Included : EditionStatus.Excluded;
		}

		private bool Includes(string featureEdition) => this.HasEditionOrHigher(featureEdition) == EditionStatus.Included;

		private static int IndexOf(string editionName) => Array.FindIndex(EditionOrder, e => e.Equals(editionName, StringComparison.OrdinalIgnoreCase));

		/// <summary>
		/// Read anew on every question, so a licence loaded later counts at once. An expired or
		/// missing licence, or one without an edition, counts as FREE.
		/// </summary>
		private static string LicensedEdition()
		{
			var li = LicenseInformation.Default;

			if (li == null || !li.LicenseIsValidOrEval)
			{
				return NoLicenseEdition;
			}

			return li[WellknownLicenseinformation.Edition].NullIfEmpty() ?? NoLicenseEdition;
		}
	}
}
