/*
 * Supplies application-state objects behind three tasks: exporting one hash source's hashes,
 * showing translated progress and message dialogs, and packaging a search job for the matching
 * server. HashSourceExport holds the user's file name and range choices, and its Execute gathers
 * the matching hash values inside a database context and writes them to the file. NewServerExport reads tolerances
 * from the connected server or from fixed values. Its Execute creates an export record, writes a
 * temporary database, and zips it with a job details file through a job writer. The context calls
 * run in sequence, and cleanup in the finally block runs whether the export succeeds, fails or is
 * cancelled.
 */
using System;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using LinqKit;
using NLog;
using RESTTypes = SolriNix.Public.DoublePics.REST.Types;
using System.Collections.Generic;

namespace SolriNix.DoublePics.AppState.UserFeedback
{
	public class HashSourceExport : Common.PureNotifyPropertyChangedBase
	{
		readonly HashSourceInfo target;
		string fileName;
		HashSourceExportRange range;

		internal HashSourceExport (HashSourceInfo target)
			{
			this.target = target;
			// The default name joins the collection's short base name and the source acronym, so
			// "Case1" and "ABC" give "Case1.ABC".
			FileName = target.AppState.PatternCollection.ShortBaseFilename + "." + target.HashSource.Acronym;
			Range = HashSourceExportRange.HashesWithFiles;
			}

		public HashSourceInfo Target
			{
			get { return target; }
			}

		public string FileName
			{
			get { return fileName; }
			set { this.ChangeAndNotify (ref fileName, value, hse => hse.FileName, true); }
			}

		public HashSourceExportRange Range
			{
			get { return range; }
			set { this.ChangeAndNotify (ref range, value, hse => hse.Range, true); }
			}

		internal void Execute (Common.IProgressCallback pcb)
			{
			pcb.SetProgressText (Message.WritingRankingList, target.HashSource.Acronym);
			target.AppState.ContextAccessor.ExecuteAgainstContext (pcb, context =>
				{
				// Only hashes of this source are selected. The query is lazy and runs when
				// enumerated at the ToArray below, which is still inside the context callback.
				IEnumerable<StoreModel.Hash> hashes = context.DB.Hashes.Where (h => h.SourceId == target.HashSource.HashId);

				if (Range == HashSourceExportRange.HashesWithFiles)
					hashes = ((IQueryable<StoreModel.Hash>) hashes).Where (h => h.Files.Any ());

				if (Range == HashSourceExportRange.HashesWithExistingFiles)
					{
					// ToArray loads the hashes first, so each hash can load its Files collection
					// through the context in memory. A hash is kept if at least one of its files
					// exists in the virtual file system.
					hashes = hashes.ToArray ().Where (hash =>
						{
						context.DB.Entry (hash).Collection (h => h.Files).LoadIfNotLoaded ();
						return hash.Files.Any (file => LogicalModel.MediaManager.ToVfs (file).Exists);
						});
					}

				byte[][] binaryHashes = hashes.Select (hash => hash.Value).ToArray ();
				// One hash per line, as hexadecimal text.
				File.WriteAllLines (FileName, binaryHashes.Select (StoreModel.Hash.BytesToString));
				});
			}
		}


	[CLSCompliant (false)]
	public static class UserFeedbackExtensions
		{
		/// <summary>
		/// These overloads translate the enum-keyed title, message or question, with any format
		/// arguments, and pass the text to the matching IUserFeedback overload that takes strings.
		/// </summary>
		public static bool RunWithProgress (this IUserFeedback feedback, TitleOrCaption title, Action<Common.IProgressCallback> code)
			{
			return feedback.RunWithProgress (code, title.Translate ());
			}

		public static bool RunWithProgress (this IUserFeedback feedback, Action<Common.IProgressCallback> code, TitleOrCaption title, params object [] titleArgs)
			{
			return feedback.RunWithProgress (code, title.Translate (titleArgs));
			}

		[StringFormatMethod ("message")]
		public static void ShowInfoMessageBox (this IUserFeedback feedback, TitleOrCaption title, Message message, params object [] messageArgs)
			{
			feedback.ShowInfoMessageBox (title, message.Translate (messageArgs));
			}

		public static bool ShowYesNoQueryMessageBox (this IUserFeedback feedback, ref bool answer, bool showCancelButton, TitleOrCaption title, UserQuestion message)
			{
			return feedback.ShowYesNoQueryMessageBox (ref answer, showCancelButton, title, message.Translate ());
			}

		[StringFormatMethod ("message")]
		public static bool ShowYesNoQueryMessageBox (this IUserFeedback feedback, ref bool answer, bool showCancelButton, TitleOrCaption title, UserQuestion message, params object [] messageArgs)
			{
			return feedback.ShowYesNoQueryMessageBox (ref answer, showCancelButton, title, message.Translate (messageArgs));
			}
		}

	public class NewServerExport : Common.PureNotifyPropertyChangedBase
		{
		const string JobPrefix = "CoPiEx";

		public NewServerExport (AppState appState)
			{
			AppState = appState;
			// This is true only when both ServerConnection and its Status are non-null.
			IsServerConnected = appState.ServerConnection?.Status != null;


			var compareOptions = new CorePatterns.SquarePatternCompareOptions ();
			var dsp = appState.ServerConnection?.Status?.DefaultSearchParameters;
			if (dsp == null)
				{
				// Fixed tolerances apply only when no server defaults are available. Otherwise the
				// server's default search parameters fill the options.
				compareOptions.ColorTolerance = 16;
				compareOptions.ErrorTolerance = 5;
				compareOptions.TotalTolerance = 55080;
				compareOptions.Orientations = RESTTypes.ImageOrientation.All;
				}
			else
				{
				dsp.ApplyTo (compareOptions);
				}

			CompareOptions = compareOptions;
			}

		public AppState AppState { get; }
		public bool IsServerConnected { get; }
		public string Name { get; set; }
		public string Description { get; set; }
		public CorePatterns.SquarePatternCompareOptions CompareOptions { get; }
		public string ReturnEmail { get; set; }

		public static string BuildSearchJobFileName (string jobIdent, string machineName)
			{
			// The pattern is prefix, job type, "_", ident, "_", machine, ".", job type. With ident
			// "a/b" and machine "PC1", this gives "CoPiEx<type>_a_b_PC1.<type>".
			return string.Format ("{3}{2}_{0}_{1}.{2}", Common.FileSystemTools.ReplaceInvalidFileNameChars (jobIdent, '_'), Common.FileSystemTools.ReplaceInvalidFileNameChars (machineName, '_'), CS.MainJobType.Search, JobPrefix);
			}

		[CLSCompliant (false)]
		public StoreModel.ServerExport Execute (Common.IProgressCallback pcb, FolderInformation fi)
			{
			var appState = AppState;
			// Offline, the writer targets the configured job directory. Connected, it uses the
			// server communicator instead.
			var jobWriter = CS.JobWriter.Create (IsServerConnected ? null : CS.ClientServerSettings.Singleton.JobDirectory, IsServerConnected ? appState.ServerConnection.Communicator : null, Name, CS.MainJobType.Search, JobPrefix);
			appState.ContextAccessor.ExecuteAgainstContext (pcb, out StoreModel.ServerExport export, context =>
				{
				var exp = context.DB.ServerExports.Create ();
				exp.Name = Name;
				exp.Description = Description;

				return exp;
				});
			
			var cts = new System.Threading.CancellationTokenSource ();
			// Cancelling the progress dialog cancels the token passed to the zip step.
			EventHandler onCanceled = (o, args) => {cts.Cancel ();};
			pcb.Canceled += onCanceled;

			string tempName = null;
			// The returned guard owns the temporary database name and is disposed in finally.
			var guard = StoreModel.DoublePicsEntities.CreateTempDatabaseBaseName (Name, ref tempName);
			try
				{
				var openedFiles = new string [0];
				CS.CockpitDetails cockpitDetails = new CS.CockpitDetails ();
				pcb.SetProgressText (Message.CreatingIpuSearchJob);
				appState.ContextAccessor.ExecuteAgainstContext (pcb, context =>
					{
					if (fi != null)
						{
						export.Folder = fi.Folder;
						}
					export.ExportFile = jobWriter.BuildFullPathFileName ();
					LogicalModel.DatabaseExport.CreateServerExport (context.Accessor.ConnectionData, context.DB, export, tempName, pcb);
					// Opening the temporary collection only records which files it uses, so they
					// can be deleted after zipping.
					using (var pc = Core.PatternCollection.Create (tempName))
						{
						openedFiles = pc.OpenedFiles.ToArray ();
						}
					// The cockpit details record the source database path, GUID and export ID, so
					// results can be matched back to this export.
					cockpitDetails.DatabasePath = appState.PatternCollection.BaseFilename;
					cockpitDetails.DBGUID = context.DB.DBGUID;
					cockpitDetails.ExportId = export.ExportID;
					});

				var fileSystemInfo = CS.ZipTools.CreateSearchJobDetailsFile (jobWriter.JobIdent, Path.GetDirectoryName (tempName), ReturnEmail, ".", CS.SpecialResultTransform.None, CompareOptions, sjd => 
					{
					sjd.JobUnzipLocation = appState.PatternCollection.SpecialFilesSubdirectory;
					sjd.SpecialDetails = cockpitDetails;
					});

				CS.ZipTools.CreateJobZipFromDatabase (jobWriter, tempName, cts.Token, true, (file, progress) => {pcb.SetProgress (progress * 100, "ZIP: " + file);}, fileSystemInfo);

				foreach (var file in openedFiles.Where (File.Exists))
					{
					NLog.LogManager.GetCurrentClassLogger ().Info ("deleting: {0}", file);
					File.Delete (file);
					}

				// If the user cancelled, the export record is deleted but the object is still
				// returned.
				if (cts.IsCancellationRequested)
					{
					appState.ContextAccessor.DeleteExport (export, pcb);
					}

				return export;
				}
			catch
				{
				// On any failure the export record is removed before the exception is rethrown.
				appState.ContextAccessor.DeleteExport (export, pcb);
				throw;
				}
			finally
				{
				// Unsubscribing keeps later cancel events from reaching this token source.
				pcb.Canceled -= onCanceled;
				guard.Dispose ();
				}
			}
		}
	}
