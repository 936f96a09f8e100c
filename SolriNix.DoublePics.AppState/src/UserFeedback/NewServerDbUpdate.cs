/*
 * Builds a job package for the central server in one of two modes. DbUpdate collects the database
 * files together with a dumped data stream and a source ident file, and reports a SHA-1 hash and
 * record counts. Exchange hands over the database for integration and returns the job's path.
 * Execute chooses between exporting into a temporary database and using the live collection, which
 * it disconnects and later reloads. It then waits for the SQLite files to be released, gathers
 * every file sharing the database base name plus any extra files, and copies them into the job
 * with cancellation support. Temporary files are deleted, and the disposable cleanup runs on every
 * exit path.
 */
namespace SolriNix.DoublePics.AppState.UserFeedback
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Windows.Threading;

    using SolriNix.Common;
    using SolriNix.DoublePics.CS;
    using SolriNix.DoublePics.Core;
    using SolriNix.DoublePics.LogicalModel;
    using SolriNix.DoublePics.StoreModel;
    using SolriNix.DoublePics.StoreModel.Helpers;
    using SolriNix.Public.DoublePics.REST;
    using SolriNix.Public.DoublePics.REST.Types;

    using JetBrains.Annotations;

    using NLog;


    using Xceed.FileSystem;


    public class NewServerDbUpdate
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        [CLSCompliant(false)]
        public NewServerDbUpdate(AppState owner, FolderInformation root)
        {
            this.Owner = owner;
            // Taken once at construction: true when a server connection exists and reports a
            // status. Later changes to the connection are not picked up.
            this.IsServerConnected = owner.ServerConnection?.Status != null;
            this.Root = root;
        }

        public AppState Owner { get; }

        public bool IsServerConnected { get; }

        [CLSCompliant(false)]
        public FolderInformation Root { get; }

        /// <summary>
        /// Falls back to the folder tree's current snapshot when no root folder was given.
        /// </summary>
        public IFolderStatProvider NonNullRoot => (IFolderStatProvider)this.Root ?? this.Owner.FolderTreeController.CurrentSnapshot;

        public bool HasRoot => this.Root != null;

        public bool HasNoRoot => this.Root == null;

        public string Name { get; set; }

        public bool DoObfuscate { get; set; }

        public bool IncludeHashMatchFiles { get; set; }

        /// <summary>
        /// Runs the job of an accepted dialog as a DbUpdate under the progress window and shows its
        /// result message; a packaged live collection is opened again afterwards.
        /// </summary>
        public void ExecuteDbUpdate()
        {
            var baseFilename = this.Owner.PatternCollection.BaseFilename;
            string result = null;
            if (this.Owner.UserFeedback.RunWithProgress(pcb => result = this.Execute(pcb, () => this.Owner.ConnectToDb(new DoublePicsDb(baseFilename)), MainJobType.DbUpdate, Message.GatheringInfo))
                && result != null)
            {
                this.Owner.UserFeedback.ShowInfoMessageBox(TitleOrCaption.Information, result);
            }
        }

        /// <summary>
        /// Returns the result message for DbUpdate, the job path for Exchange, or null when
        /// cancelled.
        /// </summary>
        public string Execute(IProgressCallback pcb, Action reloadProc, MainJobType mode, Message message, params AbstractFile[] additionalFiles)
        {
            // When connected, the job is sent through the server communicator and no local
            // directory is passed. Otherwise it goes to the configured job directory. The last
            // argument is empty for DbUpdate and "CoPi" for every other mode.
            var jobWriter = JobWriter.Create(
                                             this.IsServerConnected ? null : ClientServerSettings.Singleton.JobDirectory,
                                             this.IsServerConnected ? this.Owner.ServerConnection.Communicator : null,
                                             this.Name,
                                             mode,
                                             mode == MainJobType.DbUpdate ? string.Empty : "CoPi");

            // True only for Exchange while the server reports a mode other than FolderBased.
            // Without a connection or status the mode defaults to FolderBased, so this is false.
            var isCategorybasedIntegration = mode == MainJobType.Exchange &&
                                             (this.Owner.ServerConnection?.Status?.OperationMode ?? ServerOperationMode.FolderBased) !=
                                             ServerOperationMode.FolderBased;
            var createTempDb = (this.DoObfuscate && mode == MainJobType.DbUpdate) || this.HasRoot
                               || isCategorybasedIntegration;

            // Only DbUpdate receives a data stream file. Path.GetTempFileName creates it empty,
            // and the check below rejects any other outcome.
            var resultFile = mode == MainJobType.DbUpdate
                                 ? new DiskFile(Path.GetTempFileName())
                                 : null;

            if (mode == MainJobType.DbUpdate
                && (!resultFile.Exists || resultFile.Size != 0))
            {
                throw new IOException("GetTempFileName did not create a zero size file!");
            }

            string baseName = null;
            IDisposable cleanup;
            if (createTempDb)
            {
                // Fills baseName with a temporary database base name. Disposing the returned
                // object is the cleanup for that database.
                cleanup = DoublePicsEntities.CreateTempDatabaseBaseName(this.Name, ref baseName);
            }
            else
            {
                // The live collection is packaged directly. Disposing cleanup posts reloadProc to
                // the dispatcher, which runs after the disconnect further down.
                baseName = this.Owner.PatternCollection.BaseFilename;
                cleanup = Func.RunOnDispose(
                                            () => this.Owner.Dispatcher.BeginInvoke(reloadProc),
                                            false);
            }

            using (cleanup)
            using (Func.RunOnDispose(
                                     () =>
                                     {
                                         if (resultFile != null && resultFile.Exists)
                                         {
                                             resultFile.Delete();
                                         }
                                     },
                                     false))
            {
                int fileCount;
                int imageCount;
                int categoryCount;
                int categoryWithXmlIdCount;

                // Source label: the job name followed by the job's UTC timestamp in sortable form
                // with a trailing Z. It goes into the export and, for DbUpdate, into the ident
                // file.
                var sourceIdentName = this.Name
                                      + " [" + jobWriter.UtcTimeStamp.ToString("s")
                                      + "Z]";

                pcb.SetProgressText(message);

                // Zeroed because the temporary-database exports add to these through ref. The live
                // branch fills them through out.
                fileCount = 0;
                imageCount = 0;
                categoryCount = 0;
                categoryWithXmlIdCount = 0;

                // strm is null outside DbUpdate, and using accepts a null resource.
                using (var strm = resultFile?.OpenWrite(true))
                {
                    if (createTempDb)
                    {
                        if (this.DoObfuscate && mode == MainJobType.DbUpdate)
                        {
                            // Exports the selected data from the open database into the temporary
                            // database named by baseName, writes the data stream, and counts
                            // files, images and categories.
                            this.Owner.ContextAccessor.ExecuteAgainstContext(
                                                                             pcb,
                                                                             context
                                                                                 => DatabaseExport.CreateReferenceDb(
                                                                                                       context.Accessor.ConnectionData,
                                                                                                       context.DB,
                                                                                                       baseName,
                                                                                                       sourceIdentName,
                                                                                                       this.Root?.Folder,
                                                                                                       pcb,
                                                                                                       strm,
                                                                                                       out fileCount,
                                                                                                       out imageCount,
                                                                                                       out categoryCount,
                                                                                                       out categoryWithXmlIdCount),
                                                                             DispatcherPriority.Normal);
                        }
                        else
                        {
                            if (mode == MainJobType.DbUpdate)
                            {
                                throw new NotImplementedException("Exporting a folder structure for DBUPDATE is not implemented, yet!");
                            }

                            // Creates a fresh collection at the temporary base name. It records
                            // the transfer time, source database id and integration name, and
                            // copies the current pattern definitions before the data is exported
                            // into it.
                            using (var collection = PatternCollection.Create(baseName))
                            {
                                DoublePicsDb.CreateAndInitializeNewDb(
                                                                      collection,
                                                                      targetContext =>
                                                                      {
                                                                          targetContext[DbSetting.IntegrationTransferDateTime, true].AsDateTime = jobWriter.UtcTimeStamp;
                                                                          targetContext[DbSetting.SourceDbId, true].AsGuid = this.Owner.DbGuid;
                                                                          targetContext[DbSetting.IntegrationId, true].AsString = this.Name;
                                                                      });
                                collection.CopyPatternDefinitionsFrom(this.Owner.PatternCollection);
                                collection.SaveSettings();
                            }

                            using (
                                var jobCom = new JobCommunicatorFromProgressCallback(
                                                                                     pcb))
                            using (
                                var targetConn = new DoublePicsDb(
                                                                  baseName,
                                                                  false,
                                                                  null,
                                                                  true))
                            using (
                                var targetContext = targetConn.CreateContext())
                            {
                                // The target context is initialized before the export, and the
                                // export below runs while this connection stays open.
                                targetConn.InitializeContextAndBuildDictionaries(targetContext);
                                pcb.SetProgressText("copying partial data to temporary database...");
                                this.Owner.ContextAccessor.ExecuteAgainstContext(
                                                                                 pcb,
                                                                                 context =>
                                                                                 {
                                                                                     DatabaseExport.CreateReferenceDb(
                                                                                                                      context.Accessor.ConnectionData,
                                                                                                                      context.DB,
                                                                                                                      baseName,
                                                                                                                      sourceIdentName,
                                                                                                                      this.Root?.Folder,
                                                                                                                      pcb,
                                                                                                                      strm,
                                                                                                                      out fileCount,
                                                                                                                      out imageCount,
                                                                                                                      out categoryCount,
                                                                                                                      out categoryWithXmlIdCount);
                                                                                 },
                                                                                 DispatcherPriority.Normal);
                                // Puts back the caller's progress text, which the export step
                                // replaced with its own.
                                pcb.SetProgressText(message);
                            }
                        }
                    }
                    else
                    {
                        if (strm != null)
                        {
                            // The forensic dump is written only when a data stream exists, which
                            // means DbUpdate mode. In Exchange mode the counts stay zero.
                            this.Owner.DumpForensicRelevantData(
                                                                strm,
                                                                out fileCount,
                                                                out imageCount,
                                                                out categoryCount,
                                                                out categoryWithXmlIdCount);
                        }

                        if (mode == MainJobType.Exchange)
                        {
                            // Exchange marks local integration as pending and asks the server, if
                            // connected, to reset integration status for "I:*" before the database
                            // is handed over.
                            this.Owner.Configuration.IntegrationStatus.Value = IntegrationStatus.Pending;
                            this.Owner.ServerConnection?.ResetIntegrationStatus("I:*");
                        }

                        // The live database is disconnected so its files can be read and copied.
                        // The cleanup's reloadProc restores it later.
                        this.Owner.DisconnectIfConnected();
                    }
                }

                if (pcb.IsCanceled)
                {
                    // Returning here still disposes cleanup, which removes the temporary database
                    // or reloads the live one.
                    return null;
                }

                // baseName is split into folder and name prefix. For example, C:\data\Coll gives
                // folder C:\data and filter Coll, which matches Coll*.* below.
                var directoryName = Path.GetDirectoryName(baseName);

                var fileNameFilter = Path.GetFileName(baseName);

                AbstractFile idFile;

                if (mode == MainJobType.DbUpdate)
                {
                    // The ident file exists only in memory. It holds the source label as UTF-16
                    // text and is named after the database prefix plus "Source.ident".
                    idFile = new MemoryFile { Name = fileNameFilter + "Source.ident" };
                    idFile.Create();
                    using (var fileStream = idFile.OpenWrite(true))
                    using (var writer = new StreamWriter(fileStream, Encoding.Unicode))
                    {
                        writer.Write(sourceIdentName);
                    }
                }
                else
                {
                    idFile = null;
                }

                // Waits until the SQLite files under this prefix are released before they are
                // enumerated and read.
                DoublePicsEntities.WaitForSqliteDisconnected(directoryName, fileNameFilter, 10);

                // temp db files
                var files
                    = Directory.EnumerateFiles(
                                               directoryName,
                                               fileNameFilter + "*.*",
                                               SearchOption.TopDirectoryOnly)
                               .Where(fn =>
                                          idFile == null
                                          || !fn.EndsWith(idFile.Name, StringComparison.OrdinalIgnoreCase))
                               .Select(
                                       file =>
                                       (AbstractFile)new DiskFile(file))
                               .ConcatItem(idFile, true) // additional files
                               .Concat(additionalFiles)
                               .OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase)
                               .ToList();

                pcb.SetProgressText(Message.Reorganize);

                byte[] hash = null;
                if (mode == MainJobType.DbUpdate)
                {
                    // calculate hash
                    using (
                        var unionStream = new UnionStream(
                                                          files.ConcatItem(resultFile, true)
                                                               .Where(file => !file.Name.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase))
                                                               .Select(file => file.OpenRead()), true))
                    using (var sha1 = SHA1.Create())
                    {
                        hash = sha1.ComputeHash(unionStream);
                    }
                }

                using (var cts = new CancellationTokenSource())
                {
                    // Turns progress-dialog cancellation into a token cancel for CopyFilesToJob,
                    // also one that came before the handler was added.
                    // The handler is removed in finally so the callback keeps no reference to this
                    // token source.
                    EventHandler handler = (sender, args) => cts.Cancel();

                    // Counts progress callbacks, not distinct files, and is shown as "file N of
                    // total".
                    var ctr = 0;

                    try
                    {
                        pcb.Canceled += handler;
                        if (pcb.IsCanceled)
                        {
                            cts.Cancel();
                        }

                        jobWriter.CopyFilesToJob(
                                                 files,
                                                 cts.Token,
                                                 (fileName, percent) =>
                                                 pcb.SetProgress(
                                                                 percent,
                                                                 $"{Message.DetailFile.Translate()}{++ctr}{Message.DetailFileOf.Translate()}{files.Count}\r\n({fileName})"));
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (TargetInvocationException exc) when (exc.InnerException is OperationCanceledException)
                    {
                    }
                    finally
                    {
                        pcb.Canceled -= handler;
                        pcb.SetProgressText(Message.FileCleanup);
                    }
                }

                // The ident file and the data stream file are deleted whether or not the copy
                // completed.
                idFile?.Delete();
                resultFile?.Delete();

                if (pcb.IsCanceled)
                {
                    return null;
                }

                string resultMsg;
                if (mode == MainJobType.DbUpdate)
                {
                    // The result text reports the hex hash, the source label and the four record
                    // counts.
                    resultMsg = Message.DetailServerIntegrationFileCreated.Translate(
                                                                                     hash.ToHexString(),
                                                                                     sourceIdentName,
                                                                                     fileCount,
                                                                                     imageCount,
                                                                                     categoryCount,
                                                                                     categoryWithXmlIdCount);
                }
                else if (mode == MainJobType.Exchange)
                { 
                    // Exchange returns the full path of the written job.
                    resultMsg = jobWriter.BuildFullPathFileName();
                }
                else
                {
                    // No result is defined for other modes, so they throw after the files have
                    // already been copied.
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
                }
                return resultMsg;
            }
        }
    }
}
