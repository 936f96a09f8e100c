/*
 * Tracks the export jobs sent to the server and derives import counts and an overall status from
 * them for binding. Each item's ImportAvailableChanged event re-raises the HasExports,
 * ImportStatus and ImportableCount notifications, so handlers are attached in the constructor and
 * in Add and detached in Clear. Dispose posts Clear to the app state's synchronization context and
 * then drops the app state, so a second Dispose returns at once. BuildMailDictionary is a static
 * helper that scans the pickup folders of jobs that are still pending and hands back open mail
 * streams keyed by job file name.
 */
using Alphaleonis.Win32.Filesystem;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.WPF.Controls;
using JetBrains.Annotations;
using MailBee.Mime;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Input;

namespace SolriNix.DoublePics.AppState
{
    public sealed class ServerExportsCollection : PureNotifyPropertyChangedBase, IDisposable
    {
        public enum Status
        {
            WaitingForResults = 0,
            ImportableResultsAvailable,
            AllImported,
        }
        /// <summary>
        /// The mutable backing list; it is exposed only through the read-only view, so outside code
        /// can observe changes but cannot add or remove items.
        /// </summary>
        private readonly ObservableCollection<ServerExportInfo> items;
        private readonly ReadOnlyObservableCollection<ServerExportInfo> view;
        private AppState appState;

        internal ServerExportsCollection(AppState appState, [CanBeNull] ICollection<ServerExportInfo> serverExportInfos)
        {
            this.appState = appState;
            this.items = serverExportInfos == null
                ? new ObservableCollection<ServerExportInfo>()
                : new ObservableCollection<ServerExportInfo>(serverExportInfos);
            view = new ReadOnlyObservableCollection<ServerExportInfo>(items);
            foreach (var item in items)
            {
                item.ImportAvailableChanged += OnImportAvailableChanged;
            }
        }

        /// <summary>
        /// Each read creates a new command, and that command passes the live list to the app state
        /// rather than a copy.
        /// </summary>
        public ICommand RefreshAllItemsCommand => new DirectCommand(() => appState.RefreshServerExportItems(items));

        public ReadOnlyObservableCollection<ServerExportInfo> Items => view;

        public bool HasExports => items.Count > 0;

        public int ImportedCount => items.Count(sei => sei.IsImported);

        /// <summary>
        /// An item counts only while a result is available and not yet imported, so imported items
        /// drop out even if a result is still available.
        /// </summary>
        public int ImportableCount => items.Count(sei => sei.ImportAvailable && !sei.IsImported);

        public Status ImportStatus
        {
            get
            {
                // AllImported is tested first, and All is true on an empty list, so an empty
                // collection reports AllImported rather than WaitingForResults. Example: three
                // items, one imported and one available but not imported, give
                // ImportableResultsAvailable.
                if (items.All(sei => sei.IsImported)) return Status.AllImported;
                return ImportableCount > 0
                    ? Status.ImportableResultsAvailable
                    : Status.WaitingForResults;
            }
        }

        public void Dispose()
        {
            if (appState == null) return;
            // Post returns at once, so the items are unsubscribed and removed later on the
            // context's thread, not before Dispose returns.
            appState.SynchronizationContext.Post(Clear, null);
            appState = null;
        }

        [NotNull]
        internal static Dictionary<string, KeyValuePair<FileInfo, System.IO.FileStream>> BuildMailDictionary(
            [NotNull] IEnumerable<ServerExportInfo> items)
        {
            // Only items whose CheckImportAvailable returns false contribute. The one-element
            // array lets a null or empty ExportFile be filtered in the query. Directories are
            // de-duplicated ignoring case, so two jobs in one folder are scanned once.
            var jobDirs =
                (from sei in items
                 where !sei.CheckImportAvailable()
                 from exportFile in new[] { sei.Export.ExportFile }
                 where !string.IsNullOrEmpty(exportFile)
                 select Path.GetDirectoryName(exportFile)).Distinct(StringComparer.OrdinalIgnoreCase);
            // A job folder qualifies only if it contains a .manifest file and a MailPickup
            // subfolder. Its .eml files are then enumerated lazily while the loop runs.
            var allfiles =
                from jobDir in jobDirs
                where File.Exists(Path.Combine(jobDir, ".manifest"))
                select new DirectoryInfo(Path.Combine(jobDir, "MailPickup")) into pickupDir
                where pickupDir.Exists
                from file in pickupDir.EnumerateFiles("*.eml")
                select file;
            var md = new Dictionary<string, KeyValuePair<FileInfo, System.IO.FileStream>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var file in allfiles)
                {
                    // The stream stays open and passes to the dictionary on success. On every
                    // other path, including the continue below, the finally block disposes it,
                    // because success is still false.
                    var fs = file.OpenRead();
                    var success = false;
                    try
                    {
                        using (var mail = new MailMessage())
                        {
                            // Only the headers are parsed, which is enough to read the job
                            // identifiers.
                            mail.Parser.ParseHeaderOnly = true;
                            mail.LoadMessage(fs);
                            var jobIdent = mail.Headers["X-DoublePics-JobIdent"];
                            if (string.IsNullOrEmpty(jobIdent)) continue; // not a DP result mail
                            // A mail without a source machine header is treated as coming from
                            // this machine.
                            var jobSrcMachine = mail.Headers["X-DoublePics-JobSourceMachine"] ?? Environment.MachineName;
                            {
                                var key = NewServerExport.BuildSearchJobFileName(jobIdent, jobSrcMachine);
                                // Add throws on a duplicate key. The finally block then closes
                                // this stream, and the catch block closes every stream already
                                // stored.
                                md.Add(key, new KeyValuePair<FileInfo, System.IO.FileStream>(file, fs));
                            }
                            success = true;
                        }
                    }
                    finally
                    {
                        if(!success) fs.Dispose();
                    }
                }
            }
            catch
            {
                // Any failure closes all streams collected so far before rethrowing. The caller
                // therefore gets either a complete dictionary whose open streams it must dispose,
                // or no open streams at all.
                foreach (var kvp in md.Values)
                {
                    kvp.Value?.Dispose();
                }
                throw;
            }
            return md;
        }

        [NotNull]
        internal ServerExportInfo Add([NotNull] StoreModel.ServerExport export)
        {
            var se = new ServerExportInfo(export, appState);
            items.InsertSortedDescending(se, x => x.Export.ExportID);
            appState.AddServerExport(se);
            // Notifications are raised before the handler is attached, and ImportedCount is never
            // part of them.
            NotifyStatusChanged();
            se.ImportAvailableChanged += OnImportAvailableChanged;
            return se;
        }

        private void OnImportAvailableChanged(object sender, EventArgs e)
        {
            NotifyStatusChanged();
        }

        private void NotifyStatusChanged()
        {
            this.OnPropertyChanged(sec => sec.HasExports);
            this.OnPropertyChanged(sec => sec.ImportStatus);
            this.OnPropertyChanged(sec => sec.ImportableCount);
        }

        /// <summary>
        /// The unused parameter exists only to fit the callback signature that Post requires.
        /// </summary>
        private void Clear(object dummy)
        {
            foreach (var item in items)
            {
                item.ImportAvailableChanged -= OnImportAvailableChanged;
            }
            items.Clear();
            NotifyStatusChanged();
        }
    }
}
