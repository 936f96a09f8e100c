/*
 * Walks WMI associations from one physical disk to its partitions, and from each partition to its
 * logical disks, producing one read-only record per partition and volume pair. BuildMappings is
 * the only way to create records because the constructor is private. Each record copies its values
 * at construction, so it stays usable after the WMI wrappers it came from are disposed.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

using JetBrains.Annotations;

#endregion

namespace SolriNix.Common.WMI
{
	/// <summary> Represents a mapping of a logical drive to a physical drive. </summary>
	[CLSCompliant(isCompliant: false)]
	public class DriveMapping
	{
		#region Private Read-Only Variables

		private readonly string letter;
		private readonly string volumeName;
		private readonly string volumeSerial;
		private readonly string description;
		private readonly string filesystem;
		private readonly string providerName;
		private readonly string partition;
		private readonly string partitionDescription;
		private readonly ulong size;
		private readonly DriveType driveType;
		private readonly MediaType mediaType;

		#endregion

		#region Constructors and Destructors

		/// <summary>
		/// Reads every value eagerly because BuildMappings disposes both wrappers as soon as the
		/// yielded record is consumed and iteration resumes.
		/// </summary>
		private DriveMapping(DiskPartition dp, LogicalDisk ld)
		{
			this.letter = ld.DeviceID.NullIfEmpty();
			this.volumeName = ld.VolumeName.NullIfEmpty();
			this.volumeSerial = ld.VolumeSerialNumber.NullIfEmpty();
			this.description = ld.Description.NullIfEmpty();
			this.size = ld.Size;
			// Casts the numeric WMI codes straight to the enums without range checks, so an
			// unknown code becomes an unnamed enum value rather than an error.
			this.driveType = (DriveType) ld.DriveType;
			this.mediaType = (MediaType) ld.MediaType;
			this.filesystem = ld.FileSystem.NullIfEmpty();
			this.providerName = ld.ProviderName.NullIfEmpty();
			this.partition = dp.Name.NullIfEmpty();
			this.partitionDescription = dp.Description.NullIfEmpty();
		}

		#endregion

		#region Public Properties

		[PublicAPI]
		public string Letter => this.letter;

		[PublicAPI]
		public string VolumeName => this.volumeName;

		[PublicAPI]
		public string VolumeSerial => this.volumeSerial;

		[PublicAPI]
		public string Description => this.description;

		[PublicAPI]
		public ulong Size => this.size;

		[PublicAPI]
		public DriveType DriveType => this.driveType;

		[PublicAPI]
		public MediaType MediaType => this.mediaType;

		[PublicAPI]
		public string Filesystem => this.filesystem;

		[PublicAPI]
		public string ProviderName => this.providerName;

		[PublicAPI]
		public string Partition => this.partition;

		[PublicAPI]
		public string PartitionDescription => this.partitionDescription;

		#endregion

		#region Public Methods and Operators

		/// <summary>
		/// Builds the list of drive mappings between logical and physical drives for a certain drive.
		/// </summary>
		/// <param name="dd">The drive for which to get the drive mapping.</param>
		/// <returns>The drive mapping.</returns>
		public static IEnumerable<DriveMapping> BuildMappings(DiskDrive dd)
		{
			// The typed wrapper is unwrapped to its ManagementObject because GetRelated, which
			// follows WMI associations, lives there.
			ManagementObject wd = (ManagementObject) dd.LateBoundObject;
			using (ManagementObjectCollection.ManagementObjectEnumerator dpEnum =
			       wd.GetRelated("Win32_DiskPartition").GetEnumerator())
			{
				// The method is an iterator, so no WMI query runs until the caller enumerates.
				// Stopping early and disposing the enumerator still runs every using block.
				while (dpEnum.MoveNext())
				{
					using (ManagementObject dp = (ManagementObject) dpEnum.Current)
					using (DiskPartition dpart = new DiskPartition(dp))
					{
						using (ManagementObjectCollection.ManagementObjectEnumerator ldEnum =
						       dp.GetRelated("Win32_LogicalDisk").GetEnumerator())
						{
							while (ldEnum.MoveNext())
							{
								using (ManagementObject ld = (ManagementObject) ldEnum.Current)
								using (LogicalDisk ldrv = new LogicalDisk(ld))
								{
									// A partition with no logical disk yields nothing. A partition
									// with several logical disks yields one record for each, all
									// repeating the same partition values.
									yield return new DriveMapping(dpart, ldrv);
								}
							}
						}
					}
				}
			}
		}

		#endregion
	}
}
