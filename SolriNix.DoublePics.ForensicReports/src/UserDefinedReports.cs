/*
 * Keeps user-edited report designs as .frx files in the common application data folder and runs
 * preview, PDF export and the designer on them. The design engine reads and writes a design
 * through a Storage property picked by an expression. Each property forwards to Load or Save,
 * whose caller-member-name parameter turns the property name into the file name. A static,
 * process-wide interceptor can redirect the file name that Load uses.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using SolriNix.Common;
using SolriNix.DoublePics.ForensicReports.SearchResult;
using SolriNix.ReportTools;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.ForensicReports
{
	public static class UserDefinedReports
	{
		public delegate void FileNameInterceptor(ref string fileName, string reportStorageName);

		private sealed class Storage
		{
			/// <summary>
			/// Getter and setter both pass the name SearchResultDesign, so this design lives in
			/// SearchResultDesign.frx.
			/// </summary>
			public byte[] SearchResultDesign
			{
				get => Load();
				set => Save(value);
			}

			public byte[] HitListDesign
			{
				get => Load();
				set => Save(value);
			}
		}

		[NotNull]
		private static readonly Expression<Func<Storage, byte[]>> SearchResultExpression = s =>
			s.SearchResultDesign;

		[NotNull]
		private static readonly Expression<Func<Storage, byte[]>> HitListExpression = s => s.HitListDesign;

		[NotNull]
		private static readonly GenericReportDesignHelper<ReportType,
				ReportRootBase, ReportDataSourceBaseAttribute>.
			PureObjectDesignStorageController<Storage> storageController =
				CompiledReports.Engine.GetDesignStorageController(new Storage());

		private static FileNameInterceptor interceptor;

		/// <summary>
		/// The returned handle restores the interceptor that was active before, so nested
		/// injections must be disposed in reverse order to unwind correctly.
		/// </summary>
		public static IDisposable InjectFileNameCallback(FileNameInterceptor callback)
		{
			var previous = interceptor;

			interceptor = callback;

			return Func.RunOnDispose(() => interceptor = previous);
		}

		public static IDisposable UseEmbeddedResourceDesigns()
		{
			return InjectFileNameCallback(EmbeddedResourceDesignInterceptor);
		}

		private static void EmbeddedResourceDesignInterceptor(ref string filename, string reportstoragename)
		{
			// No file matches "*", so Load returns null, as it does when no saved design exists.
			filename = "*";
		}

		public static void PreviewReport([NotNull] params ReportRoot[] data)
		{
			storageController.PreviewReport(SearchResultExpression, data);
		}

		public static void PreviewReport([NotNull] params HitList.ReportRoot[] data)
		{
			storageController.PreviewReport(HitListExpression, data);
		}

		public static void CreateSearchResultReportPdf(string fileName, [NotNull] params ReportRoot[] data)
		{
			// The generated PDF is copied into a newly created or overwritten file; both streams
			// close even if copying fails.
			using (var stream = storageController.CreatePdfFromReport(SearchResultExpression, data))
				using (var fileStream = File.Create(fileName))
				{
					stream.CopyTo(fileStream);
				}
		}

		public static bool DesignSearchResultReport()
		{
			return storageController.DesignReport(SearchResultExpression, ReportType.SearchResult);
		}

		public static bool DesignHitListReport()
		{
			return storageController.DesignReport(HitListExpression, ReportType.HitList);
		}

		private static byte[] Load([CallerMemberName] string fileBaseName = null)
		{
			if (fileBaseName == null)
			{
				// ReSharper disable once LocalizableElement
				throw new ArgumentNullException(nameof(fileBaseName));
			}

			var fileName = BuildFileName(fileBaseName);

			// Only Load consults the interceptor; Save always writes to the built path.
			if (interceptor != null)
			{
				interceptor(ref fileName, fileBaseName);
			}

			if (!File.Exists(fileName))
			{
				return null;
			}

			return File.ReadAllBytes(fileName);
		}

		private static void Save(byte[] bytes, [CallerMemberName] string fileBaseName = null)
		{
			if (fileBaseName == null)
			{
				// ReSharper disable once LocalizableElement
				throw new ArgumentNullException(nameof(fileBaseName));
			}

			var fileInfo = new FileInfo(BuildFileName(fileBaseName));

			// Creates the folder if missing, since FileInfo.Create fails when the directory does
			// not exist.
			if (!fileInfo.Directory.Exists)
			{
				fileInfo.Directory.Create();
			}

			using (var stream = fileInfo.Create())
			{
				stream.Write(bytes, 0, bytes.Length);
			}
		}

		[NotNull]
		private static string BuildFileName(string fileBaseName)
		{
			return Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
				"SolriNix",
				"DoublePics",
				"Reports",
				fileBaseName + ".frx"
			);
		}
	}
}
