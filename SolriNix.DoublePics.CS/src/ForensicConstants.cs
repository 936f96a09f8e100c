/*
 * Reads the checksum file kept in a snapshot directory, and holds the fixed category ids and mail
 * header names used by job exchange and XML export. GetXwaysChecksum opens that file by its fixed
 * name inside the given directory and takes the leading 32-bit value as the checksum. When more
 * bytes follow, it also reads a text ident.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;

namespace SolriNix.DoublePics.CS
{
	public static class ForensicConstants
	{
		public const string HashMatchCategoryXmlId = "[HashMatch]"; // XML export: category
		public const string UncategorizedCategoryXmlId = "{NULL}"; // XML export: category (null)

		public const string XWaysChecksumFileName = "Checksum"; // snapshots
		public const string MailHeaderJobIdent = "X-DoublePics-JobIdent"; // mail -> PipelineFingerPrint.CompanySpecific
		public const string MailHeaderJobCreationTimestamp = "X-DoublePics-JobCreationTimestamp"; // mail -> PipelineFingerPrint.CompanySpecific
		public const string MailHeaderJobUnzipLocation = "X-DoublePics-JobUnzipLocation"; // mail
		public const string MailHeaderJobSourceMachine = "X-DoublePics-JobSourceMachine"; // mail
		public const string ResultsArchiveFileName = "ResultsArchive.zip"; // client sends results

		private const string MailHeaderPrefix = "X-DoublePics-";

		/// <summary>
		/// Throws whatever FileInfo.OpenRead throws when the file is missing; the returned FileInfo
		/// tells the caller which file was read.
		/// </summary>
		[SuppressMessage("Microsoft.Usage", "CA2233:OperationsShouldNotOverflow", MessageId = "4+8")]
		[CLSCompliant(false)]
		public static FileInfo GetXwaysChecksum(string directory, out uint checkSum, out string textIdent)
		{
			var file = new FileInfo(Path.Combine(directory, XWaysChecksumFileName));
			using (var fs = file.OpenRead())
			using (var br = new BinaryReader(fs, Encoding.Unicode))
			{
				checkSum = br.ReadUInt32();
				// A file of exactly four bytes holds only the checksum, so the ident falls back to
				// a fixed marker.
				if (fs.Length > 4)
				{
					// Skips 4 and then 8 bytes (12 in all) before the ident. The ident is read as
					// 64 UTF-16 characters (128 bytes) because the reader uses Encoding.Unicode.
					br.ReadInt32();
					br.ReadInt64();
					var chars = br.ReadChars(64);
					// The ident ends at the first NUL; a field filled with all 64 characters keeps
					// all of them.
					textIdent = new string(chars.TakeWhile(c => c != '\0').ToArray());
				}
				else
				{
					textIdent = "!NOIDENT!";
				}
			}
			return file;
		}
	}
}
