/*
 * Sorts search filter conditions into display groups for a grouped collection view.
 * GroupNameFromItem hands each item to GetEnumGroup, which unwraps a ConditionBase to its Key. It
 * then dispatches on the enum type to a switch that maps each value to a FilterGroup. Items of any
 * other type, and enum values without a case, fall into InDevelopment, so a new condition value
 * added without a case ends up there.
 */
using SolriNix.DoublePics.AppState.FolderContentSearch;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace SolriNix.DoublePics.Cockpit.ToolClasses {
	public class EnumCategorizer : System.ComponentModel.GroupDescription {

		/// <summary>
		/// The returned FilterGroup value itself serves as the group name, so items with equal
		/// groups share one group whatever the level or culture.
		/// </summary>
		public override object GroupNameFromItem(object item, int level, CultureInfo culture) {
			return GetEnumGroup(item);
		}

		/// <summary>
		/// Accepts a ConditionBase, a FileConditions or ImageConditions value, or anything else;
		/// null and unknown types yield InDevelopment.
		/// </summary>
		internal static FilterGroup GetEnumGroup(object enumValue) {
			if (enumValue is ConditionBase conditionBase) {
				enumValue = conditionBase.Key;
			}

			if (enumValue is FileConditions fileFilter) {
				return GetGroup(fileFilter);
			} else if (enumValue is ImageConditions imageFilter) {
				return GetGroup(imageFilter);
			} else {
				return FilterGroup.InDevelopment;
			}
		}

		private static FilterGroup GetGroup(FileConditions filter) {
			switch (filter) {
				case FileConditions.FileName:
				case FileConditions.FileSize:
				case FileConditions.FolderName:
				case FileConditions.FolderNameInPath:
				case FileConditions.VirtualContainer:
					return FilterGroup.FileSystem;
				case FileConditions.CreationDate:
				case FileConditions.CreationYear:
				case FileConditions.CreationHour:
				case FileConditions.CreationMonth:
				case FileConditions.CreationDay:
					return FilterGroup.FileCreation;
				case FileConditions.ModificationDate:
				case FileConditions.ModificationYear:
				case FileConditions.ModificationHour:
				case FileConditions.ModificationMonth:
				case FileConditions.ModificationDay:
					return FilterGroup.FileModification;
				// ScanInfo and VaryingDbData are also used by the image mapping, so file and image
				// conditions can land in the same group.
				case FileConditions.DbAddDate:
				case FileConditions.DbUpdateDate:
				case FileConditions.FrameCount:
				case FileConditions.ErrorMessage:
				case FileConditions.FreshestMetadata:
				case FileConditions.HasServerSearchResult:
					return FilterGroup.ScanInfo;
				case FileConditions.HashDupeState:
				case FileConditions.HashDupeStateSameFolder:
				case FileConditions.HashDupeCount:
				case FileConditions.HashHistory:
				case FileConditions.HashDeletedFileState:
				case FileConditions.HashTreeHashState:
					return FilterGroup.HashState;
				case FileConditions.UnconfirmedCategorization:
					return FilterGroup.VaryingDbData;
				default:
					return FilterGroup.InDevelopment;
			}
		}

		private static FilterGroup GetGroup(ImageConditions filter) {
			switch (filter) {
				case ImageConditions.Width:
				case ImageConditions.Height:
				case ImageConditions.PixelAmount:
				case ImageConditions.Bpp:
				case ImageConditions.Format:
				case ImageConditions.Orientation:
					return FilterGroup.ImageSpec;
				case ImageConditions.ThumbWidth:
				case ImageConditions.ThumbHeight:
				case ImageConditions.ThumbFingerprint:
				case ImageConditions.CachedPreview:
					return FilterGroup.ThumbnailSpec;
				case ImageConditions.ApplicationName:
				case ImageConditions.Title:
				case ImageConditions.Subject:
				case ImageConditions.MetaComment:
				case ImageConditions.Rating:
					return FilterGroup.ApplicationMetadata;
				case ImageConditions.CameraManufacturer:
				case ImageConditions.CameraModel:
					return FilterGroup.CameraMetadata;
				case ImageConditions.DateTaken:
				case ImageConditions.DateTakenYear:
				case ImageConditions.DateTakenHour:
				case ImageConditions.DateTakenMonth:
				case ImageConditions.DateTakenDay:
				case ImageConditions.DateAcquired:
					return FilterGroup.CameraDateTaken;
				case ImageConditions.GpsLatLong:
				case ImageConditions.GpsDirection:
				case ImageConditions.GpsAltitude:
					return FilterGroup.CameraSensors;
				case ImageConditions.Copyright:
					return FilterGroup.UserMetadata;
				// These image conditions share the ScanInfo group with the file scan conditions.
				case ImageConditions.ImageSearchResults:
					return FilterGroup.ScanInfo;
				case ImageConditions.FalsePositive:
					return FilterGroup.VaryingDbData;
				default:
					return FilterGroup.InDevelopment;
			}
		}

	}
}
