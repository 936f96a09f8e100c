/*
 * Describes one source of a hash-tree subtree: a file name, a count of pictures referencing it,
 * and when, on which machine and by whom it was added. Records are read from CSV rows whose column
 * count depends on a version number, written as new rows in the version-4 layout, and merged per
 * file name by summing counters. The row writer and the array constructor share one column order,
 * so changing one requires the same change in the other.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using CsvHelper;
using SolriNix.Public.DoublePics.REST.Types.HashTree;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.Core.Hashing
{
    public class HashStorageSourceReference : IHashTreeSourceReference
    {
        /// <summary>
        /// A single placeholder reference with file name "?" and counter 1; its time, machine and
        /// user are taken when the type is initialized.
        /// </summary>
        internal static readonly IHashTreeSourceReference[] EmptyList = { new HashStorageSourceReference("?") };

        /// <summary>
        /// Adapts the internal CSV constructor to a delegate for code that turns parsed rows into
        /// references.
        /// </summary>
        internal static readonly Func<string[], IHashTreeSourceReference> CreatorDelegate = data => new HashStorageSourceReference(data);


        /// <summary>
        /// format information for the reference count to use in completion.idx
        /// </summary>
        internal const string RefCountFormat = "X8";

        /// <summary>
        /// format information to use for DateTimeOffset
        /// </summary>
        private const string DateTimeOffsetFormatString = "o";

        /// <summary>
        /// Written into every new row; the array constructor accepts this version and all lower
        /// ones.
        /// </summary>
        public const int InfoBlockVersion = 4;

        /// <summary>
        /// constructs a new object instance for a new file reference count data block in a integration.dpidx file
        /// </summary>
        /// <param name="fileName">the title of the file containing the subtree to reference</param>
        /// <param name="onBehalfOfMachineName">a machine name if instead of current machine name to use (aka sent from another machine)</param>
        public HashStorageSourceReference(string fileName, string onBehalfOfMachineName=null)
        {
            FileName = fileName;
            // A new reference starts with one referencing picture; onBehalfOfMachineName is kept
            // as given, including null.
            IntegrationCounter = 1;
            CreationMachineName = BuildMachineName();
            OnBehalfOfMachineName = onBehalfOfMachineName;
            CreationUser = BuildCreationUser();
            CreationTime = DateTimeOffset.Now;
        }

        /// <summary>
        /// constructs a new object instance for a new file reference count data block in a completion.idx file
        /// Must be kept in sync with WriteNew.
        /// </summary>
        /// <param name="data">the csv data to parse</param>
        internal HashStorageSourceReference([NotNull] string[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));

            // Column 0 is the counter in hex as written with RefCountFormat, so "0000000A" is 10;
            // column 1 is the decimal version and column 2 the file name.
            var counter = int.Parse(data[0], System.Globalization.NumberStyles.HexNumber);
            var version = int.Parse(data[1]);
            var fileName = data[2];

            DateTimeOffset creationTime;
            string machineName;
            // Version 2 adds the round-trip time in column 3 and, optionally, the machine name in
            // column 4; older rows get a default time and an empty machine name.
            if (version >= 2)
            {
                if (data.Length < 4) throw new ArgumentException("v2+ needs at least 4 columns!", nameof(data));
                creationTime = DateTimeOffset.ParseExact(data[3], DateTimeOffsetFormatString, null);
                machineName = data.Length > 4 ? data[4] : string.Empty;
            }
            else
            {
                creationTime = new DateTimeOffset();
                machineName = string.Empty;
            }

            string creationUser;
            if (version >= 3)
            {
                // Version 3 adds the user in column 5, so column 4 must then be present as well.
                if (data.Length < 6) throw new ArgumentException("v3+ needs at least 6 columns!", nameof(data));
                creationUser = data[5];
            }
            else
            {
                creationUser = string.Empty;
            }

            string onBehalfOfMachineName;
            if (version >= 4)
            {
                // Version 4 adds the on-behalf machine name in column 6, so such a row needs all
                // seven columns.
                if (data.Length < 7) throw new ArgumentException("v4+ needs at least 7 columns!", nameof(data));
                onBehalfOfMachineName = data[6] ?? string.Empty;
            }
            else
            {
                onBehalfOfMachineName = string.Empty;
            }

            FileName = fileName;
            IntegrationCounter = counter;
            CreationTime = creationTime;
            CreationMachineName = machineName;
            CreationUser = creationUser;
            OnBehalfOfMachineName = onBehalfOfMachineName;
        }

        /// <summary>
        /// conslidate mutiple references to the same subtree to a single one
        /// </summary>
        /// <param name="group">the source references to consolidate</param>
        private HashStorageSourceReference(IGrouping<string, IHashTreeSourceReference> group)
        {
            // Only the file name and the summed counter are set; time, machine and user stay at
            // their defaults. References with counters 1, 2 and 4 merge into one with 7.
            FileName = group.Key;
            IntegrationCounter = group.Sum(sr => sr.IntegrationCounter);
        }

        /// <summary>
        /// the file name given by the sender but without path elements since the sender doesn't know where the file is located
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// how many pictures currently reference the resource
        /// </summary>
        public int IntegrationCounter { get; }

        /// <summary>
        /// the time stamp of the process
        /// </summary>
        public DateTimeOffset CreationTime { get; }

        /// <summary>
        /// the machine name the process was initiated from (or hopefully is part of)
        /// </summary>
        public string CreationMachineName { get; }

        /// <summary>
        /// a user-specific, optional machine name if instead of current machine name to use (aka sent from another machine)
        /// </summary>
        public string OnBehalfOfMachineName { get; }

        /// <summary>
        /// the user who performed the action
        /// </summary>
        public string CreationUser { get; }

        internal static IHashTreeSourceReference CreateFromFileNameGroup(IGrouping<string, IHashTreeSourceReference> group)
        {
            // A group of one is returned unchanged so its creation details survive; only real
            // duplicates are merged.
            if (group.Count() != 1)
            {
                return new HashStorageSourceReference(group);
            }
            else
            {
                return group.Single();
            }
        }

        /// <summary>
        /// Writes a new initial record with the data known by the caller.
        ///  Must be kept in sync with .ctor(string[]).
        /// </summary>
        /// <param name="csv">the stream writer to write the data to</param>
        /// <param name="counter">the initial counter to write</param>
        /// <param name="fileName">the file name to store</param>
        internal static void WriteNew(ICsvWriter csv, int counter, string fileName, string onBehalfOfMachineName)
        {
            // Only fields are written and the row is not ended here, so the caller finishes the
            // record. The order is counter, version, file name, time, machine, user and on-behalf
            // machine, matching the indices the array constructor parses.
            var counterString = counter.ToString(RefCountFormat);
            var creationTime = BuildCreationTime();
            var creationUser = BuildCreationUser();
            var machineName = BuildMachineName();
            csv.WriteField(counterString);
            csv.WriteField(InfoBlockVersion);
            csv.WriteField(fileName);
            {
                csv.WriteField(creationTime);
                csv.WriteField(machineName);
            }
            csv.WriteField(creationUser);
            csv.WriteField(onBehalfOfMachineName);
        }

        private static string BuildCreationUser()
        {
            var id = Thread.CurrentPrincipal.Identity;
            return id.IsAuthenticated
                ? id.Name
                : Environment.UserDomainName + @"\" + Environment.UserName;
        }

        private static string BuildCreationTime()
        {
            // The round-trip "o" format keeps the offset and full precision, and ParseExact with
            // the same format reads it back.
            return DateTimeOffset.Now.ToString(DateTimeOffsetFormatString);
        }

        private static string BuildMachineName()
        {
            return Environment.MachineName;
        }
    }
}
