/*
 * Holds the photo metadata of one image slot under that slot's number, and turns GPS latitude and
 * longitude into degree-minute-second text. Orientation lives in a nullable column that holds null
 * for the default value, behind a non-nullable wrapper property. Cloning copies the descriptive
 * fields into a new entity of the target context and leaves SlotNumber, Image and ThumbSlotNumber
 * unset.
 */
namespace SolriNix.DoublePics.StoreModel
{
	using SolriNix.DoublePics.StoreModel.Helpers;
	using SolriNix.EF.Tools;
	using SolriNix.Public.DoublePics.REST.Types;
	using System;
	using System.ComponentModel.DataAnnotations;
	using System.ComponentModel.DataAnnotations.Schema;
	using System.Globalization;

	[Table(TableName)]
	public class ImageMetadata : CloneableStorageBase<ImageMetadata>, IImplicitDetachable
	{
		public const string TableName = "ImageMetadata";

		[Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
		public ImageMetadata()
		{
		}

		#region P R I M A R Y   D A T A

		/// <summary>
		/// Key and foreign key at once, and not generated, so each metadata row belongs to exactly
		/// one ImageSlot with the same number.
		/// </summary>
		[Key]
		[ForeignKey(nameof(Image))]
		[DatabaseGenerated(DatabaseGeneratedOption.None)]
		public virtual long SlotNumber { get; set; }

		public virtual DateTime? DateAcquired { get; set; }

		/// <summary>
		/// Bezeichnung der Anwendung, welche das Bild herausgeschrieben hat.
		/// </summary>
		public virtual string ApplicationName { get; set; }

		/// <summary>
		/// Hersteller, welche die Kamera(s) produziert hat(en), mit der (den) die entsprechende Aufnahme realisiert wurde
		/// </summary>
		public virtual string CameraManufacturer { get; set; }

		/// <summary>
		/// Modelbezeichnung der Kamera, welche entsprechende Aufnahme realisiert hat
		/// </summary>
		public virtual string CameraModel { get; set; }

		/// <summary>
		/// Anmerkungen zu dieser Abbildung
		/// </summary>
		public virtual string Comment { get; set; }

		public virtual string Copyright { get; set; }

		/// <summary>
		/// Zeitpunkt der Aufnahme des Motivs bzw. der Szene
		/// </summary>
		public virtual DateTime? DateTaken { get; set; }

		public virtual byte Rating { get; set; }

		public virtual string Subject { get; set; }

		public virtual string Title { get; set; }


		public virtual double? GpsAltitude { get; set; }

		/// <summary>
		/// Nord-Süd-Position der Aufnahme, positiv gemessen von 0° (Äquator) in Richtung Norden
		/// </summary>
		public virtual double? GpsLatitude { get; set; }

		public virtual double? GpsLongitude { get; set; }

		public virtual double? GpsDirection { get; set; }


		public virtual int? ThumbWidth { get; set; }

		public virtual int? ThumbHeight { get; set; }

		public virtual long? ThumbSlotNumber { get; set; }
		#endregion


		#region D E R I V E D   D A T A

		/// <summary>
		/// Mapped to the database column Orientation; null stands for the default orientation, as
		/// the Orientation property below handles.
		/// </summary>
		[Column(nameof(Orientation))]
		public virtual ImageOrientation? OrientationField { get; private set; }

		/// <summary>
		/// String-Repräsentation der <see cref="GpsLongitude"/>.
		/// </summary>
		[NotMapped]
		public string LongitudeString
		{
			get
			{
				const char East = 'E';
				const char West = 'W';

				// Zero and positive values get East and negatives get West; BuildCoordinateString
				// drops the sign itself.
				if (GpsLongitude.HasValue)
					return BuildCoordinateString(
						GpsLongitude.Value,
						East,
						West);
				return null;
			}
		}

		/// <summary>
		/// String-Repräsentation der <see cref="GpsLatitude"/>.
		/// </summary>
		[NotMapped]
		public string LatitudeString
		{
			get
			{
				const char North = 'N';
				const char South = 'S';

				if (GpsLatitude.HasValue)
					return BuildCoordinateString(
						GpsLatitude.Value,
						North,
						South);
				return null;
			}
		}

		[NotMapped]
		public string GpsCoordinate => LatitudeString + " / " + LongitudeString;

		[NotMapped]
		public double RatingAsDouble => this.Rating;

		#endregion


		#region N A V I G A T I O N   P R O P E R T I E S

		[Required]
		public virtual ImageSlot Image { get; set; }


		#endregion


		#region I M A G E M E T A D A T A

		[NotMapped]
		IDetachable IImplicitDetachable.Dependency => this.Image?.File;

		[NotMapped]
		public ImageOrientation Orientation
		{
			// A null column reads as the default orientation, and writing the default stores null,
			// so both mean the same.
			get => this.OrientationField ?? default(ImageOrientation);
			set => this.OrientationField = value == default(ImageOrientation) ? default(ImageOrientation?) : value;
		}

		/// <summary>
		/// Format these geographical degree measurement into a string.
		/// </summary>
		/// <param name="value">Degree value, should be between -180.0 and 180.0+ for longitude, or -90.0 and 90.0+ for latitude</param>
		public static string BuildCoordinateString(double value, char positive = '+', char negative = '-')
		{
			char marker;

			// Zero counts as positive. The marker carries the sign, so the value is made positive
			// before it is split into degrees, minutes and seconds.
			if (value < 0.0)
			{
				marker = negative;
				value = 0 - value;   // Absolutwert
			}
			else
				marker = positive;

			// The casts truncate. For 48.1372: degree 48, rest 0.1372, minutes (int)8.232 = 8,
			// seconds (0.1372 - 8/60) * 3600 ≈ 13.92.
			var degree = (int)value;
			double rest = value - degree;
			int minutes = (int)(rest * 60.0);
			double seconds = (rest - minutes / 60.0) * 3600.0;

			// The invariant culture keeps the dot as decimal separator. The example above becomes
			// N48°8'13.92" as latitude, and -11.5755 with E/W becomes W11°34'31.80".
			return string.Format(CultureInfo.InvariantCulture, "{0}{1}°{2}'{3:n2}\"", marker, degree, minutes, seconds);
		}

		#endregion


		public override ImageMetadata CloneStorageValues(DoublePicsEntities targetContext)
		{
			// OrientationField is copied raw, so a null for the default orientation stays null.
			var cloned = targetContext.ImageMetadata.Create();
			cloned.DateAcquired = this.DateAcquired;
			cloned.ApplicationName = this.ApplicationName;
			cloned.CameraManufacturer = this.CameraManufacturer;
			cloned.CameraModel = this.CameraModel;
			cloned.Comment = this.Comment;
			cloned.Copyright = this.Copyright;
			cloned.DateTaken = this.DateTaken;
			cloned.Rating = this.Rating;
			cloned.Subject = this.Subject;
			cloned.Title = this.Title;
			cloned.GpsAltitude = this.GpsAltitude;
			cloned.GpsLatitude = this.GpsLatitude;
			cloned.GpsLongitude = this.GpsLongitude;
			cloned.GpsDirection = this.GpsDirection;
			cloned.ThumbWidth = this.ThumbWidth;
			cloned.ThumbHeight = this.ThumbHeight;
			cloned.OrientationField = this.OrientationField;
			return cloned;
		}
	}
}
