/*
 * Pairs an XmlSuspicious with an XmlReference as one hit; the attribute marks all its members as
 * used implicitly.
 */
using SolriNix.DoublePics.CS;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.ForensicReports.SearchResult
{
	[UsedImplicitly(ImplicitUseTargetFlags.Members)]
	public class ReportHit
	{
		internal ReportHit(XmlSuspicious suspicious, XmlReference reference)
		{
			Suspicious = suspicious;
			Reference = reference;
		}

		public XmlSuspicious Suspicious { get; }

		public XmlReference Reference { get; }
	}
}
