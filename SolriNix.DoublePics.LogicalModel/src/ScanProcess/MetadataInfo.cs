/*
 * Extracts photo metadata from a WPF BitmapMetadata into an immutable snapshot and copies it onto
 * an ImageMetadata database entity. TryCreate is the entry point: with metadata it runs the full
 * constructor, and otherwise only the thumbnail size is kept. Nearly every read goes through
 * CatchExceptions, so a missing or unreadable property becomes null or zero instead of aborting
 * the scan. GPS values are then normalised: latitude and longitude become signed decimal degrees,
 * altitude is negated below sea level, direction is wrapped into [0,360), and a position that is
 * all zero is cleared. WriteToDb then transfers every value, overwriting each column.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Media.Imaging;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.StoreModel;
using SolriNix.Public.DoublePics.REST.Types;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.DoublePics.LogicalModel.ScanProcess
{
    public class MetadataInfo
    {
        /// <summary>
        /// Shared by all instances; only CatchExceptions writes to it, and only for failures other
        /// than NotSupportedException.
        /// </summary>
        [NotNull]
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Version of the object, since it is serialized to disk.
        /// Increase the version 
        /// - if new properties are added or 
        /// - properties are changed in such a way that old versions 
        ///   must be upgraded. 
        /// Do not change version if the way that properties
        /// are create changes but the data remains compatible.
        /// </summary>
        public const int Version = 5;

        /// <summary>
        /// Chains to the thumbnail constructor first, so ThumbWidth and ThumbHeight are set before
        /// any metadata is read. bmd is used inside the loader lambdas, so each property read can
        /// fail on its own without stopping the others.
        /// </summary>
        public MetadataInfo(BitmapMetadata bmd, [CanBeNull] BitmapSource thumbnail)
            : this(thumbnail)
        {
            ApplicationName = GetTrimmedString(() => bmd.ApplicationName, "ApplicationName");
            CameraManufacturer = GetTrimmedString(() => bmd.CameraManufacturer, "CameraManufacturer");
            CameraModel = GetTrimmedString(() => bmd.CameraModel, "CameraModel");
            Comment = GetTrimmedString(() => bmd.Comment, "Comment");
            Copyright = GetTrimmedString(() => bmd.Copyright, "Copyright");
            // Dates are read by property-system query rather than through typed properties, and
            // they arrive as FILETIME values that GetDateTime converts.
            DateAcquired = GetDateTime(bmd, "System.DateAcquired");
            DateTaken = GetDateTime(bmd, "System.Photo.DateTaken");
            Orientation = ImageProcessor.GetImageOrientationFromMetadata(bmd);
            // The rating is narrowed to a byte; a failed read leaves 0, the same value IsAllNull
            // treats as unset.
            Rating = CatchExceptions(() => (byte)bmd.Rating, "Rating");
            Subject = GetTrimmedString(() => bmd.Subject, "Subject");
            Title = GetTrimmedString(() => bmd.Title, "Title");

            // A coordinate needs its reference query to be present, and a reference of "S" or "W"
            // flips the sign. The two raw paths after it are tried only when the property-system
            // query gives no three-element array.
            gpsLatitude = GetSexagesimalValue(bmd,
                "System.GPS.Latitude",
                "System.GPS.LatitudeRef", "S",
                "/app1/ifd/gps/{ushort=2}",
                "/xmp/exif:GPSLatitude");
            gpsLongitude = GetSexagesimalValue(bmd,
                "System.GPS.Longitude",
                "System.GPS.LongitudeRef", "W",
                "/app1/ifd/gps/{ushort=4}",
                "/xmp/exif:GPSLongitude");
            // A missing query or a failed cast yields null for altitude or direction.
            gpsAltitude = CatchExceptions(() => (double?)bmd.GetQuery("System.GPS.Altitude"), "System.GPS.Altitude");
            gpsDirection = CatchExceptions(() => (double?)bmd.GetQuery("System.GPS.ImgDirection"), "System.GPS.ImgDirection");
            var gpsValue = this.GpsAltitude;
            if (gpsValue.HasValue)
            {
                // An AltitudeRef of 1 marks a height below sea level, so 120 becomes -120. A
                // missing ref counts as 0 and leaves the value positive.
                if ((CatchExceptions(() => (byte?)bmd.GetQuery("System.GPS.AltitudeRef"), "System.GPS.AltitudeRef") ?? 0) == 1)
                {
                    gpsValue = this.GpsAltitude;
                    gpsAltitude = gpsValue == null ? default(double?) : -gpsValue.GetValueOrDefault();
                }
            }
            gpsValue = this.GpsDirection;
            const double MicrosoftStockPhotosDefaultGpsImgDirection = 65535;
            // A direction equal to the constant above is discarded as a default rather than kept
            // as a bearing.
            if (gpsValue.GetValueOrDefault() == MicrosoftStockPhotosDefaultGpsImgDirection && gpsValue != null)
                gpsDirection = null;
            // https://www.w3.org/TR/AERDF/#R-prop-ImageDirection:
            // This is specified in the range [0,360)
            gpsValue = this.GpsDirection;
            if (gpsValue != null)
            {
                gpsValue = this.GpsDirection;
                // Double modulo keeps the sign of the dividend, hence the second step: -90 gives
                // (-90 + 360) % 360 = 270, and 450 gives (90 + 360) % 360 = 90.
                gpsDirection = (gpsValue.Value % 360 + 360) % 360;
            }
            // If all four GPS values are null or exactly zero, all four are cleared, so a record
            // at 0,0 with no altitude or direction counts as no position. A single non-zero value
            // keeps all four as read.
            gpsValue = this.GpsLatitude;
            if (gpsValue.GetValueOrDefault() == 0)
            {
                gpsValue = this.GpsLongitude;
                if (gpsValue.GetValueOrDefault() == 0)
                {
                    gpsValue = this.GpsAltitude;
                    if (gpsValue.GetValueOrDefault() == 0)
                    {
                        gpsValue = this.GpsDirection;
                        if (gpsValue.GetValueOrDefault() == 0)
                        {
                            gpsLatitude = null;
                            gpsLongitude = null;
                            gpsAltitude = null;
                            gpsDirection = null;
                        }
                    }
                }
            }
        }

        // Outline for metadata on thumbnails (and default if no metadata found) 
        private MetadataInfo([CanBeNull] BitmapSource thumbnail)
        {
            // ReSharper disable once ConvertIfStatementToNullCoalescingAssignment
            if (thumbnail == null)
                return;
            // Only the thumbnail's pixel size is stored; without a thumbnail both stay null.
            ThumbWidth = thumbnail.PixelWidth;
            ThumbHeight = thumbnail.PixelHeight;
        }

        /// <summary>
        /// True when the constructor found nothing: strings, dates, GPS and thumbnail size null,
        /// Rating 0 and Orientation Angle0. A thumbnail alone makes it false.
        /// </summary>
        public bool IsAllNull
        {
            get
            {
                return ApplicationName == null &&
                       CameraManufacturer == null &&
                       CameraModel == null &&
                       Comment == null &&
                       Copyright == null &&
                       DateAcquired == null &&
                       DateTaken == null &&
                       Orientation == ImageOrientation.Angle0 &&
                       Rating == 0 &&
                       Subject == null &&
                       Title == null &&
                       GpsLatitude == null &&
                       GpsLongitude == null &&
                       GpsAltitude == null &&
                       GpsDirection == null &&
                       ThumbWidth == null &&
                       ThumbHeight == null;
            }
        }

        [CanBeNull] public string ApplicationName { get; }
        [CanBeNull] public string CameraManufacturer { get; }
        [CanBeNull] public string CameraModel { get; }
        [CanBeNull] public string Comment { get; }
        [CanBeNull] public string Copyright { get; }
        public DateTime? DateAcquired { get; }
        public DateTime? DateTaken { get; }
        public ImageOrientation Orientation { get; }
        public byte Rating { get; }
        [CanBeNull] public string Subject { get; }
        [CanBeNull] public string Title { get; }
        public double? GpsLatitude => gpsLatitude;
        public double? GpsLongitude => gpsLongitude;
        public double? GpsAltitude => gpsAltitude;
        public double? GpsDirection => gpsDirection;
        public int? ThumbWidth { get; }
        public int? ThumbHeight { get; }

        /// <summary>
        /// Never returns null. Frames whose Metadata is not BitmapMetadata still yield an instance
        /// holding only the thumbnail size, which may be all-null.
        /// </summary>
        [NotNull]
        public static MetadataInfo TryCreate([NotNull] BitmapFrame frame)
        {
            if (frame.Metadata is BitmapMetadata bmd)
                return new MetadataInfo(bmd, frame.Thumbnail);
            return new MetadataInfo(frame.Thumbnail);
        }

        /// <summary>
        /// Overwrites every metadata column on the entity, nulls included, so values from an
        /// earlier scan do not survive. Nothing is saved here; saving is left to the caller.
        /// </summary>
        internal void WriteToDb([NotNull] ImageMetadata imd)
        {
            imd.ApplicationName = ApplicationName;
            imd.CameraManufacturer = CameraManufacturer;
            imd.CameraModel = CameraModel;
            imd.Comment = Comment;
            imd.Copyright = Copyright;
            imd.DateAcquired = DateAcquired;
            imd.DateTaken = DateTaken;
            imd.Orientation = Orientation;
            imd.Rating = Rating;
            imd.Subject = Subject;
            imd.Title = Title;
            imd.GpsAltitude = GpsAltitude;
            imd.GpsDirection = GpsDirection;
            imd.GpsLatitude = GpsLatitude;
            imd.GpsLongitude = GpsLongitude;
            imd.ThumbWidth = ThumbWidth;
            imd.ThumbHeight = ThumbHeight;
        }

        /// <summary>
        /// Returns null when the query fails, is missing, or yields something other than a
        /// FILETIME.
        /// </summary>
        [CanBeNull]
        private static DateTime? GetDateTime(BitmapMetadata bmd, string query)
        {
            // ReSharper disable once RedundantNameQualifier
            if (!(CatchExceptions(() => bmd.GetQuery(query) as FILETIME?, query) is FILETIME dt))
                return null;
            // The high and low halves form one 64-bit tick count. The low half is cast through
            // uint so that a negative int such as -1 adds 4294967295 instead of subtracting 1.
            // FromFileTime yields local time.
            return DateTime.FromFileTime(((long)dt.dwHighDateTime << 32) + (long)(uint)dt.dwLowDateTime);
        }

        /// <summary>
        /// A failed read gives null and skips both Trim and NullIfEmpty; otherwise whitespace is
        /// trimmed before NullIfEmpty is applied.
        /// </summary>
        [CanBeNull]
        private static string GetTrimmedString([NotNull] Func<string> loader, string propertyNameForException)
        {
            var s = CatchExceptions(loader, propertyNameForException);
            return s?.Trim().NullIfEmpty();
        }

        /// <summary>
        /// Backing fields for the Gps properties; the constructor writes them and then reads them
        /// back through the properties while normalising.
        /// </summary>
        private readonly double? gpsLatitude;
        private readonly double? gpsLongitude;
        private readonly double? gpsAltitude;
        private readonly double? gpsDirection;

        /// <summary>
        /// Converts degrees, minutes and seconds to decimal degrees: 48, 30, 36 gives 48 + 30/60 +
        /// 36/3600 = 48.51, or -48.51 when the reference equals negativeReference ignoring case.
        /// Without a reference string the result is null even if coordinates exist.
        /// </summary>
        [CanBeNull]
        private static double? GetSexagesimalValue([NotNull] BitmapMetadata bmd, 
            [NotNull] string policyQuery, [NotNull] string refQuery, [NotNull] string negativeReference,
            params string[] fallbackQueries)
        {
            var reference = CatchExceptions(() => (string)bmd.GetQuery(refQuery), refQuery);
            if (string.IsNullOrEmpty(reference))
                return null;

            var dms = CatchExceptions(() => (double[])bmd.GetQuery(policyQuery), policyQuery);
            if (dms == null || dms.Length != 3)
            {
                // ReSharper disable once PossibleMultipleEnumeration
                foreach (var fallbackQuery in fallbackQueries)
                {
                    var mc = CatchExceptions(() => bmd.GetQuery(fallbackQuery), fallbackQuery);
                    // A double array from a fallback is taken as it is, while a ulong array must
                    // hold exactly three rational entries.
                    if (mc is double[] doubles)
                    {
                        dms = doubles;
                        break;
                    }
                    if (mc is ulong[] ulongQuotients && ulongQuotients.Length == 3)
                    {
                        dms = new double[3];
                        for (var i = 0; i < 3; i++)
                            dms[i] = SplitLongAndDivide(ulongQuotients[i]);
                        break;
                    }
                }
            }
            if (dms == null || dms.Length < 3)
                return null;
            var result = dms[0] + dms[1] / 60.0 + dms[2] / 3600.0;
            if (reference.Equals(negativeReference, StringComparison.OrdinalIgnoreCase))
                result = -result;
            return result;
        }

        /// <summary>
        /// Each ulong packs one rational: the low 32 bits are the numerator and the high 32 bits
        /// the denominator, so (1 &lt;&lt; 32) | 30 gives 30 / 1 = 30.
        /// </summary>
        private static double SplitLongAndDivide(ulong number)
        {
            double denominator = number >> 32;
            var numerator = number & 0xFFFFFFFF;
            return numerator / denominator; // Division by double: might result in "Epsilon" error
        }

        /// <summary>
        /// Wraps metadata reads. NotSupportedException counts as the property being absent and is
        /// not logged; any other exception is logged with the property name. Both cases return
        /// default(T), which is null for reference and nullable types and 0 for Rating.
        /// </summary>
        private static T CatchExceptions<T>(Func<T> loader, string propertyNameForException)
        {
            try
            {
                return loader.Invoke();
            }
            catch (NotSupportedException)
            {
                return default(T);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error on retrieving metadata property '{0}': {1}", propertyNameForException, ex.Message);
                return default(T);
            }
        }
    }
}
