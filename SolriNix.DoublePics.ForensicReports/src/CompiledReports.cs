/*
 * Previews the built-in search-result report in a chosen language, using a design engine that
 * UserDefinedReports also uses for its storage controller.
 */
using System.Collections.Generic;
using SolriNix.Common;
using SolriNix.DoublePics.ForensicReports.SearchResult;
using SolriNix.Public.Basics;
using SolriNix.ReportTools;
using FastReport;
using FastReport.Utils;

namespace SolriNix.DoublePics.ForensicReports
{
	public static class CompiledReports
	{
		internal static readonly GenericReportDesignHelper<ReportType, ReportRootBase, ReportDataSourceBaseAttribute>
			Engine =
				new GenericReportDesignHelper<ReportType, ReportRootBase, ReportDataSourceBaseAttribute>(
					VersionHolder.Instance
				);

		/// <summary>
		/// Controllers are kept per language id, with the lambda supplying the factory-resource
		/// controller for each id.
		/// </summary>
		private static readonly IDictionary<string,
				GenericReportDesignHelper<ReportType, ReportRootBase, ReportDataSourceBaseAttribute>.
					FactoryResourceStorageController>
			storageControllers = new AutoConstructDictionary<string,
				GenericReportDesignHelper<ReportType, ReportRootBase, ReportDataSourceBaseAttribute>.
					FactoryResourceStorageController>(
				langId => Engine.GetFactoryResourceStorageController(langId, true)
			);

		static CompiledReports()
		{
			// Clears the Edit flag from the global FastReport preview settings, so no preview in
			// the process offers editing; it runs once before the class is first used.
			Config.PreviewSettings.Buttons &= ~PreviewButtons.Edit;
		}

		public static void PreviewReport(ReportRoot report, string langId = "de")
		{
			storageControllers[langId].PreviewReport(ReportType.SearchResult, report);
		}
	}
}
