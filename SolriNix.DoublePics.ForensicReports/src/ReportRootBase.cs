/*
 * Base for report data roots: it holds a per-instance sequential number, app info shared by all
 * roots through a static field set by Initialize, and a factory for search-result roots. Demo data
 * uses one of three sample bitmaps, chosen at random and shared by every caller.
 */
using System;
using System.Drawing;
using SolriNix.Common;
using SolriNix.DoublePics.CS;
using SolriNix.DoublePics.ForensicReports.Properties;
using SolriNix.Public.Basics;
using SolriNix.ReportTools;

namespace SolriNix.DoublePics.ForensicReports
{
	public abstract class ReportRootBase : IDataSourceWithDemoData
	{
		private static IVersionHolderWithAppName appInfo;
		public int SequentialNumber { get; set; }

		public IVersionHolderWithAppName AppInfo => appInfo;

		/// <summary>
		/// Until this runs, AppInfo returns null for every instance; a later call replaces the
		/// value for all of them.
		/// </summary>
		public static void Initialize(IVersionHolderWithAppName versionHolder)
		{
			appInfo = versionHolder;
		}

		public abstract void PrepareDemoData(Random random);

		public static SearchResult.ReportRoot CreateSearchResult(
			XmlReport root,
			DatabaseInfo databaseInfo,
			string caseIdent
		)
		{
			return new SearchResult.ReportRoot(root, databaseInfo, caseIdent);
		}

		private static readonly LazyLoadedSampleBitmap[] sampleBitmaps = {
				new LazyLoadedSampleBitmap(Resources.SampleCubic),
				new LazyLoadedSampleBitmap(Resources.SampleLandscape),
				new LazyLoadedSampleBitmap(Resources.SamplePortrait)
		};

		public static ILazyLoadedBitmap GetSampleBitmap(Random random)
		{
			return sampleBitmaps[random.Next(sampleBitmaps.Length)];
		}

		private sealed class LazyLoadedSampleBitmap : ILazyLoadedBitmap
		{
			public LazyLoadedSampleBitmap(Bitmap bitmap)
			{
				Bitmap = bitmap;
			}

			public Bitmap Bitmap { get; }
		}
	}
}
