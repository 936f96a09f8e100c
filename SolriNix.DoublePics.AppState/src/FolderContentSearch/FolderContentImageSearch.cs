/*
 * Supplies the image-criteria filter for folder content search. It has no flags of its own: its
 * filter is made of the conditions the user adds, each over the file's images (a file matches when
 * one of its images does): dimensions, pixel amount, colour depth, embedded thumbnail size,
 * metadata texts and dates, GPS data, orientation, rating, format, the thumbnail fingerprint, a
 * cached preview, false-positive marks and stored image search results. It writes and reads
 * nothing of its own in its XML storage element, and when described it contributes the
 * "**IMAGE**" header line. It accepts every condition key for the license check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Xml.Linq;
using SolriNix.DoublePics.StoreModel;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
    public class FolderContentImageSearch
        : FolderContentSearchWithConditions<ImageConditions>
    {
        static private readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A null owner makes the constructor return before DoReset, so a filter built without a
        /// controller skips its initial reset.
        /// </summary>
        internal FolderContentImageSearch([CanBeNull] FolderTreeController owner)
            : base(owner)
        {
            if (owner == null)
            {
                return;
            }
            this.DoReset();
        }

        protected override void CaptureState(XElement storage)
        {
        }

        protected override void ApplyCapturedState(XElement storage)
        {
        }

        /// <summary>
        /// Yields no expressions of its own; only its conditions narrow which File rows match.
        /// </summary>
        protected override IEnumerable<Expression<Func<DoublePicsEntities, File, bool>>> BuildFilterExpression2()
        {
            yield break;
        }

        protected override void DoReset()
        {
        }

        protected override void Disconnect()
        {
        }

        /// <summary>
        /// One condition per key, over the values of all images of a file.
        /// </summary>
        protected override IEnumerable<ConditionBase> CreateConditions(ImageConditions key)
        {
            switch (key)
            {
                case ImageConditions.Width:
                    yield return new NumericCondition(this, key, (File f) => f.Images.Select(i => (long?)i.Width));
                    break;
                case ImageConditions.Height:
                    yield return new NumericCondition(this, key, (File f) => f.Images.Select(i => (long?)i.Height));
                    break;
                case ImageConditions.PixelAmount:
                    yield return new NumericCondition(this, key, (File f) => f.Images.Select(i => (long?)i.Width * i.Height));
                    break;
                case ImageConditions.Bpp:
                    yield return new NumericCondition(this, key, (File f) => f.Images.Select(i => (long?)i.BitsPerPixel));
                    break;
                case ImageConditions.ThumbWidth:
                    yield return new NumericCondition(this, key, (File f) => f.Images.Select(i => (long?)i.Metadata.ThumbWidth));
                    break;
                case ImageConditions.ThumbHeight:
                    yield return new NumericCondition(this, key, (File f) => f.Images.Select(i => (long?)i.Metadata.ThumbHeight));
                    break;
                case ImageConditions.Title:
                    yield return new StringCondition(this, key, (File f) => f.Images.Select(i => i.Metadata.Title));
                    break;
                case ImageConditions.Subject:
                    yield return new StringCondition(this, key, (File f) => f.Images.Select(i => i.Metadata.Subject));
                    break;
                case ImageConditions.Copyright:
                    yield return new StringCondition(this, key, (File f) => f.Images.Select(i => i.Metadata.Copyright));
                    break;
                case ImageConditions.ApplicationName:
                    yield return new StringCondition(this, key, (File f) => f.Images.Select(i => i.Metadata.ApplicationName), true, context => context.ImageMetadata.Select(m => m.ApplicationName).Where(s => s != null));
                    break;
                case ImageConditions.CameraManufacturer:
                    yield return new StringCondition(this, key, (File f) => f.Images.Select(i => i.Metadata.CameraManufacturer), true, context => context.ImageMetadata.Select(m => m.CameraManufacturer).Where(s => s != null));
                    break;
                case ImageConditions.CameraModel:
                    yield return new StringCondition(this, key, (File f) => f.Images.Select(i => i.Metadata.CameraModel), true, context => context.ImageMetadata.Select(m => m.CameraModel).Where(s => s != null));
                    break;
                case ImageConditions.DateTaken:
                    yield return new DateCondition(this, key, (File f) => f.Images.Select(i => i.Metadata.DateTaken));
                    break;
                case ImageConditions.DateTakenYear:
                    yield return new NumericCondition(this, key, (File f) => f.Images.Select(i => (long?)i.Metadata.DateTaken.Value.Year));
                    break;
                case ImageConditions.DateTakenHour:
                    yield return new NumericCondition(this, key, (File f) => f.Images.Select(i => (long?)i.Metadata.DateTaken.Value.Hour));
                    break;
                case ImageConditions.DateTakenMonth:
                    yield return new NumericCondition(this, key, (File f) => f.Images.Select(i => (long?)i.Metadata.DateTaken.Value.Month));
                    break;
                case ImageConditions.DateTakenDay:
                    yield return new NumericCondition(this, key, (File f) => f.Images.Select(i => (long?)i.Metadata.DateTaken.Value.Day));
                    break;
                case ImageConditions.GpsLatLong:
                    yield return new BooleanCondition(this, key, f => f.Images.Any(i => i.Metadata.GpsLatitude != null && i.Metadata.GpsLongitude != null));
                    break;
                case ImageConditions.GpsDirection:
                    yield return new BooleanCondition(this, key, f => f.Images.Any(i => i.Metadata.GpsDirection != null));
                    break;
                case ImageConditions.GpsAltitude:
                    yield return new BooleanCondition(this, key, f => f.Images.Any(i => i.Metadata.GpsAltitude != null));
                    break;
                case ImageConditions.Orientation:
                    yield return new ImageOrientationCondition(this, key);
                    break;
                case ImageConditions.DateAcquired:
                    yield return new DateCondition(this, key, (File f) => f.Images.Select(i => i.Metadata.DateAcquired));
                    break;
                case ImageConditions.Rating:
                    yield return new NumericCondition(this, key, (File f) => f.Images.Select(i => (long?)i.Metadata.Rating));
                    break;
                case ImageConditions.MetaComment:
                    yield return new StringCondition(this, key, (File f) => f.Images.Select(i => i.Metadata.Comment));
                    break;
                case ImageConditions.Format:
                    // Chosen from the formats in the database.
                    yield return new StringCondition(this, key, (File f) => f.Images.Select(i => i.Format), false, context => context.ImageSlots.Select(i => i.Format));
                    break;
                case ImageConditions.ThumbFingerprint:
                    // The embedded thumbnail has a slot (and so patterns) of its own.
                    yield return new BooleanCondition(this, key, f => f.Images.Any(i => i.Metadata.ThumbSlotNumber != null));
                    break;
                case ImageConditions.CachedPreview:
                    // As the preview loader finds it: by the fast preview MD5 or a frame in the MD5 store.
                    yield return new BooleanCondition(this, key, f => f.Images.Any(i => i.FastPreviewMd5 != null || i.ExternalImageFrame.RelativePath == "*"));
                    break;
                case ImageConditions.FalsePositive:
                    yield return new FalsePositiveKindCondition(this, key);
                    break;
                case ImageConditions.ImageSearchResults:
                    yield return new ImageSearchCondition(this, key);
                    break;
            }
        }

        protected override void DescribeHeader(StringBuilder sb)
        {
            sb.AppendLine("**IMAGE**");
        }

        protected override void DescribeDetails(StringBuilder sb)
        {
        }

        /// <summary>
        /// Returns true for every key whatever the feature set holds, so no image condition is ever
        /// excluded by license.
        /// </summary>
        protected override bool ValidForLicense(ImageConditions key)
        {
            var featureSet = this.Owner?.AppState?.FeatureSet;

            return true;
        }
    }
}
