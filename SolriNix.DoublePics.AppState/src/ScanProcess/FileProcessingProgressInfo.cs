/*
 * Base for the per-file progress shown during a scan. It exposes Progress, Fileformat and Position
 * as change-notifying properties set by derived types. Position changes only through SetProgress,
 * together with Progress.
 */
using System;
using System.Linq.Expressions;
using SolriNix.Common;
using SolriNix.DoublePics.LogicalModel.ScanProcess;

namespace SolriNix.DoublePics.AppState.ScanProcess
{
	/// <summary>
	/// Note that this type does not implement <see cref="IProgress{T}"/>, because the progress counter is based on
	/// file size, so it could never reach the maximum, so it should not be part of the results in a
	/// <see cref="ImageExtractionRunResult"/>.
	/// </summary>  
	public abstract class FileProcessingProgressInfo : PureNotifyPropertyChangedBase
	{
		/// <summary>
		/// These expressions identify each property to ChangeAndNotify and are held statically so
		/// every setter call reuses one instance.
		/// </summary>
		private static readonly Expression<Func<FileProcessingProgressInfo, double?>> ProgressExpression = fppi => fppi.Progress;
		private static readonly Expression<Func<FileProcessingProgressInfo, String>> FileformatExpression = fppi => fppi.Fileformat;
		private static readonly Expression<Func<FileProcessingProgressInfo, TimeSpan?>> PositionExpression = fppi => fppi.Position;

		/// <summary>
		/// The internal constructor means only types in this assembly can derive from this class.
		/// </summary>
		internal FileProcessingProgressInfo()
		{
		}

		public abstract string ShortName { get; }
		public abstract string LongName { get; }
		public abstract bool CanCancelImageExtractor { get; }
		public abstract bool TriggerCancelRequest { get; set; }
		public abstract long FileSize { get; }
		/// <summary>
		/// This stays null until a derived type first reports progress.
		/// </summary>
		private Double? progress;
		public double? Progress
		{
			get { return this.progress; }
			protected set
			{
				this.ChangeAndNotify(ref this.progress, value, FileProcessingProgressInfo.ProgressExpression);
			}
		}
		private String fileformat;
		public String Fileformat
		{
			get { return this.fileformat; }
			protected set
			{
				this.ChangeAndNotify(ref this.fileformat, value, FileProcessingProgressInfo.FileformatExpression);
			}
		}
		private TimeSpan? position;
		public TimeSpan? Position
		{
			get { return this.position; }
			// The private setter means Position changes only through SetProgress, never apart from
			// Progress.
			private set
			{
				this.ChangeAndNotify(ref this.position, value, FileProcessingProgressInfo.PositionExpression);
			}
		}

		/// <summary>
		/// Passing null for newPosition clears Position while still updating Progress.
		/// </summary>
		protected void SetProgress(double progressPercent, TimeSpan? newPosition)
		{
			this.Progress = progressPercent;
			this.Position = newPosition;
		}
	}
}
