/*
 * Loads the pattern errors of every image in one file and turns each into a row with the frame
 * index, the time offset and whether an external frame exists, keeping the error entity for
 * display.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using SolriNix.Common;
using SolriNix.DoublePics.CorePatterns;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using JetBrains.Annotations;
using static SolriNix.Common.PureNotifyPropertyChangedBase;

namespace SolriNix.DoublePics.AppState
{
	public class ImagePatternErrorInfo
	{
		public int Frame {get; set;}
		public double? OffsetMinutes {get; set;}
		public int ExternalFrames { get; set; }
		/// <summary>
		/// LoadForFileId only ever sets ExternalFrames to 0 or 1.
		/// </summary>
		public bool HasExternalFrame => ExternalFrames > 0;
		public ImagePatternError Error {get; set;}

		/// <summary>
		/// Converts stored minutes into a TimeSpan, so 90.0 becomes 1 h 30 min; a null offset stays
		/// null.
		/// </summary>
		public TimeSpan? Offset => OffsetMinutes != null ? (TimeSpan?) TimeSpan.FromMinutes(OffsetMinutes.Value) : null;

		public static ICollection<ImagePatternErrorInfo> LoadForFileId(DoublePicsEntities context, long fileId)
		{
			// This query is deferred and only runs at the ToList below.
			var list = context.ImagePatternErrors.Where(ipe => ipe.Image.FileId == fileId).Select(ipe => new ImagePatternErrorInfo
			{
				Frame = ipe.Image.Index, 
				OffsetMinutes = ipe.Image.Offset,
				ExternalFrames = ipe.Image.ExternalImageFrame != null ? 1 : 0,
				Error = ipe
			});

			// Runs the scan-error query for the file and loads its rows into the same context
			// before the projection executes.
			context.LoadScanErrorsForFile(fileId).Load();

			return list.ToList();
		}
	}
}
