/*
 * Builds the list of hash entries for one file, either from a local scan or from a server result.
 * For a local file it keeps only the known hash kinds whose flag bits are all set in the file's
 * hash flags; for a server file it adds one entry per returned hash, plus an optional hash-tree
 * entry. Both constructors remember the entry that carries the hash tree storage acronym.
 * HashTreeStorageInfo uses that entry for a one-time background lookup and caches the resulting
 * monitor, so later reads reuse it.
 */
using System.Linq;
using System.Threading.Tasks;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Overview;
using SolriNix.DoublePics.Core.Hashing;
using SolriNix.Public.DoublePics.REST.Types;
using SolriNix.Public.DoublePics.REST.Types.Filter;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.AppState
{
  /// <summary>
  /// Liste von Datei-Hash.
  /// </summary>
  public class FileHashInfoCollection : System.Collections.Generic.List<FileHashInfo>
  {
    /// <summary>
    /// Entry whose acronym is the hash tree storage acronym; it stays null when there is no such
    /// entry, no local storage, or no server HashTreeID, and then HashTreeStorageInfo returns null.
    /// </summary>
    private readonly FileHashInfo hashTreeStorageHash;

    /// <summary>
    /// Stays null until HashTreeStorageInfo is first read, which creates it from
    /// GetHashTreeStorageInfo.
    /// </summary>
    private TaskMonitor<HashTreeInfo> hashTreeStorageInfo;

    /// <summary>
    /// Initialisiert eine neue Instanz der <see cref="FileHashInfoCollection"/>-Klasse.
    /// </summary>
    public FileHashInfoCollection(FileInformation fileInfo) : base(fileInfo.AppState.HashNames.Count)
    {
      Target = fileInfo;
      // Missing stats count as no match, since only an explicit true sets the flag.
      HasHashMatch = fileInfo.FileStats?.HasHashWithOtherFiles == true;

      var appState = fileInfo.AppState;

      // A hash name is kept only if every bit of its key is set in the file's flags: key 0b0100
      // against flags 0b0110 gives 0b0100 and is kept, while key 0b0101 gives 0b0100 and is
      // dropped.
      var matchingHashes = appState.
        HashNames.
        Where(kv => (kv.Key & (fileInfo.FileStats?.Hashes ?? 0)) == kv.Key).
        Select(kv => new FileHashInfo(kv.Key, fileInfo));
      AddRange(matchingHashes);

      // Without a hash tree storage there is nothing to look up, so the field stays null.
      if (appState.HashTreeStorage == null)
        return;

      // SingleOrDefault gives null when no entry has the acronym and throws if two entries share
      // it.
      hashTreeStorageHash = this.SingleOrDefault(fhi => fhi.Acronym == HashTreeStorage.HashAcronym);
    }

    /// <summary>
    /// Initialisiert eine neue Instanz der <see cref="FileHashInfoCollection"/>-Klasse.
    /// </summary>
    public FileHashInfoCollection(ServerFileInformation sfi) : base(sfi.FileInfo.Hashes.Count + 1)
    {
      // Capacity leaves one slot beyond the server hashes for the hash-tree entry added below.
      Target = sfi;
      HasHashMatch = sfi.HitInfo?.Storage.HashMatch == true;
      var fileInfo = sfi.FileInfo;
      // Every entry gets the same collection-wide match flag taken from the server hit.
      AddRange(fileInfo.Hashes.Select(hi => new FileHashInfo(hi.Acronym, hi.Value, HasHashMatch)));

      if (fileInfo.HashTreeID == null) 
        return;

      // The hash tree ID becomes an ordinary entry in the list and is also remembered for the
      // storage lookup.
      Add(hashTreeStorageHash = new FileHashInfo(HashTreeStorage.HashAcronym, fileInfo.HashTreeID, HasHashMatch));
    }

    /// <summary>
    /// Gets the local file information instance.
    /// <para>
    /// If the <see cref="Target"/> is the/a server file info object, this is <c>null</c>.
    /// </para>
    /// </summary>
    [CanBeNull]
    public FileInformation LocalTarget => Target as FileInformation;

    /// <summary>
    /// Gets the target file info object.
    /// This can be a <see cref="FileInformation"/> or <see cref="ServerFileInformation"/> instance.
    /// </summary>
    [NotNull]
    public FileInformationBase Target { get; }

    /// <summary>
    /// Gets a value indicating whether this file info object has a hash match with other files (supported by a server).
    /// </summary>
    public bool HasHashMatch { get; }

    /// <summary>
    /// Gets the hash tree storage information, if there is one hash tree, otherwise <c>null</c>.
    /// </summary>
    /// <remarks>
    /// Every subsequent read falls back to the field <see cref="hashTreeStorageInfo"/>.
    /// </remarks>
    public TaskMonitor<HashTreeInfo> HashTreeStorageInfo 
      => hashTreeStorageHash == null ? null : hashTreeStorageInfo ?? (hashTreeStorageInfo = GetHashTreeStorageInfo().CreateMonitor());

    /// <summary>
    /// Returns null only when the entry has no loader task; otherwise it always returns a
    /// HashTreeInfo, even if nothing was found.
    /// </summary>
    private async System.Threading.Tasks.Task<HashTreeInfo> GetHashTreeStorageInfo()
    {
      var loaderTask = hashTreeStorageHash.HashLoaderTask;
      if (loaderTask == null)
        return null;

      // A null loader result or a null hash skips the storage lookup below.
      var hash = (await loaderTask.ConfigureAwait(false))?.Hash;
      // The storage lookup runs on a worker thread through Task.Run.
      var file = hash == null? default(IHashStorageFile) : await System.Threading.Tasks.Task.Run(() => Target.AppState.HashTreeStorage.GetStorageFile(hash)).ConfigureAwait(false);
      // A null file still produces an object, which then has NotFound set.
      return new HashTreeInfo(file);
    }

    /// <summary>
    /// A helper class to show important information about the HashTree of the current file.
    /// </summary>
    public sealed class HashTreeInfo
    {
      /// <summary>
      /// Initializes a new instance of the <see cref="HashTreeInfo"/> class.
      /// </summary>
      public HashTreeInfo(IHashStorageFile file)
      {
        File = file;
        // A null file and a null reference array both end here, leaving IntegrationCount at 0 and
        // DifferentNames false.
        var references = file?.References;
        if (references == null)
        {
          NotFound = true;
          return;
        }

        // Two references with counters 3 and 2 give 5. DifferentNames is true simply because there
        // is more than one reference; the names themselves are not compared.
        IntegrationCount = references.Sum(r => r.IntegrationCounter);
        DifferentNames = references.Length > 1;
      }

      /// <summary>
      /// Gets the referenced hash tree storage file, if found; otherwise null.
      /// </summary>
      public IHashStorageFile File { get; }

      /// <summary>
      /// Gets the sum of the integration counters of all source references.
      /// </summary>
      public int IntegrationCount { get; }

      /// <summary>
      /// Gets a value indicating whether this hash tree could not be found.
      /// </summary>
      public bool NotFound { get; }

      /// <summary>
      /// Gets a value indicating whether the various known source have different file names.
      /// </summary>
      public bool DifferentNames { get; }
    }
  }
}
