/*
 * A report root that can fill itself with random sample data, so a design session has something
 * to show.
 */
using System;

namespace SolriNix.ReportTools
{
	public interface IDataSourceWithDemoData
	{
		void PrepareDemoData(Random random);
	}
}
