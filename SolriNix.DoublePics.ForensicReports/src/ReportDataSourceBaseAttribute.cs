/*
 * Base attribute giving a report data source its type, demo entry count (default one) and factory
 * design.
 */
using System;
using SolriNix.ReportTools;

namespace SolriNix.DoublePics.ForensicReports
{
	internal abstract class ReportDataSourceBaseAttribute : Attribute,
		IDataSourceAttribute<ReportType>
	{
		public abstract ReportType DataSource { get; }

		public virtual int DemoEntryCount => 1;

		public abstract byte[] FactoryReportDesign { get; }
	}
}
