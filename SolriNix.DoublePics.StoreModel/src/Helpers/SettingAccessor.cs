/*
 * Wraps one settings row so that callers can read and write its single text Value as a Guid,
 * string, bool, Int32 or UTC DateTime, each with a fixed text encoding. The creating code supplies
 * the row, a remove callback and whether the row was just created. Delete passes the row to that
 * callback and then drops it, after which every accessor, and ToString, throws
 * InvalidOperationException.
 */
using System;
using System.Data.Entity;
using System.Globalization;

using NLog;


namespace SolriNix.DoublePics.StoreModel.Helpers
{
    /// <summary>Static wrapper for a setting value row in the DB for easier typesafe access</summary>
    public class SettingAccessor
    {
        internal SettingAccessor(DbSetting key, SettingValue holder, Func<SettingValue, SettingValue> removeHandler, bool didNotExist)
        {
            this.Key = key;
            this.holder = holder;
            this.removeHandler = removeHandler;
            this.IsNewCreated = didNotExist;
        }

        public DbSetting Key { get; }

        /// <summary>Is true if DbSetting row didn't exist so far and just has been created</summary>
        public bool IsNewCreated { get; }

        /// <summary>The format used for storing Guid values</summary>
        private const string GuidFormat = "N";

        /// <summary>
        /// Receives the row when Delete runs. Its return value is ignored.
        /// </summary>
        private readonly Func<SettingValue, SettingValue> removeHandler;
        /// <summary>
        /// Becomes null once Delete has run. CheckHolder tests this before every read or write.
        /// </summary>
        private SettingValue holder;

        /// <summary>Access value as Guid when Value column is Varchar(32)!</summary>
        public Guid AsGuid
        {
            get
            {
                CheckHolder();
                // ParseExact with N accepts only 32 hex digits without hyphens or braces. Any
                // other stored text throws FormatException.
                return Guid.ParseExact(holder.Value, GuidFormat);
            }

            set
            {
                CheckHolder();
                // The N format always writes exactly 32 hex digits, which fills the Varchar(32)
                // column.
                holder.Value = value.ToString(GuidFormat);
            }
        }

        /// <summary>Access value as string, where an empty or null string means just delete the row!</summary>
        public string AsString
        {
            get
            {
                CheckHolder();
                return holder.Value;
            }

            set
            {
                CheckHolder();

                // An empty or null value removes the row instead of storing it, so a later read
                // throws rather than returning empty text.
                if (string.IsNullOrEmpty(value))
                    Delete();
                else
                    holder.Value = value;
            }
        }

        /// <summary>Access value as boolean when Value column is Varchar(2)!</summary>
        public bool AsBoolean
        {
            get
            {
                CheckHolder();
                // Only the exact text X reads as true. The written "-", any other text and null
                // all read as false.
                return holder.Value == "X";
            }

            set
            {
                CheckHolder();
                holder.Value = value ? "X" : "-";
            }
        }

        /// <summary>Access value as Int32 when Value column is Varchar(18)!</summary>
        public int AsInt32
        {
            get
            {
                CheckHolder();
                // Parsing uses the invariant culture, so a stored -42 reads back as -42 in every
                // locale. Non-numeric text throws FormatException, and numbers outside Int32 throw
                // OverflowException.
                return int.Parse(holder.Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }

            // WriteAsInt32 also ends here after converting through IConvertible. A long beyond the
            // Int32 range makes that conversion throw before anything is written.
            set
            {
                CheckHolder();
                holder.Value = value.ToString(CultureInfo.InvariantCulture);
            } // set
        }

        /// <summary>Access value as Int32 when Value column is Varchar(18)!</summary>
        [CLSCompliant(false)]
        public void WriteAsInt32(IConvertible value) { this.AsInt32 = value.ToInt32(CultureInfo.InvariantCulture); }

        /// <summary>Access value as DateTime (UTC ticks as hex) when Value column is Varchar(20)!</summary>
        public DateTime AsDateTime
        {
            get
            {
                CheckHolder();
                // The stored hex ticks are read back with the Kind forced to Utc. Text that is not
                // plain hex throws.
                return new DateTime(long.Parse(holder.Value, NumberStyles.HexNumber), DateTimeKind.Utc);
            }

            set
            {
                CheckHolder();
                // Local and Unspecified kinds are rejected rather than converted, so the stored
                // ticks always mean UTC.
                if (value.Kind != DateTimeKind.Utc) throw new ArgumentOutOfRangeException(nameof(value), value, $"{Key}: DB DateTimes must be UTC!");
                // X16 pads to 16 upper-case hex digits. For example, DateTime.MinValue has 0 ticks
                // and becomes 0000000000000000, which fits the Varchar(20) column.
                holder.Value = value.Ticks.ToString("X16");
            } // set
        }

        /// <summary>
        /// Reads AsString, so calling this after Delete throws as well.
        /// </summary>
        public override string ToString() { return $"SettingAccessor for Key '{Key}' with value '{this.AsString}' (just created: {IsNewCreated})"; }

        /// <summary>By deleting the row, we can ensure that accessing this object really throws an exception</summary>
        public void Delete()
        {
            CheckHolder();
            this.removeHandler(this.holder);
            // Clearing the holder makes a second Delete, and every later access, throw.
            this.holder = null;
        }

        private void CheckHolder()
        {
            if (this.holder is null) throw new InvalidOperationException($"Setting '{Key}' has already been removed!");
        }
    }
}
