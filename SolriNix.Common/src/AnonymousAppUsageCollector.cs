/*
 * Records anonymous usage events and uploads them in batches. Track stamps each event with the
 * process-wide session ID, a running number, UTC time, the event's qualified enum name, a data
 * version and a text value, then adds it to a bounded in-memory queue. One background thread
 * drains that queue and writes each item to its own .log file in a per-user local data folder.
 * Once more than 31 item files exist, the thread packs them into a BSON collection file and
 * uploads it together with any leftover collection files. Initialize must run once before any
 * tracking: it loads or creates the persistent installation ID, hooks unhandled-exception and
 * process-exit events, and starts the thread.
 */
namespace SolriNix.Common
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Threading;
    using SolriNix.Public.Basics;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Bson;
    using NLog;

    [System.CLSCompliant(false)]
    public class AnonymousAppUsageCollector
    {
        /// <summary>
        /// Random per process; GetNonZeroBytes makes every byte nonzero, so the value is never 0.
        /// </summary>
        internal static readonly uint SessionId;

        private const string DefaultUploadAddress = "https://customercare.example/api/usagetrack";
        private const string ItemExtension = ".log";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Bounded at 512 pending items: Add blocks callers when the background thread falls that
        /// far behind, and it throws InvalidOperationException once CompleteAdding has run at
        /// process exit.
        /// </summary>
        private static readonly BlockingCollection<UsageTrackLogItem> queue = new BlockingCollection<UsageTrackLogItem>(512);

        /// <summary>
        /// Set once by Initialize; it stays null when construction failed, and then every Track
        /// call only logs an error.
        /// </summary>
        private static AnonymousAppUsageCollector singleton;
        private static Thread queueProcessor;
        /// <summary>
        /// Incremented atomically for each tracked item, so the first item of a session gets 1.
        /// </summary>
        private static int runningNumber;//=0
        /// <summary>
        /// Set by the process-exit handler; from then on DoTrack only writes item files and never
        /// starts a bulk send.
        /// </summary>
        private static bool appExitDetected;//=false

        private readonly Func<bool> activationCheck;
        private readonly string suiteName;
        private readonly string uploadAddress;
        private readonly string appName;
        private readonly DirectoryInfo logDir;
        private readonly Guid personalId;

        /// <summary>
        /// Becomes true after the first collection file is saved, so environment details are packed
        /// into only the first collection of a process.
        /// </summary>
        private bool environmentDetailsTransmitted;//=false

        static AnonymousAppUsageCollector()
        {
            var ba = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetNonZeroBytes(ba);
            }
            SessionId = BitConverter.ToUInt32(ba, 0 /*startIndex*/);
        }

        /// <exception cref="UnauthorizedAccessException"/>
        /// <exception cref="IOException"/>
        private AnonymousAppUsageCollector(Func<bool> activationCheck, string appName, string suiteName,
                                           string compayName, string uploadAddress)
        {
            this.activationCheck = activationCheck;
            this.appName = appName;
            this.suiteName = suiteName;

            // When NullIfEmpty yields null, the built-in default address is used instead.
            this.uploadAddress = uploadAddress.NullIfEmpty(trimWhitespace: true) ?? DefaultUploadAddress;
            logger.Debug("appusage-uploadaddress is: {0}", this.uploadAddress);

            var specFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // A null suiteName becomes an empty string, which Path.Combine skips, so that folder
            // level simply disappears.
            string logPath = Path.Combine(specFolder, compayName, suiteName ?? string.Empty, appName, "UsageStatistics");
            logDir = new DirectoryInfo(logPath);
            // Create does nothing if the folder already exists.
            logDir.Create();

            bool createdNew;
            // OpenOrCreate with read sharing; brief contention from another instance is absorbed
            // by the retrying open.
            using (var fs = OpenFileStreamWithRetry(new FileInfo(Path.Combine(logDir.FullName, "PersonalID.guid"))))
            {
                // An empty file means no ID has been stored yet, so a new GUID is generated and
                // persisted; later runs read the same 16 bytes back.
                if (fs.Length == 0)
                {
                    using (var bw = new BinaryWriter(fs))
                    {
                        personalId = Guid.NewGuid();
                        bw.Write(personalId.ToByteArray());
                        createdNew = true;
                    }
                }
                else
                {
                    using (var br = new BinaryReader(fs))
                    {
                        // If the file holds fewer than 16 bytes, the Guid constructor throws,
                        // Initialize catches it and tracking stays disabled.
                        var buffer = br.ReadBytes(16);
                        personalId = new Guid(buffer);
                        createdNew = false;
                    }
                }
            }
            logger.Debug("PersonalId (createdNew: {0}) is: {1}", createdNew, personalId);
        }

        public static void Initialize(IVersionHolderWithAppName versionHolder,
                                      Func<bool> activationCheck,
                                      string customUploadAddress = null)
        {
            Initialize(activationCheck, versionHolder.SuiteName, versionHolder.AppName,
                       versionHolder.DeploymentState, versionHolder.Version, customUploadAddress);
        }

        public static void Initialize(Func<bool> activationCheck,
                                      string suiteName, string appName, string deploymentState, Version version,
                                      string customUploadAddress = null)
        {
            // Only a successful call sets singleton, so after a failed first call Initialize may
            // be called again.
            if (singleton != null)
                throw new InvalidOperationException("Already initialized!");

            try
            {
                // Any constructor failure is logged and swallowed; no handlers or thread are set
                // up, and tracking stays off for the process.
                singleton = new AnonymousAppUsageCollector(activationCheck, appName, suiteName, "SolriNix", customUploadAddress);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "AnonymousAppUsageCollector.Initialization failed!");
                singleton = null;
                return;
            }

            //report AAUC-initialize. Change DataVersion only if semantic of initialize-coding change.
            // DataVersion == 2: don't send Environment as a separate message, instead send them packed automatically
            // together with the first collection block.
            Track(Internal.INITIALIZE, dataVersion: 2, data: version + " [" + deploymentState + "]");

            var appDomain = AppDomain.CurrentDomain;

            //report uncatched exceptions
            appDomain.UnhandledException += (sender, args) =>
            {
                // Only the exception's type name is recorded, never its message or stack.
                Track(Internal.UnhandledException, dataVersion: 1, data: args.ExceptionObject == null ? "!NULL!" : args.ExceptionObject.GetType().FullName);
            };

            appDomain.ProcessExit += (sender, args) =>
            {
                try
                {
                    // Set before the exit item is queued, so DoTrack does not start a long upload
                    // while the process is shutting down.
                    appExitDetected = true;
                    Track(Internal.Exit, dataVersion: 1, formattableValue: Environment.ExitCode);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Failure on tracking Exit");
                }
                finally
                {
                    // CompleteAdding lets GetConsumingEnumerable finish after the remaining items
                    // are drained, so ProcessQueue returns and Join can succeed.
                    queue.CompleteAdding();
                    // Waits up to 15000 ms for pending items to reach disk.
                    if (!queueProcessor.Join(15000)) logger.Warn("queueProcessor.Join(5000) no success.");
                }
            };

            // As a background thread it does not keep the process alive. It starts last, so items
            // tracked earlier, including INITIALIZE, wait in the queue until it runs.
            queueProcessor = new Thread(ProcessQueue) {
                IsBackground = true,
                Name = singleton.GetType().Name,
                Priority = ThreadPriority.BelowNormal /*interference with UI-Updates*/ };
            queueProcessor.Start();
        }


        public static void Track<TEnum>(TEnum verb, int dataVersion, IConvertible formattableValue)
            where TEnum : struct, IFormattable, IComparable, IConvertible
        {
            // A null value becomes an empty string; other values use invariant culture, so an exit
            // code of 0 is stored as "0".
            Track(verb, dataVersion, formattableValue == null ? string.Empty : formattableValue.ToString(CultureInfo.InvariantCulture));
        }

        [JetBrains.Annotations.StringFormatMethod("format")]
        public static void Track<TEnum>(TEnum verb, int dataVersion, string format, params object[] args)
            where TEnum : struct, IFormattable, IComparable, IConvertible
        {
            // Formatting uses invariant culture, so numbers and dates look the same on every
            // machine.
            Track(verb, dataVersion, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        public static void Track<TEnum>(TEnum verb, int dataVersion, string data)
            where TEnum : struct, IFormattable, IComparable, IConvertible
        {
            if (singleton == null)
            {
                logger.Error("cannot track '{0}'[v{1}] because uninitialized: {2}", verb, dataVersion, data);
                return;
            }

            //routine ActivationCheck as last thing to make tracking efficient in cae of dynamic setup.
            bool active = singleton.activationCheck();
            // The activation check runs for every event, so switching it off takes effect
            // immediately; inactive events are only debug-logged.
            logger.Debug("{0} '{1}'[v{2}]: {3}", active ? "track" : "untracked", verb, dataVersion, data);
            if (!active)
                return;

            // The verb is stored as "EnumType.Value". The running number orders events inside a
            // session, and SessionId tells sessions apart.
            var item = new UsageTrackLogItem(
                SessionId, Interlocked.Increment(ref runningNumber), DateTime.UtcNow,
                GetFullEnumValueName(verb), dataVersion, data);

            queue.Add(item);
        }

        public static void TrackStartup(string[] args)
        {
            // Only the argument count is recorded, never the arguments themselves; null args count
            // as 0.
            Track(Internal.Startup, dataVersion: 1, formattableValue: args == null ? 0 : args.Length);
        }

        public static void TrackFeatureUse<TEnum>(TEnum featureName)
            where TEnum : struct, IFormattable, IComparable, IConvertible
        {
            // The feature is sent as data under the FEATURE verb; for example, a value Save of an
            // enum named Feature yields "Feature.Save".
            Track(Internal.FEATURE, dataVersion: 1, data: GetFullEnumValueName(featureName));
        }

        internal static void TrackInternalFeature(DortarenCommonFeature feature)
        {
            TrackFeatureUse(feature);
        }

        private static string GetFullEnumValueName<TEnum>(TEnum value) where TEnum : struct, IFormattable, IComparable, IConvertible
        {
            // Uses the enum's short type name without its namespace, followed by the value's
            // ToString.
            return typeof(TEnum).Name + "." + value;
        }

        private static void ProcessQueue()
        {
            // Blocks while the queue is empty and ends only after CompleteAdding once all items
            // are drained. Each item's failure is only logged, so the thread keeps running.
            foreach (var tli in queue.GetConsumingEnumerable())
            {
                try
                {
                    // Never null here, because the thread is started only after the singleton was
                    // created.
                    singleton.DoTrack(tli);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "DoTrack-Task failed");
                }
            }
        }

        private static FileStream OpenFileStreamWithRetry(FileInfo fi)
        {
            // Up to 10 attempts with 50 ms pauses, about 450 ms of waiting in total; the last
            // exception is rethrown.
            const int BACKOFF = 50, RETRIES = 10;
            int retry = 0;
            while (true)
            {
                try
                {
                    return fi.Open(FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                }
                catch (Exception ex)
                {
                    retry++;
                    logger.Warn("OpenFileStreamWithRetry #{0} on '{1}' failed [{2}]: {3}",
                                retry, fi, ex.GetType().Name, ex.Message);
                    if (retry < RETRIES)
                        Thread.Sleep(BACKOFF);
                    else throw;
                }
            }
        }

        /// <summary>Tries to open file for probably exclusive read and delete access.</summary>
        /// <returns>stream or null</returns>
        private static FileStream TryOpenWithDeletionRight(FileInfo fi)
        {
            try
            {
                // Fails while another handle holds write access without sharing it, such as
                // DoTrack's stream during writing, so half-written files are skipped. Sharing
                // Delete lets the caller delete the file while it is held open.
                return fi.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.Read | FileShare.Delete);
            }
            catch
            {
                // Any failure, whether a lock, a missing file or missing rights, yields null and
                // the caller skips the file.
                return null;
            }
        }

        private void DoTrack(UsageTrackLogItem tli)
        {
            // Random names mean concurrent writers never collide with each other or with
            // CreateNew.
            var itemPath = Path.Combine(logDir.FullName, Guid.NewGuid().ToString("n") + ItemExtension);
            using (var fs = new FileStream(itemPath, FileMode.CreateNew, FileAccess.Write, FileShare.Delete))
            {
                try
                {
                    tli.WriteToStream(fs);
                }
                catch
                {
                    // A failed write leaves no partial item file behind.
                    File.Delete(itemPath);
                    throw;
                }
            }

            //avoid lock accumulation if process is exiting.
            if (appExitDetected)
                return;

            // Locking logDir keeps one sender at a time inside this process; a thread that finds
            // it busy skips sending, because the holder's loop recounts the files.
            if (!Monitor.TryEnter(logDir))
                //another internal process is sending stuff. That process can/should handle our data.
                return;

            try
            {
                int count;
                do
                {
                    // Sending repeats while more than 31 item files exist. For example, 40 files
                    // trigger one batch; the loop stops when 31 or fewer remain or SendBulkBlock
                    // returns 0.
                    count = logDir.EnumerateFiles("*.log").Count();
                } while (count > 31 && SendBulkBlock(count) > 0);
            }
            finally
            {
                Monitor.Exit(logDir);
            }
        }

        /// <summary>
        /// Opens every matching file it can lock and deletes empty ones; files it cannot open are
        /// skipped. The caller must dispose the returned object to close all streams, and on an
        /// exception they are closed before rethrowing.
        /// </summary>
        private IDisposable GatherAndLockFiles<T>(string filter, int expectedCount, Func<FileStream, T> loader,
                                                  out List<Tuple<FileInfo, FileStream, T>> result)
        {
            // The extra 8 slots allow for files created after the caller counted them.
            var streams = new List<Tuple<FileInfo, FileStream, T>>(expectedCount + 8);
            var toDispose = DisposableHelpers.RunOnDispose(() => {
                foreach (var t in streams) t.Item2.Dispose();
                streams.Clear();
            }, false);
            try
            {
                foreach (var fi in logDir.EnumerateFiles(filter))
                {
                    var fs = TryOpenWithDeletionRight(fi);
                    if (fs == null) //can't lock
                        continue;

                    if (fs.Length == 0) //file empty
                    {
                        logger.Warn("deleting file '{0}' with zero size.", fi);
                        fs.Dispose();
                        fi.Delete();
                        continue;
                    }
                    // The loader may return null for unreadable content; such tuples are still
                    // kept, so the file gets deleted with the rest.
                    var item = loader(fs);
                    streams.Add(Tuple.Create(fi, fs, item));
                }
            }
            catch
            {
                toDispose.Dispose();
                throw;
            }
            result = streams;
            return toDispose;
        }

        private bool TransmitCollection(FileStream input, bool doDelete = true)
        {
            try
            {
                // Rewinds, because the stream was either just written or freshly opened by another
                // routine.
                input.Position = 0;
                using (var wc = new WebClient())
                {
                    // .collX files hold BSON; any other collection file is sent as JSON.
                    var mime = input.Name.EndsWith(".collX", StringComparison.OrdinalIgnoreCase)
                                   ? "application/bson"
                                   : "application/json";
                    wc.Headers[HttpRequestHeader.Accept] = mime;
                    wc.Headers[HttpRequestHeader.ContentType] = mime;
                    // OpenWrite sends the body as a POST; the request completes when the stream is
                    // disposed, and server or network errors surface there and are caught below.
                    using (var reqStream = wc.OpenWrite(uploadAddress))
                    {
                        input.CopyTo(reqStream);
                    }
                    // The file is deleted only after a successful upload; this works while it is
                    // open because every stream passed in shares Delete.
                    if (doDelete)
                        File.Delete(input.Name);
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Transmit failed: " + ex.Message);
                // On failure the collection file stays on disk for a later round.
                return false;
            }
        }

        private FileStream SaveCollectionToFile(AppUsageCollection collection)
        {
            var js = new JsonSerializer();
            FileStream fs;
            int retries = 0;
            do
            {
                // The name comes from the current UTC time, so a name clash makes CreateNew throw;
                // the retry after 10 ms gets a new timestamp, for up to 5 attempts.
                var path = Path.Combine(logDir.FullName, FileSystemTools.ToFilesystemSafeString(DateTime.UtcNow, secondFractionDecimals: 3) + ".collX");
                try
                {
                    fs = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Delete);
                }
                catch (Exception ex)
                {
                    retries++;
                    logger.Warn(ex, "Fail #{0} with file '{1}': {2}", retries, path, ex.Message);
                    Thread.Sleep(10);
                    fs = null;
                }
            } while (fs == null && retries < 5);

            if (fs == null) throw new NullReferenceException("Could not save collection within 5 retries.");

            try
            {
                // CloseOutput is false, so fs stays open and is handed to the caller, who must
                // dispose it.
                using (var bw = new BsonWriter(fs) {CloseOutput = false})
                {
                    js.Serialize(bw, collection);
                }
                return fs;
            }
            catch
            {
                fs.Dispose();
                throw;
            }
        }

        private int SendBulkBlock(int expected)
        {
            List<Tuple<FileInfo, FileStream, UsageTrackLogItem>> consumables;

            using (GatherAndLockFiles("*.log", expected, UsageTrackLogItem.TryCreate, out consumables))
            {
                try
                {
                    // Returns 0 when no gathered file held a readable item, which ends DoTrack's
                    // loop.
                    if (consumables.Count(t => t.Item3 != null) == 0)
                        return 0;

                    // Unreadable items are dropped; environment details are added only while none
                    // have been sent in this process.
                    var collection = AppUsageCollection.CreateFromTrackLogItems(
                        consumables.Select(t => t.Item3).NonNull(),
                        this.personalId, this.suiteName, this.appName, !environmentDetailsTransmitted);

                    using (var fs = SaveCollectionToFile(collection))
                    {
                        // Once the collection is on disk, all gathered item files, readable or
                        // not, are deleted before the upload, so no item can end up in two
                        // collections.
                        environmentDetailsTransmitted = true;
                        foreach (var t in consumables)
                            t.Item1.Delete();

                        // A failed upload still returns a nonzero count, so DoTrack recounts; the
                        // item files are gone, which shrinks the count.
                        if (!TransmitCollection(fs))
                            return consumables.Count;
                    }

                    List<Tuple<FileInfo, FileStream, string>> moreConsumables;
                    // Leftover collections from earlier failed uploads are retried; the loop stops
                    // at the first failure and leaves the rest for later.
                    using (singleton.GatherAndLockFiles("*.coll*", expectedCount: 10, loader: fs => fs.Name,
                                                        result: out moreConsumables))
                    {
                        foreach (var t in moreConsumables)
                        {
                            if (!TransmitCollection(t.Item2))
                                break;
                        }
                    }
                    return consumables.Count;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "SendBulkBlock failed: {0}", ex.Message);
                    // Returning 0 on any error ends DoTrack's sending loop for this round.
                    return 0;
                }
            }
        }

        #region public debug methods

        /// <summary>
        /// A debug aid that lazily reads pending item files with the retrying open and skips
        /// unreadable ones.
        /// </summary>
        public static IEnumerable<UsageTrackLogItem> EnumeratePendingItems()
        {
            if (singleton == null)
                yield break;

            foreach (var fi in singleton.logDir.EnumerateFiles("*.log"))
            {
                var fs = OpenFileStreamWithRetry(fi);
                using (fs)
                {
                    var item = UsageTrackLogItem.TryCreate(fs);
                    if (item != null)
                    {
                        yield return item;
                    }
                }
            }
        }

        /// <summary>
        /// The collection files stay locked until the enumeration ends or the enumerator is
        /// disposed.
        /// </summary>
        public static IEnumerable<AppUsageCollection> EnumerateCollections()
        {
            if (singleton == null)
                yield break;

            List<Tuple<FileInfo, FileStream, AppUsageCollection>> collections;

            using (singleton.GatherAndLockFiles("*.coll*", 10, AppUsageCollection.CreateFromStream, out collections))
            {
                foreach (var tuple in collections)
                {
                    yield return tuple.Item3;
                }
            }
        }

        #endregion

        /// <summary>
        /// The type name becomes the verb prefix, such as "Internal.Startup", so renaming the enum
        /// or its members changes the data sent.
        /// </summary>
        private enum Internal
        {
            INITIALIZE,
            Startup,
            Exit,
            UnhandledException,
            FEATURE
        }
    }
}
