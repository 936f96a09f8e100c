/*
 * Shows one hash of a file and loads its details once, on first access of any data property: a
 * queued database job builds a HashInfo, and when that task ends all bound properties are
 * announced as changed. The job reaches the worker and the worker reaches this object only through
 * weak references, so a pending load never keeps the view alive. A dropped instance cancels its
 * queued job from the finalizer. The second constructor has no file info and wraps an already
 * known hash, so nothing is ever loaded for it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools;
using SolriNix.EF.Tools46;
using SolriNix.VirtualFileSystem;
using LinqKit;
using FileStatistics = SolriNix.DoublePics.LogicalModel.FileStatistics;

namespace SolriNix.DoublePics.AppState
{
  public class FileHashInfo : PureNotifyPropertyChangedBase
  {
    /// <summary>
    /// A bitmask of 0 means no hash kind, shown as "-". HasDupe needs every bit of the bitmask set
    /// in HashDupes; with FileStats null the lifted comparison gives null==bitmask, which is false.
    /// </summary>
    public FileHashInfo(long bitmask, FileInformation fileInfo)
    {
      this.bitmask = bitmask;
      this.fileInfo = fileInfo;
      Acronym = bitmask==0 ? "-" : fileInfo.AppState.HashNames[bitmask];
      HasDupe = bitmask!=0 && (fileInfo.FileStats?.HashDupes&bitmask)==bitmask;
    }

    /// <summary>
    /// With fileInfo left null, EnsureLoaderTaskStarted returns at once and the finished task
    /// carries only the hash, so Hash is returned unsplit and the collection properties stay null.
    /// </summary>
    public FileHashInfo(string acronym, byte[] hash, bool hasDupe)
    {
      Acronym = acronym;
      HasDupe = hasDupe;
      hashLoaderTask = Task.FromResult(new HashInfo(hash));
    }

    /// <summary>
    /// A dropped instance cancels its database job only if the job is still waiting in the queue.
    /// </summary>
    ~FileHashInfo()
    {
      hashLoaderCAWI?.CancelIfPendingInQueue();
    }

    public string Acronym { get; }
    public bool   HasDupe { get; }

    public string Hash
    {
      get
      {
        // Each check below is ordered so that a missing, failed or running load is reported before
        // Result is read.
        EnsureLoaderTaskStarted();
        if (hashLoaderTask == null)
          return "not hashed";
        if (hashLoaderTask.IsFaulted)
          return hashLoaderTask.Exception.GetBaseException().Message;
        if (!hashLoaderTask.IsCompleted)
          return "... loading ...";
        byte[] rawHash = hashLoaderTask.Result.Hash;
        if (rawHash == null)
          return "load failed";
        string hash = DoublePics.StoreModel.Hash.BytesToString(rawHash);
        if (fileInfo == null)
          return hash;
        int lines = 1;
        int charsPerLine;
        // Finds the fewest lines that split the hash evenly with at most 32 characters each; a
        // 66-character hash tries 2 lines (33, too long), then 3 lines of 22. One character per
        // line always divides evenly, so the loop ends.
        while ((charsPerLine = hash.Length/lines) > 32 || hash.Length%lines > 0)
          lines++;
        if (lines == 1)
          return hash;
        // Three extra characters per line cover the hyphen and the two-character line break.
        StringBuilder sb = new StringBuilder((charsPerLine + 3)*lines);
        for (int i = 1; i <= lines; i++)
        {
          sb.Append(hash.Substring((i - 1)*charsPerLine, charsPerLine));
          if (i < lines)
            sb.AppendLine("-");
        }
        return sb.ToString();
      }
    }

    public bool FileDeletedFlag
    {
      get
      {
        EnsureLoaderTaskStarted();
        // Reads false until the load has finished.
        return hashLoaderTask?.Status==TaskStatus.RanToCompletion && hashLoaderTask.Result.FileDeleted;
      }
    }

    public ICollection<HashSet> HashSets
    {
      get
      {
        EnsureLoaderTaskStarted();
        return (hashLoaderTask?.Status==TaskStatus.RanToCompletion) ? hashLoaderTask.Result.HashSets : null;
      }
    }

    /// <summary>
    /// Other files that share the hash, grouped by their folder; Files sorts by name on every
    /// enumeration.
    /// </summary>
    public class FolderWithOtherFiles
    {
      private readonly IEnumerable<File> files;

      internal FolderWithOtherFiles(Folder folder, bool isSameFolder, IEnumerable<File> files)
      {
        Path = MediaManager.ToVfs(folder);
        IsSameFolder = isSameFolder;
        this.files = files;
      }

      public bool          IsSameFolder { get; }
      public IVfsFolder    Path         { get; }
      public IEnumerable<File> Files => files.OrderBy(f => f.Name);
    }

    public ICollection<FolderWithOtherFiles> OtherFiles
    {
      get
      {
        EnsureLoaderTaskStarted();
        return (hashLoaderTask?.Status==TaskStatus.RanToCompletion) ? hashLoaderTask.Result.OtherFiles : null;
      }
    }

    public int? HashParentsCount
    {
      get
      {
        EnsureLoaderTaskStarted();
        return (hashLoaderTask?.Status==TaskStatus.RanToCompletion) ? hashLoaderTask.Result.Parents : (int?) null;
      }
    }

    public int? HashChildrenCount
    {
      get
      {
        EnsureLoaderTaskStarted();
        return (hashLoaderTask?.Status==TaskStatus.RanToCompletion) ? hashLoaderTask.Result.Children : (int?) null;
      }
    }

    public HashHistoryState? HistoryState
    {
      get
      {
        EnsureLoaderTaskStarted();
        if (hashLoaderTask?.Status != TaskStatus.RanToCompletion)
          return null;
        HashInfo hashInfo = hashLoaderTask.Result;
        return FileStatistics.CalcHashHistoryState(hashInfo.Parents>0, hashInfo.Children>0);
      }
    }

    /// <summary>
    /// Reading this starts the load, like the public properties.
    /// </summary>
    internal Task<HashInfo> HashLoaderTask
    {
      get
      {
        EnsureLoaderTaskStarted();
        return hashLoaderTask;
      }
    }

    private readonly long               bitmask;
    private readonly FileInformation    fileInfo;

    /// <summary>
    /// null = hash still not started to load, else task created
    /// </summary>
    private Task<HashInfo>            hashLoaderTask;
    /// <summary>
    /// Handle to the queued job, kept so the finalizer can cancel it.
    /// </summary>
    private ContextAccessorWorkItem   hashLoaderCAWI;
    /// <summary>
    /// The only strong reference to the worker: the queued delegate holds it weakly, and
    /// WorkingMethod clears this field once it runs.
    /// </summary>
    private HashLoaderWorker          worker;

    /// <summary>
    /// Cached property descriptors used to raise change notifications after loading.
    /// </summary>
    private static readonly PropCache<FileHashInfo, string>                 HashProp               = Prop<FileHashInfo, string>(() => f => f.Hash);
    private static readonly PropCache<FileHashInfo>                         FileDeletedProp        = Prop<FileHashInfo, bool>(() => f => f.FileDeletedFlag);
    private static readonly PropCache<FileHashInfo>                         HashSetsProp           = Prop<FileHashInfo, ICollection<HashSet>>(() => f => f.HashSets);
    private static readonly PropCache<FileHashInfo>                         OtherFilesProp         = Prop<FileHashInfo, ICollection<FolderWithOtherFiles>>(() => f => f.OtherFiles);
    private static readonly PropCache<FileHashInfo>                         HashParentsCountProp   = Prop<FileHashInfo, int?>(() => f => f.HashParentsCount);
    private static readonly PropCache<FileHashInfo>                         HashChildrenCountProp  = Prop<FileHashInfo, int?>(() => f => f.HashChildrenCount);
    private static readonly PropCache<FileHashInfo>                         HistoryStateProp       = Prop<FileHashInfo, HashHistoryState?>(() => f => f.HistoryState);

    private static HashSet HashSetSelector(DoublePicsEntities context, HashSetEntry hse)
    {
      // Makes sure the entry's Hash reference is loaded before its HashSet is handed on.
      context.Entry(hse).Reference(x => x.Hash).LoadIfNotLoaded();
      return hse.HashSet;
    }

    private void EnsureLoaderTaskStarted()
    {
      AppState appState;
      // The lock allows only one caller to create the task; every later or concurrent call sees it
      // set and returns.
      lock (this)
      {
        if (hashLoaderTask != null || fileInfo == null)
          return;
        appState = fileInfo.AppState;
        worker = new HashLoaderWorker(this);
        WeakReference<HashLoaderWorker> workerReference = new WeakReference<HashLoaderWorker>(worker);
        // If the worker has been collected before the job runs, the delegate returns null instead
        // of querying.
        hashLoaderTask = appState.ContextAccessor.ExecuteAgainstContextAsync(DbMessage.HashLoaded.Translate2FS(Acronym, fileInfo.NormalizedName),
          context => workerReference.TryGetTarget(out HashLoaderWorker w) ? w.WorkingMethod(context.DB) : null,
          true, out hashLoaderCAWI, DispatcherPriority.Normal);
      }
      // Only the call that created the task reaches this point, so the continuation is attached
      // once; it runs on the app's synchronized scheduler, whether the task finished or failed.
      hashLoaderTask.ContinueWith(task =>
      {
        this.OnPropertyChanged(HashProp);
        this.OnPropertyChanged(FileDeletedProp);
        this.OnPropertyChanged(HashSetsProp);
        this.OnPropertyChanged(OtherFilesProp);
        this.OnPropertyChanged(HashParentsCountProp);
        this.OnPropertyChanged(HashChildrenCountProp);
        this.OnPropertyChanged(HistoryStateProp);
      }, appState.SynchronizedTaskScheduler);
    }

    /// <summary>
    /// The one-argument form holds only the hash; a null hash means the file has no hash of this
    /// kind, which Hash shows as "load failed".
    /// </summary>
    internal sealed class HashInfo
    {
      public HashInfo(byte[] hash)
      {
        Hash = hash;
      }
      public HashInfo(byte[] hash, List<HashSet> hashSets, List<FolderWithOtherFiles> otherFiles, int parents, int children, bool fileDeleted) : this(hash)
      {
        HashSets      = hashSets;
        OtherFiles    = otherFiles;
        Parents       = parents;
        Children      = children;
        FileDeleted   = fileDeleted;
      }
      public byte[]                         Hash        { get; }
      public List<HashSet>                  HashSets    { get; }
      public List<FolderWithOtherFiles>     OtherFiles  { get; }
      public int                            Parents     { get; }
      public int                            Children    { get; }
      public bool                           FileDeleted { get; }
    }

    private sealed class HashLoaderWorker
    {
      private readonly WeakReference<FileHashInfo> owner;
      public HashLoaderWorker(FileHashInfo owner)
      {
        this.owner = new WeakReference<FileHashInfo>(owner);
      }
      public HashInfo WorkingMethod(DoublePics.StoreModel.DoublePicsEntities context)
      {
        // Returns null when the owning view has already been collected.
        if (!owner.TryGetTarget(out FileHashInfo fhi))
          return null;
        fhi.worker = null;
        File file = fhi.fileInfo.File;
        var fileEntry = context.Entry(file);
        // A detached file makes the task fail, and Hash then shows this exception's message.
        if (fileEntry.State==EntityState.Detached)
          throw new WarningException("File has been removed from database.");
        // Picks the file's hash whose source matches the bitmask and counts parents and children
        // in the same query; SingleOrDefault throws if more than one matches.
        var hashData = fileEntry.Collection(File.HashesExpression).Query().Where(h => h.Source.BitMask==fhi.bitmask).Select(h => new { Hash = h, Parents = h.Parents.Count, Children = h.Children.Count }).SingleOrDefault();
        if (hashData == null)
          return new HashInfo(null);
        Hash hash = hashData.Hash;
        var hashEntry = context.Entry(hash);
        hashEntry.Collection(h => h.Files).LoadIfNotLoaded();
        List<HashSet> hashSets = new List<HashSet>(hash.HashSetEntries.Count);
        // Sized for every file of the hash but this one.
        var otherFiles  = new List<FolderWithOtherFiles>(hash.Files.Count - 1);
        // Hash sets are loaded only when additional hashes are enabled; otherwise the list stays
        // empty.
        if (fhi.fileInfo.AppState.FeatureSet.FeatureAdditionalHashes)
        {
          hashEntry.Collection(h => h.HashSetEntries).LoadIfNotLoaded();
          hashSets.AddRange(hash.HashSetEntries.Select(hse => HashSetSelector(context, hse)).OrderBy(hs => hs.Name));
        }
        // Keeps files of equal size other than this one, groups them by folder, lists this file's
        // own folder first and then the rest by path.
        otherFiles.AddRange(hash.Files.Where(f => f.Size==file.Size && !ReferenceEquals(f, file)).GroupBy(f => f.ParentFolder).Select(g => new FolderWithOtherFiles(g.Key, ReferenceEquals(g.Key, file.ParentFolder), g)).OrderByDescending(fwof => fwof.IsSameFolder).ThenBy(fwof => fwof.Path));
        return new HashInfo(hash.Value, hashSets, otherFiles, hashData.Parents, hashData.Children, hash.FileDeleted);
      }
    }
  }
}
