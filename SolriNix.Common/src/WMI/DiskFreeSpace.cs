/*
 * Size of the volume a path lies on, as Win32 GetDiskFreeSpaceEx gives it. With useCache, the
 * figures of an earlier query of the same path are taken instead of asking again.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace SolriNix.Common.WMI
{
	[CLSCompliant(false)]
	public sealed class DiskFreeSpace
	{
		private static readonly ConcurrentDictionary<string, DiskFreeSpace> cache = new ConcurrentDictionary<string, DiskFreeSpace>(StringComparer.OrdinalIgnoreCase);

		public DiskFreeSpace(string path, bool useCache)
		{
			DiskFreeSpace cached;
			if (useCache && cache.TryGetValue(path, out cached))
			{
				Failed = cached.Failed;
				TotalNumberOfBytes = cached.TotalNumberOfBytes;
				return;
			}

			ulong freeBytesAvailable, totalNumberOfBytes = 0, totalNumberOfFreeBytes;
			try
			{
				Failed = !GetDiskFreeSpaceEx(path, out freeBytesAvailable, out totalNumberOfBytes, out totalNumberOfFreeBytes);
			}
			catch (TypeLoadException)
			{
				// no Win32 API here (Mono outside Windows)
				Failed = true;
			}
			TotalNumberOfBytes = totalNumberOfBytes;
			cache[path] = this;
		}

		/// <summary>
		/// True when the volume could not be queried (also where there is no Win32 API); the figures
		/// are zero then.
		/// </summary>
		public bool Failed { get; }

		public ulong TotalNumberOfBytes { get; }

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool GetDiskFreeSpaceEx(string directoryName, out ulong freeBytesAvailable, out ulong totalNumberOfBytes, out ulong totalNumberOfFreeBytes);
	}
}
