namespace SolriNix.DoublePics.ForensicReports
{
    /// <summary>
    /// Type specifying the exact report.
    /// </summary>
    public enum ReportType
    {
        /// <summary>
        /// HTML-Suchergebnis-Reportliste
        /// </summary>
        SearchResult,

        /// <summary>
        /// HTML-Trefferliste
        /// </summary>
        HitList
    }
}
