/*
 * Extension methods on DoublePicsDb that export the source context's data into a new database
 * through the shared CreateDatabaseExport routine, using the connection's PatternColl.
 * CreateReferenceDb also writes forensic-relevant data to a stream and returns its counts.
 * CreateServerExport stamps the ServerExport entity with the export time and user, or removes the
 * entity if the export was cancelled.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using JetBrains.Annotations;
using NLog;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;

namespace SolriNix.DoublePics.LogicalModel
{
	public static partial class DatabaseExport
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		[CLSCompliant(false)]
		public static void CreateReferenceDb(
			this DoublePicsDb connection,
			DoublePicsEntities sourceContext,
			string targetBaseName,
			string sourceIdentName,
			[CanBeNull] Folder folderToExport,
			IProgressCallback pcb,
			Stream forensicRelevantOutput,
			out int fileCount,
			out int imageCount,
			out int categoryCount,
			out int categoryWithXmlIdCount)
		{
			// Out parameters cannot be captured by a local function, so the counts are gathered in
			// these locals through the callback and copied out afterwards. If the callback never
			// runs, all four stay 0.
			int fc = 0, ic = 0, cc = 0, xc = 0;

			void dumpForensicData(DoublePicsEntities context)
			{
				pcb.SetProgress(null, "generating unique hash");
				SchemaTools.DumpForensicRelevantData(context, forensicRelevantOutput, out fc, out ic, out cc, out xc);
			}

			CreateDatabaseExport(
				sourceContext,
				connection.PatternColl,
				targetBaseName,
				pcb,
				folderToExport,
				updateDbHashFromDb: true,
				utcExportTimeStamp: DateTime.UtcNow,
				contextThreadAction: dumpForensicData,
				dbSettings: new[] { Tuple.Create(DbSetting.LocalSchemaChecksum, sourceIdentName) }
			);

			fileCount = fc;
			imageCount = ic;
			categoryCount = cc;
			categoryWithXmlIdCount = xc;
		}

		[CLSCompliant(false)]
		public static void CreateServerExport(
			this DoublePicsDb connection,
			DoublePicsEntities sourceContext,
			ServerExport exportInfo,
			string targetBaseName,
			IProgressCallback pcb)
		{
			// Taken once so that the timestamp passed to the export equals the one stored on
			// exportInfo.
			var exportTime = DateTime.UtcNow;

			CreateDatabaseExport(
				sourceContext,
				connection.PatternColl,
				targetBaseName,
				pcb,
				exportInfo.Folder,
				updateDbHashFromDb: false,
				utcExportTimeStamp: exportTime,
				contextThreadAction: null,
				dbSettings: Array.Empty<Tuple<DbSetting, string>>()
			);

			// SaveChanges below runs in both branches, persisting either the stamped export record
			// or its removal.
			if (!pcb.IsCanceled)
			{
				// wurde geschrieben
				exportInfo.CreationTimeUtc = exportTime;
				exportInfo.CreationUser = connection.CurrentUser;
			}
			else
			{
				// in der master-context neues ExportObjekt wieder entfernen
				if (sourceContext.Entry(exportInfo).State != System.Data.Entity.EntityState.Detached)
					sourceContext.ServerExports.Remove(exportInfo);
			}

			// einfügen/löschen aus master-Datenbak
			sourceContext.SaveChanges();
		}
	}
}
