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
				case FileConditions.NoEntry:
				case FileConditions.Unter:
				case FileConditions.FileExists:
				case FileConditions.TooBigFile:
				case FileConditions.TextOrRtf:
				case FileConditions.IsExe:
					return FilterGroup.FileSystem;
				case FileConditions.Earlier:
				case FileConditions.EarlierPlus1D:
				case FileConditions.EarlierPlus1W:
				case FileConditions.EarlierPlus1M:
					return FilterGroup.FileCreation;
				case FileConditions.Modified:
				case FileConditions.ModifiedPlus1D:
				case FileConditions.ModifiedPlus1W:
				case FileConditions.ModifiedPlus1M:
					return FilterGroup.FileModification;
				// ScanInfo and VaryingDbData are also used by the image mapping, so file and image
				// conditions can land in the same group.
				case FileConditions.AudiTrail:
				case FileConditions.InconsistentScanInformation:
				case FileConditions.Scanned:
				case FileConditions.ScannedInNextTimeWindow:
					return FilterGroup.ScanInfo;
				case FileConditions.FileCrcComputed:
				case FileConditions.FileHash1Computed:
				case FileConditions.FileHash2Computed:
				case FileConditions.FileHash3Computed:
				case FileConditions.FileHash0Computed:
					return FilterGroup.HashState;
				case FileConditions.VaryingFileData:
				case FileConditions.WrongFileData:
					return FilterGroup.VaryingDbData;
				default:
					return FilterGroup.InDevelopment;
			}
		}

		private static FilterGroup GetGroup(ImageConditions filter) {
			switch (filter) {
				case ImageConditions.ExistingImageSpec:
				case ImageConditions.JpegImage:
				case ImageConditions.HasExifProperties:
				case ImageConditions.CorrespondingImageSpec:
					return FilterGroup.ImageSpec;
				case ImageConditions.HasExifThumbnail:
				case ImageConditions.CorrespondingThumbSpec:
					return FilterGroup.ThumbnailSpec;
				case ImageConditions.PresentInResultTree:
				case ImageConditions.TagError:
				case ImageConditions.ZeroFile:
				case ImageConditions.NoJpegImage:
					return FilterGroup.ApplicationMetadata;
				case ImageConditions.HasCameraModName:
				case ImageConditions.HasFirmware:
				case ImageConditions.HasModelname:
					return FilterGroup.CameraMetadata;
				case ImageConditions.HasExifOriginalDateTime:
				// HasExiforIhelperEntries falls through to the date-taken group along with the
				// cases below, despite the blank line.
				case ImageConditions.HasExiforIhelperEntries:

				case ImageConditions.HasExifDateTime:
				case ImageConditions.HasExifDigitizedDateTime:
					return FilterGroup.CameraDateTaken;
				case ImageConditions.HasExifISOspeed:
				case ImageConditions.HasExifShutterSpeed:
				case ImageConditions.HasExifMeteringMode:
				case ImageConditions.HasExifFstop:
					return FilterGroup.CameraSensors;
				case ImageConditions.HasCopyrightHolder:
				case ImageConditions.HasCopyrightUsage:
				case ImageConditions.HasKeywords:
					return FilterGroup.UserMetadata;
				// These image conditions share the ScanInfo group with the file scan conditions.
				case ImageConditions.HasTag:
				case ImageConditions.HadServerTransactions:
				case ImageConditions.HasProgramTag:
					return FilterGroup.ScanInfo;
				case ImageConditions.FriendsAndFoes:
				case ImageConditions.Inherited:
					return FilterGroup.VaryingDbData;
				default:
					return FilterGroup.InDevelopment;
			}
		}

	}
}
