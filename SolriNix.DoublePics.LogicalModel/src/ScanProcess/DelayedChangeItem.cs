/*
 * Base for queued change requests against one scanned file: each item holds the target file's
 * statistics object, the UTC time it was created, and a change kind. The batch processor
 * dispatches on that kind, and for a file queued as new the NewFile item has to come first.
 */
using System;
using SolriNix.DoublePics.StoreModel;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.LogicalModel.ScanProcess
{
  /// <summary>
  /// This class is part of a cooperative concurrent system that allows
  /// lock free parallel work on any <see cref="Folder">.
  /// This class is a surrogate for a modification that should be applied to a <see cref="File"/>.
  /// </summary>
  public abstract class DelayedChangeItem
  {
    /// <summary>
    /// The property initializer sets this once at construction, so it records when the change was
    /// queued, not when it was written.
    /// </summary>
    protected DateTime ItemCreationUtc { get; } = DateTime.UtcNow;

    protected DelayedChangeItem ([NotNull] ScanFileStatistics file, Kind changeKind)
    {
      File = file;
      ChangeKind = changeKind;
    }

    /// <summary>
    /// This is the file for which the item describes a change.
    /// </summary>
    public ScanFileStatistics File { get; }

    /// <summary>
    /// Batch processing reads this on the first item of each file's group to choose between
    /// creating a new database file and loading an existing one by ID.
    /// </summary>
    internal Kind ChangeKind { get; }

    protected internal enum Kind
    {
      /// <summary>create new database-entry for <see cref="File"/>, and return it's ID</summary>
      NewFile,

      FileHashes,

      ScanStatus,

      /// <summary>create new database-entry for <see cref="ImageSlot"/></summary>
      NewSlot,

      /// <summary>set full <see cref="ImageSlot"/> information</summary>
      SlotData,

      /// <summary>create new database-entry for <see cref="ExternalImageFrame"/>, patch it into the <see cref="ImageSlot"/></summary>
      ExternalImageFrame,

      ImageMetadata,

      FileCharacteristics,

      /// <summary>
      /// set a file's slots to <see cref="ImageSlot.ChangedUtc"/>.
      /// </summary>
      InvalidateExistingFrames,

      /// <summary>this measure deletes all frames not within [1..frame-<paramref name="highestFrameIndex"/>],
      /// then marks all frames lower than or equal to <paramref name="highestFrameIndex"/> as valid,
      /// also limiting the <see cref="File.DecoderVersion"/> to the given one.</summary>
      TrimFrames,
    }
  }
}
