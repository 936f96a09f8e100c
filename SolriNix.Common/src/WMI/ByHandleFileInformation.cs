/*
 * The identity of a file or folder as Win32 GetFileInformationByHandle gives it: the serial
 * number of its volume and its file index there. The root folder's pair identifies a volume
 * whatever drive letter or path it is mounted at.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SolriNix.Common.WMI
{
	[CLSCompliant(false)]
	public struct ByHandleFileInformation
	{
		private const uint FileFlagBackupSemantics = 0x02000000;

		public uint VolumeSerialNumber { get; private set; }

		public ulong FileIndex { get; private set; }

		/// <summary>
		/// Null when the path cannot be opened or read, also where there is no Win32 file API (Mono
		/// outside Windows). Folders are opened with backup semantics, which needs no access rights
		/// to their content.
		/// </summary>
		public static ByHandleFileInformation? GetForFileOrDirectory(string path)
		{
			SafeFileHandle opened;
			try
			{
				opened = CreateFile(path, 0, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, FileMode.Open, FileFlagBackupSemantics, IntPtr.Zero);
			}
			catch (TypeLoadException)
			{
				return null;
			}
			using (var handle = opened)
			{
				NativeInformation information;
				if (handle.IsInvalid || !GetFileInformationByHandle(handle, out information))
					return null;
				return new ByHandleFileInformation
				{
					VolumeSerialNumber = information.VolumeSerialNumber,
					FileIndex = ((ulong)information.FileIndexHigh << 32) | information.FileIndexLow
				};
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct NativeInformation
		{
			public uint FileAttributes;
			public long CreationTime;
			public long LastAccessTime;
			public long LastWriteTime;
			public uint VolumeSerialNumber;
			public uint FileSizeHigh;
			public uint FileSizeLow;
			public uint NumberOfLinks;
			public uint FileIndexHigh;
			public uint FileIndexLow;
		}

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, FileShare shareMode, IntPtr securityAttributes, FileMode creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GetFileInformationByHandle(SafeFileHandle file, out NativeInformation information);
	}
}
