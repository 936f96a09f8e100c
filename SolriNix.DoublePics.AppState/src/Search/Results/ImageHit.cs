/*
 * Represents one image slot found by a search, tied to its group, with its scope, orientation and
 * false-positive kind. Its file information is built on demand from the image's file, the group's
 * app state and the search's current pattern, and held only weakly so it can be rebuilt after
 * collection. It also flattens the image and file into a report row, and takes false-positive kind
 * updates from its group with change notification.
 */
using System;
using System.Linq.Expressions;

using SolriNix.Common;
using SolriNix.DoublePics.ForensicReports.HitList;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;

using JetBrains.Annotations;

using NLog;

using HitScope = SolriNix.Public.DoublePics.REST.Types.HitScope;
using ImageOrientation = SolriNix.Public.DoublePics.REST.Types.ImageOrientation;

namespace SolriNix.DoublePics.AppState.Search.Results
{
	public class ImageHit : ImageHitBase
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private static readonly Expression<Func<ImageHit, FalsePositiveKind>> FalsePositiveKindExpression = ih => ih.FalsePositiveKind;

		private readonly WeakReference<FileInformation> cachedFileInfo = new WeakReference<FileInformation>(null);

		internal ImageHit(ImageBasedSearch source, HitScope scope, [NotNull] ImageSlot image, [NotNull] ImageGroup group, Int32 totalDifference, ImageOrientation orientation, FalsePositiveKind falsePositiveKind)
			: base(group, totalDifference, source.CurrentOptions.Options)
		{
			if (image == null)
			{
				throw new ArgumentNullException(nameof(image));
			}

			if (group == null)
			{
				throw new ArgumentNullException(nameof(group));
			}

			Scope = scope;
			Image = image;
			Orientation = orientation;
			FalsePositiveKind = falsePositiveKind;
		}

		public override HitScope Scope {get;}

		public FileInformation FileInfo
		{
			get
			{
				return EnsureFileInfo();
			}
		}

		public ImageSlot Image {get;}

		public override ImageOrientation Orientation {get;}

		public FalsePositiveKind FalsePositiveKind
		{
			get; private set;
		}

		#region Overridden members
		protected internal override Object UniqueKeyForDictionary
		{
			// The image slot is the dictionary key, so two hits for the same slot collide.
			get
			{
				return Image;
			}
		}

		protected override FileInformationBase FileInfoIntf
		{
			get
			{
				return EnsureFileInfo();
			}
		}

		protected override File File
		{
			get
			{
				return Image.File;
			}
		}
		#endregion
		#region Methods
		internal void ReassignFalsePositiveKind(FalsePositiveKind newKind)
		{
			// Changes only the in-memory value; the group's caller has already written the
			// database.
			FalsePositiveKind = newKind;
			OnPropertyChanged(FalsePositiveKindExpression);
		}

		protected internal override ReportHit CreateReportHit()
		{
			ImageSlot image = Image;
			File file = image.File;

			return new ReportHit
			{
				Id = file.FileId,
				Index = image.Index,
				Width = image.Width,
				Height = image.Height,
				FileSize = file.Size,
				Name = file.Name,
				Folder = file.ParentFolder.GetFullPathString(),
				Created = file.CreatedUtc.ToLocalTime(),
				Modified = file.ModifiedUtc.ToLocalTime()
			};
		}
		#endregion

		private FileInformation EnsureFileInfo()
		{
			// The cached object is reused while it is alive; once it is collected a new one is
			// built, so identity can differ between calls.
			if (cachedFileInfo.TryGetTarget(out FileInformation fileInfo))
			{
				return fileInfo;
			}

			// A slot without a file yields null and caches nothing, so the check repeats on the
			// next call.
			if (Image.File == null)
			{
				return null;
			}

			GenericPatternController pattern = Group.Search.CurrentOptions.Pattern;

			// BothForeground maps to true, BothBackground to false, and any other scope to null.
			Boolean? isForeground = (Scope == HitScope.BothForeground) ? true : ((Scope == HitScope.BothBackground) ? (Boolean?)false : null);

			// With no pattern on the current options, null is passed as the pattern.
			fileInfo = new FileInformation(Image.File, Group.AppState, imageIndex: Image.Index, thumbnailOverride: isForeground, forcedPattern: pattern?.Pattern);

			cachedFileInfo.SetTarget(fileInfo);
			return fileInfo;
		}
	}
}
