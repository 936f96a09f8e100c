/*
 * File-system helpers built around the running executable and a shared company data folder under
 * CommonApplicationData. The static constructor caches the process file name and the set of
 * invalid file-name characters for the other members to use. The rest are independent utilities:
 * per-user app-data paths built from a version holder, relative-path checks and conversion,
 * granting folder write permission, moving files or folders, resolving platform-specific
 * assemblies, formatting timestamps for file names, opening Explorer with an item selected, and
 * restarting the app on exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows;

using SolriNix.Public.Basics;

using JetBrains.Annotations;

using NLog;

namespace SolriNix.Common
{
	public static class FileSystemTools
	{
		/// <summary>
		/// T and Z are not format specifiers, so they appear as literal characters; the result has
		/// no colons and is usable in file names.
		/// </summary>
		public const string FilesystemSafeUncDateTimeFormat = "yyyyMMddTHHmmssZ";

		private static readonly string companyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolriNix");
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private static readonly string processFilename;
		private static readonly HashSet<char> invalidFileNameChars;

		static FileSystemTools()
		{
			// A HashSet makes each character lookup in ReplaceInvalidFileNameChars constant time.
			invalidFileNameChars = new HashSet<char>(Path.GetInvalidFileNameChars());
			using (Process currentProcess = Process.GetCurrentProcess())
			{
				// The full path of the main executable; ExeFolder is derived from it.
				processFilename = currentProcess.MainModule.FileName;
			}
			logger.Trace("processFilename: {0}", processFilename);
			logger.Trace("exeFolder: {0}", ExeFolder);
		}

		public static string ExeFolder
		{
			get
			{
				return Path.GetDirectoryName(processFilename);
			}
		}

		public static char[] DirectoryTrimChars
		{
			get
			{
				return new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
			}
		}

		public static string ProcessFilename
		{
			get
			{
				return processFilename;
			}
		}

		public static DirectoryInfo CompanyLogsRootDir
		{
			get
			{
				return new DirectoryInfo(Path.Combine(companyPath, "logs"));
			}
		}

		public static DirectoryInfo CommonCompanyApplicationDataDir
		{
			get
			{
				return new DirectoryInfo(companyPath);
			}
		}

		public static void ActivateAppRestartOnClose()
		{
			// Removing the handler before adding it keeps repeated calls from registering the
			// restart more than once.
			AppDomain.CurrentDomain.ProcessExit -= OnCurrentDomainOnProcessExitRestartApp;
			AppDomain.CurrentDomain.ProcessExit += OnCurrentDomainOnProcessExitRestartApp;
		}

		/// <summary>
		/// Replaces characters one by one and keeps the length; for example "a:b" becomes "a_b". A
		/// null filename throws.
		/// </summary>
		public static string ReplaceInvalidFileNameChars(this string filename, char replacement = '_')
		{
			var sb = new StringBuilder(capacity: filename.Length);
			foreach (var c in filename)
			{
				sb.Append(invalidFileNameChars.Contains(c) ? replacement : c);
			}

			return sb.ToString();
		}

		public static string GetLocalApplicationDataPath([NotNull] IVersionHolderWithAppName versionHolder, [NotNull, ItemNotNull] params string[] additionalPaths)
		{
			return GetLocalApplicationDataPath(versionHolder, ignoreAppName: false, additionalPaths: additionalPaths);
		}

		[PublicAPI]
		public static string GetLocalApplicationDataPath([NotNull] IVersionHolderWithAppName versionHolder, bool ignoreAppName, [NotNull, ItemNotNull] params string[] additionalPaths)
		{
			if (ignoreAppName)
			{
				// The cast selects the overload that leaves out AppName.
				return GetLocalApplicationDataPath((IVersionHolder)versionHolder, additionalPaths);
			}

			// The result is LocalApplicationData\Company\Suite\App followed by each additional
			// segment.
			string[] concat = new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), versionHolder.CompanyName, versionHolder.SuiteName, versionHolder.AppName };
			return Path.Combine(concat.Concat(additionalPaths).ToArray());
		}

		public static string GetLocalApplicationDataPath([NotNull] IVersionHolder versionHolder, [NotNull, ItemNotNull] params string[] additionalPaths)
		{
			string[] concat = new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), versionHolder.CompanyName, versionHolder.SuiteName };
			return Path.Combine(concat.Concat(additionalPaths).ToArray());
		}

		/// <summary>
		/// A path counts as relative when it starts with "." or contains neither ":" nor a double
		/// backslash: "sub\f.txt" gives true, while "C:\x" and "\\srv\share" give false.
		/// </summary>
		public static bool IsRelativePathString(this string path)
		{
			return path.StartsWith(".")
				   || path.StartsWith("..")
				   || !path.Contains(":") && !path.Contains(@"\\");
		}

		/// <summary>
		/// Clears only the ReadOnly flag and returns the same instance, so calls can be chained.
		/// </summary>
		public static FileInfo EnsureNotReadOnly(this FileInfo @file)
		{
			if ((@file.Attributes & FileAttributes.ReadOnly) > 0)
			{
				@file.Attributes &= ~FileAttributes.ReadOnly;
			}

			return @file;
		}

		public static bool GiveWriteAccessToSystemUsers(
			this DirectoryInfo directoryInfo,
			bool limitToSubDirs = false)
		{
			return GiveWriteAccessTo(directoryInfo, WellKnownSidType.BuiltinUsersSid, limitToSubDirs);
		}

		/// <summary>
		/// Creates the folder if it does not exist, then adds a Modify rule that subfolders and
		/// files inherit. With limitToSubDirs the rule is inherit-only, so it applies to the
		/// children but not to the folder itself.
		/// </summary>
		public static bool GiveWriteAccessTo(
			this DirectoryInfo directoryInfo,
			WellKnownSidType wellKnownSidType,
			bool limitToSubDirs = false)
		{
			if (!directoryInfo.Exists)
			{
				directoryInfo.Create();
			}

			var accessRule = new FileSystemAccessRule(
				new SecurityIdentifier(wellKnownSidType, null),
				FileSystemRights.Modify,
				InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
				limitToSubDirs ? PropagationFlags.InheritOnly : PropagationFlags.None,
				AccessControlType.Allow);
			DirectorySecurity dAcl = directoryInfo.GetAccessControl();
			bool accessIsGranted;
			// Add merges the rule into the existing ACL; accessIsGranted reports whether the
			// change was accepted. The ACL is only written back by SetAccessControl.
			dAcl.ModifyAccessRule(AccessControlModification.Add, accessRule, out accessIsGranted);
			directoryInfo.SetAccessControl(dAcl);
			return accessIsGranted;
		}

		public static void MoveTo(this FileSystemInfo source, string targetName)
		{
			logger.Trace("move [{0}] '{1}' to '{2}'.", source.GetType().Name, source.FullName, targetName);
			// Both subclasses have their own MoveTo; any other FileSystemInfo type is rejected.
			switch (source)
			{
				case DirectoryInfo directoryInfo:
					directoryInfo.MoveTo(targetName);
					break;
				case FileInfo asFileInfo:
					asFileInfo.MoveTo(targetName);
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(source), "must be either DirectoryInfo or FileInfo!");
			}
		}

		public static void RegisterPlatformSpecificAssemblyResolver(this AppDomain appDomain)
		{
			// Assemblies are looked up first in ExeFolder\platform\x64 (or x86), then in
			// ExeFolder\platform.
			string platformPath = Path.Combine(ExeFolder, "platform", Environment.Is64BitProcess ? "x64" : "x86");
			appDomain.AssemblyResolve += (object sender, ResolveEventArgs e) =>
			{
				var an = new AssemblyName(e.Name);
				var assemblyFile = Path.Combine(platformPath, an.Name + ".dll");
				if (!File.Exists(assemblyFile))
				{
					assemblyFile = Path.Combine(platformPath, "..", an.Name + ".dll");
					if (!File.Exists(assemblyFile))
					{
						// Returning null leaves resolution to any other handler, or lets the load
						// fail.
						return null;
					}
				}

				logger.Info("loading platform specific: {0} ({1})", assemblyFile, e.Name);
				return Assembly.LoadFrom(assemblyFile);
			};
		}

		/// <summary>
		/// Both paths must be absolute. A folder base gets a trailing separator so that Uri treats
		/// it as a folder: base "C:\a\b" with target "C:\a\b\c\d.txt" gives "c\d.txt", while a file
		/// base "C:\a\b.txt" with target "C:\a\c.txt" gives "c.txt".
		/// </summary>
		public static string MakeRelative([NotNull] string baseUri, [NotNull] string target, bool baseUriIsFile = false)
		{
			if (baseUri == null)
			{
				throw new ArgumentNullException(paramName: nameof(baseUri));
			}

			if (target == null)
			{
				throw new ArgumentNullException(paramName: nameof(target));
			}

			if (!Path.IsPathRooted(baseUri))
			{
				throw new ArgumentException(message: "Must be absolute path!", paramName: nameof(baseUri));
			}

			if (!Path.IsPathRooted(target))
			{
				throw new ArgumentException(message: "Must be absolute path!", paramName: nameof(target));
			}

			// A base path that exists as a file is treated as a file even when baseUriIsFile is
			// false.
			bool baseUriIsAFile = baseUriIsFile || File.Exists(baseUri);
			char lastChar = baseUri[baseUri.Length - 1];
			bool baseUriEndsWithDirSeperator = (lastChar == Path.DirectorySeparatorChar) || (lastChar == '/');
			if (baseUriEndsWithDirSeperator && baseUriIsAFile)
			{
				throw new ArgumentException("File cannot have trailing DirectorySeparatorChar!");
			}

			var baseUri2 = new Uri(baseUri + (!(baseUriIsAFile || baseUriEndsWithDirSeperator) ? Path.DirectorySeparatorChar.ToString() : string.Empty), UriKind.Absolute);
			var target2 = new Uri(target, UriKind.Absolute);
			// Unescaping turns %20 back into spaces, and the Uri slashes become platform
			// separators.
			return Uri.UnescapeDataString(
				baseUri2
					.MakeRelativeUri(target2)
					.OriginalString)
				.Replace('/', Path.DirectorySeparatorChar);
		}

		[PublicAPI]
		[NotNull]
		public static string ToFilesystemSafeString(this DateTime dateTime, int secondFractionDecimals = 0)
		{
			var format = FilesystemSafeUncDateTimeFormat;
			// For example, 3 decimals gives the format "yyyyMMddTHHmmssZ;fff", so the fraction
			// follows a semicolon.
			if (secondFractionDecimals > 0)
			{
				format += ";" + new string('f', secondFractionDecimals);
			}

			// The value is converted to UTC first, so the output is the same whatever the local
			// time zone.
			return dateTime.ToUniversalTime().ToString(format);
		}

		public static void OpenInExplorerPreselected(string path)
		{
			OpenInExplorerPreselected(GetFileSystemInfo(path));
		}

		public static void OpenInExplorerPreselected(FileSystemInfo fsi)
		{
			// A folder gets "/e,select,"path"" and a file gets "/select,"path""; the quotes keep
			// paths with spaces intact.
			string parameters = $@"/{(fsi is DirectoryInfo ? "e," : string.Empty)}select,""{fsi.FullName}""";

			Process.Start("explorer.exe", parameters);
		}

		public static FileSystemInfo GetFileSystemInfo(string path)
		{
			// Any path that is not an existing folder, including a path that does not exist,
			// becomes a FileInfo.
			return Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
		}

		private static void OnCurrentDomainOnProcessExitRestartApp(object sender, EventArgs e)
		{
			// Runs when the process exits, once ActivateAppRestartOnClose has registered it.
			System.Windows.Forms.Application.Restart();
		}

		/// <summary>
		/// Lazily yields the start folder and then each parent up to the root, where Parent is
		/// null.
		/// </summary>
		public static IEnumerable<DirectoryInfo> EnumerateTowardsRoot(this DirectoryInfo start)
		{
			for (DirectoryInfo item = start; item != null; item = item.Parent)
			{
				yield return item;
			}
		}
	}
}
