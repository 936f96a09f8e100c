/*
 * Reads hash lists from text files and writes their rows into the store as hash set entries.
 * ParseFile lazily yields one record per line, reporting read progress as it goes. CreateOrRefine
 * then writes a single record. It first attaches the record's hash set and categories to the
 * context and saves them if either is new, so their ids exist for the compiled insert commands
 * that follow. It then inserts the hash and the entry, checks the new file size against any stored
 * one, and links the categories. Records built from one ParseFile call share the same HashSet
 * instance, so only the first CreateOrRefine call for them triggers the save.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.IO;
using System.Linq;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using File = System.IO.File;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.LogicalModel
{
    /// <summary>
    ///     Encapsules the data needed to create or refine a <see cref="HashSetEntry" />.
    /// </summary>
    public struct HashSetEntryImportData
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="HashSetEntryImportData" /> struct.
        /// </summary>
        /// <param name="hashset">The associated hash set.</param>
        /// <param name="bytes">The hash bytes.</param>
        /// <param name="fileSize">Optional file size.</param>
        public HashSetEntryImportData(HashSet hashset, [NotNull] byte[] bytes, long? fileSize = null, ICollection<CategoryValue> categories = null)
        {
            // A null Categories means the record carries no category links. ParseFile never
            // supplies categories.
            Hashset = hashset;
            Bytes = bytes;
            FileSize = fileSize;
            Categories = categories;
        }

        /// <summary>
        ///     Gets the hash set.
        /// </summary>
        public HashSet Hashset { get; }

        /// <summary>
        ///     Gets the raw bytes of the hash.
        /// </summary>
        [NotNull]
        public byte[] Bytes { get; }

        /// <summary>
        ///     Gets the optional file size.
        /// </summary>
        public long? FileSize { get; }

        /// <summary>
        ///     Gets the optional list of categories.
        /// </summary>
        public ICollection<CategoryValue> Categories { get; }

        /// <summary>
        ///     Parses the specified text file and extracts hash datasets from its contents.
        ///     The first line can contain a single acronym of the content (that is, MD5, SHA1, SHA256, ...) to make sure
        ///     the correct column of the following rows is extracted.
        ///     If the first line contains a numeric file size or hash value, it is treated as a regular row.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="fileName" /> is <see langword="null" />.</exception>
        /// <exception cref="FileNotFoundException">The specified file was not found.</exception>
        [CanBeNull]
        [ItemCanBeNull]
        public static IEnumerable<HashSetEntryImportData> ParseFile(HashSet hashSet, [NotNull] string fileName, string acronym, Action<double> progressHandler = null)
        {
            // ParseFile is an iterator, so these checks and the opening of the file run only when
            // enumeration begins, not when the method is called.
            if (fileName == null)
            {
                throw new ArgumentNullException(nameof(fileName));
            }

            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("Does not exist.", fileName);
            }

            using (var reader = File.OpenText(fileName))
            {
                // Progress is the reader's byte position divided by this total length. An empty
                // file never enters the loop, so the division by zero cannot happen.
                var size = (double) reader.BaseStream.Length;
                long lastPos = -1;
                var counter = 0;

                while (!reader.EndOfStream)
                {
                    var line = reader.ReadLine() ?? string.Empty;

                    // counter++ runs before the && test, so only the first line is ever compared
                    // with the acronym. A first line that differs from the acronym, or any first
                    // line when the acronym is null, is parsed as a data row.
                    if (counter++ == 0 && line.Equals(acronym, StringComparison.OrdinalIgnoreCase))
                    {
                        // This is an acronym row.
                        continue;
                    }

                    if (progressHandler != null)
                    {
                        // The base stream position follows the reader's read-ahead buffer rather
                        // than the current line. It therefore advances in jumps, and this check
                        // skips the repeated values in between, so a report fires only when a new
                        // chunk has been read.
                        if (reader.BaseStream.Position > lastPos)
                        {
                            lastPos = reader.BaseStream.Position;
                            progressHandler(lastPos / size);
                        }
                    }

                    // Code  ' ' FileSize
                    var split = line.Split(' ');
                    // The line is split on single spaces: the first field is the hash text and the
                    // second is a hexadecimal file size. Any further fields are ignored. For
                    // example, "A1B2 1F4" yields the hash bytes from "A1B2" and a file size of
                    // 0x1F4 = 500.
                    var bytes = Hash.StringToByteArray(split[0]);
                    var fileSize = split.Length > 1 ? long.Parse(split[1], NumberStyles.HexNumber) : (long?) null;
                    // No categories are passed here, so Categories stays null for every parsed
                    // record.
                    yield return new HashSetEntryImportData(hashSet, bytes, fileSize);
                }
            }
        }

        /// <summary>
        ///     Creates or refines a <see cref="HashSetEntry" /> without commiting the change.
        /// </summary>
        /// <param name="context">The database context.</param>
        /// <param name="hashSourceId">The associated hash code type.</param>
        /// <remarks>
        ///     If the <see cref="HashSetEntry" /> already exists, it can happen that its file size is <see langword="null" />.
        ///     In that case the file size is updated if one is known.
        ///     If the file size differs, an exception is thrown.
        /// </remarks>
        /// <exception cref="InvalidDataException">The file size differs from the previously stored value.</exception>
        /// <exception cref="InvalidOperationException">The hash set entry could not be inserted or updated.</exception>
        public void CreateOrRefine([NotNull] DoublePicsEntities context, long hashSourceId)
        {
            var cmds = context.Connection.CompiledCommands;
            var hashSet = Hashset;

            // See if we are dealing with an associated HashSet instance.
            var hashSetEntry = context.Entry(hashSet);

            // A hash set not yet tracked by the context is added, which moves it to Added. The
            // same entry object is read again on the next line, so its state reflects that Add.
            if (hashSetEntry.State == EntityState.Detached)
            {
                context.HashSets.Add(hashSet);
            }

            // A save is needed when the hash set is new. A hash set that is already stored skips
            // the save unless one of its categories turns out to be new.
            var needSave = hashSetEntry.State == EntityState.Added;

            if (Categories != null)
            {
                foreach (var category in Categories)
                {
                    // Only the Category a value points to is attached here. The value object
                    // itself is only inspected for its state.
                    var categoryEntry = context.Entry(category.Category);
                    if (categoryEntry.State == EntityState.Detached)
                    {
                        context.Categories.Add(category.Category);
                    }

                    // We can only change local Category objects.
                    if (!needSave)
                    {
                        // This test runs only while no save is scheduled yet. One new category, or
                        // one new category value, is enough to trigger the save.
                        if (categoryEntry.State == EntityState.Added || context.Entry(category).State == EntityState.Added)
                        {
                            needSave = true;
                        }
                    }
                }
            }

            // We only need to save if there are changes to the HashSet instance.
            if (needSave)
            {
                // Saving first gives a new hash set, and any new category, a stored row. That way
                // hashSet.Id and the category ids used by the raw commands below refer to existing
                // records.
                context.SaveChanges();
            }


            // Assumption: the HashSetEntry does not exist.
            var hashSetId = hashSet.Id;
            var hashId = cmds.TryInsertHash(hashSourceId, Bytes);
            var existingFileSize = FileSize;
            // existingFileSize starts out as the record's size and is passed by reference. The
            // checks below treat its value after the call as the size stored for the entry.
            cmds.TryInsertHashSetEntry(hashSetId, hashId, ref existingFileSize);

            // Now we must make sure the file sizes are checked, if necessary.
            // HashSetEntry does not have a file size BUT it should
            if (existingFileSize == null)
            {
                // The stored entry has no size but this record has one, so the size is written
                // with raw SQL. The placeholders {0}, {1} and {2} bind by position to hashSetId,
                // hashId and FileSize, whatever order they appear in within the text. If both
                // sizes are null, nothing is written.
                if (FileSize != null)
                {
                    context.Database.ExecuteSqlCommand(
                        "UPDATE [HashSetEntries] SET [FileSize]={2} WHERE [HashSetId]={0} AND [HashId]={1}",
                        hashSetId, hashId, FileSize);
                }
            }
            else if (FileSize != null)
            {
                // A record without a size accepts any stored size. A stored 500 against a new 500
                // passes, while a stored 500 against a new 600 throws, and the category links
                // below are then never inserted.
                if (FileSize != existingFileSize)
                {
                    throw new InvalidDataException(string.Format("Found a hash collision with different file sizes! [Hash: {0}; Stored file size: {1:n0}; New file size: {2:n0}]", Hash.BytesToString(Bytes), existingFileSize, FileSize));
                }
            }

            if (Categories != null)
            {
                foreach (var category in Categories)
                {
                    // Each category value is linked to the entry by its category id together with
                    // its index.
                    cmds.TryInsertHashSetEntryCategory(hashSetId, hashId, category.CategoryId, category.Index);
                }
            }
        }

        private static HashSetEntry FindHSE(DoublePicsEntities context, long hashSetId, long hashId)
        {
            return context.HashSetEntries.SingleOrDefault(hse => hse.HashSetId == hashSetId && hse.HashId == hashId);
        }
    }
}
