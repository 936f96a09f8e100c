/*
 * Maps content hash values, each tied to a HashSource. FindOrCreate looks a value up and otherwise
 * inserts it through raw SQL, so the returned entity is attached and unchanged. Static helpers
 * convert between byte arrays and lowercase hex text. The entity takes part in detach handling:
 * its file count blocks detaching, and its hash set entries are detached before it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.EF.Tools;

namespace SolriNix.DoublePics.StoreModel
{
    [Table(TableName)]
    public class Hash : CloneableStorageBase<Hash>, IDetachable
    {
        public const string TableName = "Hashes";

        #region navigation properties

        public virtual ICollection<HashSetEntry> HashSetEntries { get; protected set; } = new HashSet<HashSetEntry>();

        public virtual ICollection<File> Files { get; protected set; } = new HashSet<File>();

        /// <summary>
        /// Parents and Children relate hashes to other hashes.
        /// </summary>
        public virtual ICollection<Hash> Parents { get; protected set; } = new HashSet<Hash>();
        public virtual ICollection<Hash> Children { get; protected set; } = new HashSet<Hash>();

        #endregion

        #region ctors

        [Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!", false)]
        public Hash()
        {
        }

        #endregion

        #region properties (persisted)

        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public virtual long Id { get; set; }
        [ForeignKey("Source")]
        public virtual long SourceId { get; set; }
        public virtual byte[] Value { get; set; }
        public virtual bool FileDeleted { get; set; }

        public virtual HashSource Source { get; set; }

        #endregion

        #region getter (not mapped properties)

        [NotMapped]
        int IDetachable.DetachPreventingUsageCounter => Files.Count;

        [NotMapped]
        public string HashString => BytesToString(Value);

        #endregion

        #region static

        public static Hash FindOrCreate(DoublePicsEntities context, long hashSourceId, byte[] hashBytes)
        {
            return FindOrCreate(context, hashSourceId, hashBytes, out var _);
        }

        /// <param name="didExist">Falls die Gruppe mit <paramref name="hashBytes"/> bereits existiert wird es von dieser Methode nicht angelegt, <paramref name="didExist"/> auf <c>true</c> gesetzt und die bisherige Gruppe zurück gegeben.</param>
        public static Hash FindOrCreate(DoublePicsEntities context, long hashSourceId, byte[] hashBytes, out bool didExist)
        {
            var result = StoreQueries.FindHash(context, hashSourceId, hashBytes);
            // The assignment sets didExist and tests it in one step, so an existing hash is
            // returned unchanged.
            if (didExist = result != null)
                return result;

            // use direct SQL access to prevent unwanted change events (useful in combination with Observable Collection Sync utility)
            result =
                context.Hashes.SqlQuery($"insert into [{TableName}] ([SourceId], [Value]) values ({{0}}, {{1}}); select * from [{TableName}] where [{TableName}].[Id]=last_insert_rowid()",
                    hashSourceId, hashBytes).Single();

            // Entities returned by DbSet.SqlQuery are tracked, so the new row must come back
            // attached as Unchanged.
            if (context.Entry(result).State != EntityState.Unchanged)
                throw new Exception("newly created hash object should be attached and unchanged");

            return result;
        }

        public static string BytesToString(byte[] bytes)
        {
            // Null and empty input both give null rather than an empty string.
            if (bytes == null || bytes.Length == 0)
                return null;

            char[] chars = new char[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                int b = bytes[i] >> 4;
                // Branch-free nibble to hex digit. For b < 10, (b - 10) >> 31 is -1, so -39 is
                // added and 87 - 39 + b gives '0' + b; b = 3 gives '3'. For b >= 10 the shift
                // gives 0, so 87 + b gives 'a' + (b - 10); b = 12 gives 'c'. Output is always
                // lowercase.
                chars[i * 2] = (char)(87 + b + (((b - 10) >> 31) & -39));
                b = bytes[i] & 0xF;
                chars[i * 2 + 1] = (char)(87 + b + (((b - 10) >> 31) & -39));
            }
            return new string(chars);
        }

        public static byte[] StringToByteArray(string hex)
        {
            // Mirrors BytesToString by returning null for null or empty input.
            if (String.IsNullOrEmpty(hex))
                return null;

            if (hex.Length % 2 > 0)
                throw new ArgumentException("Length must be dividable by 2!", nameof(hex));

            var bytes = new byte[hex.Length >> 1];

            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i << 1, 2), 16);

            return bytes;
        }

        #endregion

        public override Hash CloneStorageValues(DoublePicsEntities targetContext)
        {
            // Copies Value and FileDeleted; the clone shares the same byte array instance and does
            // not receive SourceId or Source.
            var clone = targetContext.Hashes.Create<Hash>();

            clone.Value = Value;
            clone.FileDeleted = FileDeleted;

            return clone;
        }

        int IDetachable.ChangeUsageCounter(UsageChange direction, string debugReason)
        {
            throw new NotSupportedException("Is implicitly tracking 'Files' and 'HashSetEntries' collections.");
        }

        void IDetachable.DoRecursiveDetach(Action<object> detachProc)
        {
            // there are hash set entries implicitly keeping "this" hash change attached
            if (HashSetEntries.Count > 0)
            {
                // Iterates a snapshot so the loop is not affected if detachProc changes
                // HashSetEntries.
                foreach (var entry in HashSetEntries.ToArray())
                {
                    detachProc(entry);
                }
            }

            // This hash is detached only after its entries.
            detachProc(this);
        }
    }
}
