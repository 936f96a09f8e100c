/*
 * Typed wrappers of the WMI classes Win32_DiskDrive, Win32_DiskPartition and Win32_LogicalDisk
 * (root\cimv2), with only the properties this program reads. Each wrapper owns the WMI object it
 * is built on; LateBoundObject gives it back for association queries.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace SolriNix.Common.WMI
{
	/// <summary>
	/// The media type codes of Win32_LogicalDisk.MediaType.
	/// </summary>
	public enum MediaType
	{
		/// <summary>
		/// GetValue gives 0 when the property is null, so a LogicalDisk without MediaType matches
		/// Unknown once its uint is cast to this enum.
		/// </summary>
		Unknown = 0,
		RemovableMedia = 11,
		FixedMedia = 12,
	}

	[CLSCompliant(false)]
	public abstract class WmiObjectWrapper : IDisposable
	{
		/// <summary>
		/// The wrapper keeps the object it is given, and its Dispose disposes that object.
		/// </summary>
		protected WmiObjectWrapper(ManagementBaseObject lateBoundObject)
		{
			this.LateBoundObject = lateBoundObject;
		}

		public ManagementBaseObject LateBoundObject { get; private set; }

		public void Dispose()
		{
			this.LateBoundObject.Dispose();
		}

		/// <summary>
		/// This is a plain cast. A null property gives null, and a value that is not a string
		/// throws InvalidCastException.
		/// </summary>
		protected string GetString(string propertyName)
		{
			return (string)this.LateBoundObject[propertyName];
		}

		protected T GetValue<T>(string propertyName)
			where T : struct
		{
			var value = this.LateBoundObject[propertyName];
			// A null property gives default(T), which is 0 for the numeric types used here. Any
			// other value goes through Convert.ChangeType, so a boxed value of another numeric
			// type is converted, where a direct (T) cast would throw.
			return value == null ? default(T) : (T)Convert.ChangeType(value, typeof(T));
		}
	}

	[CLSCompliant(false)]
	public sealed class DiskDrive : WmiObjectWrapper
	{
		public DiskDrive(ManagementBaseObject lateBoundObject)
			: base(lateBoundObject)
		{
		}

		public string Model
		{
			get { return this.GetString("Model"); }
		}

		public string PNPDeviceID
		{
			get { return this.GetString("PNPDeviceID"); }
		}

		/// <summary>
		/// Signature reads a null property as 0, so only this property tells a missing signature
		/// from a real 0.
		/// </summary>
		public bool IsSignatureNull
		{
			get { return this.LateBoundObject["Signature"] == null; }
		}

		public uint Signature
		{
			get { return this.GetValue<uint>("Signature"); }
		}

		public ulong Size
		{
			get { return this.GetValue<ulong>("Size"); }
		}

		/// <summary>
		/// The disk drives matching the WQL condition, e.g. "InterfaceType='USB'".
		/// </summary>
		public static IEnumerable<DiskDrive> GetInstances(string condition)
		{
			// As an iterator, this runs the query only when enumeration starts. The searcher and
			// the result collection are disposed when enumeration finishes or is abandoned. Each
			// DiskDrive it yields has its own Dispose.
			using (var searcher = new ManagementObjectSearcher(new SelectQuery("Win32_DiskDrive", condition)))
			using (var drives = searcher.Get())
			{
				foreach (ManagementBaseObject drive in drives)
				{
					yield return new DiskDrive(drive);
				}
			}
		}
	}

	[CLSCompliant(false)]
	public sealed class DiskPartition : WmiObjectWrapper
	{
		public DiskPartition(ManagementBaseObject lateBoundObject)
			: base(lateBoundObject)
		{
		}

		public string Name
		{
			get { return this.GetString("Name"); }
		}

		public string Description
		{
			get { return this.GetString("Description"); }
		}
	}

	[CLSCompliant(false)]
	public sealed class LogicalDisk : WmiObjectWrapper
	{
		public LogicalDisk(ManagementBaseObject lateBoundObject)
			: base(lateBoundObject)
		{
		}

		public string DeviceID
		{
			get { return this.GetString("DeviceID"); }
		}

		public string VolumeName
		{
			get { return this.GetString("VolumeName"); }
		}

		public string VolumeSerialNumber
		{
			get { return this.GetString("VolumeSerialNumber"); }
		}

		public string Description
		{
			get { return this.GetString("Description"); }
		}

		public ulong Size
		{
			get { return this.GetValue<ulong>("Size"); }
		}

		public uint DriveType
		{
			get { return this.GetValue<uint>("DriveType"); }
		}

		/// <summary>
		/// This is the raw code, read through GetValue. To compare it with the MediaType enum
		/// above, cast one to the other's type.
		/// </summary>
		public uint MediaType
		{
			get { return this.GetValue<uint>("MediaType"); }
		}

		public string FileSystem
		{
			get { return this.GetString("FileSystem"); }
		}

		public string ProviderName
		{
			get { return this.GetString("ProviderName"); }
		}
	}
}
