/*
 * Marks a report root class as the data source of one report type: it names the type, the number
 * of demo roots a design session gets and the design used when no other is stored.
 */
namespace SolriNix.ReportTools
{
	public interface IDataSourceAttribute<TType>
	{
		TType DataSource { get; }

		int DemoEntryCount { get; }

		byte[] FactoryReportDesign { get; }
	}
}
