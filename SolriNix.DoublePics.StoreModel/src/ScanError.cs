/*
 * Stores each distinct exception chain once, keyed by an MD5 of its types, sources and stack
 * traces, and links holders to that row while their message text stays on the holder. Assign
 * builds both texts through MessageBuilder, finds or inserts the matching row and merges the error
 * source; RemoveObsoletes deletes rows that no file or image pattern error still uses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using JetBrains.Annotations;
using SolriNix.Common;

namespace SolriNix.DoublePics.StoreModel {
    public class ScanError {
        public virtual ICollection< File> Files { get; protected set; } = new HashSet< File>();
        public virtual ICollection<ImagePatternError> ImagePatternErrors { get; protected set; } = new HashSet<ImagePatternError>();


        [Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
        public ScanError() { }

        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public virtual long ScanErrorId { get; set; }

        /// <summary>
        /// Holds the 16-byte MD5 of Stacktrace as a Guid; Assign looks rows up by it.
        /// </summary>
        [Required]
        public virtual Guid ErrorHash { get; set; }

        [Required(AllowEmptyStrings = false)]
        [MaxLength(200)]
        public virtual string ExceptionClass { get; set; }

        [Required]
        public virtual string Stacktrace { get; set; }

        /// <summary>
        /// Gathers with |= every source an error was seen from.
        /// </summary>
        public virtual ScanErrorSource Sources { get; set; }


        public static void Assign([NotNull] IScanErrorHolder holder, [NotNull] DoublePicsEntities context, [CanBeNull] Tuple<Exception, ScanErrorSource> error) {

            // A null error clears both the link and the message of the holder.
            if (error == null) {

                holder.ScanError = null;
                holder.Message = null;
                return;
            }

            Exception ex = error.Item1;

            // Messages are left out of the hashed text, so the same failure with differing
            // messages maps to one row.
            string stacktrace = MessageBuilder.Build(ex, StacktraceExtractor);
            Guid hash;
            using (MD5 md5 = MD5.Create()) {
                byte[] hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(stacktrace));
                hash = new Guid(hashBytes);
            }
            ScanError scanError = context.ScanErrors.SingleOrDefault(se => se.ErrorHash == hash);
            if (scanError == null) {

                // A new row is inserted through a second context on the same connection, so only
                // this row is saved and the caller's pending changes stay unsaved; it is then
                // detached and attached to the caller's context as unchanged, with its generated
                // id set.
                using (DoublePicsEntities ctx2 = new DoublePicsEntities(context.Connection, false)) {

                    scanError = ctx2.ScanErrors.Create();
                    scanError.ErrorHash = hash;
                    scanError.ExceptionClass = ex.GetType().FullName;
                    scanError.Stacktrace = stacktrace;
                    ctx2.ScanErrors.Add(scanError);
                    ctx2.SaveChanges();
                    ctx2.Entry(scanError).State = EntityState.Detached;
                    context.ScanErrors.Attach(scanError);
                }
            }

            // The merged source is tracked by the caller's context and saved with its next
            // SaveChanges.
            scanError.Sources |= error.Item2;
            holder.ScanError = scanError;
            holder.Message = MessageBuilder.Build(ex, MessageExtractor);
        }


        /// <summary>
        /// Single-use: the constructor renders the whole exception chain and drops the
        /// StringBuilder, and Build only returns the text.
        /// </summary>
        private sealed class MessageBuilder {
            private readonly Func<Exception, string> reader;
            private readonly string message;

            private StringBuilder sb = new StringBuilder();
            private MessageBuilder(Exception ex, Func<Exception, string> reader) {
                this.reader = reader;
                BuildMessage(ex, string.Empty);
                message = sb.ToString();
                sb = null;
            }

            public static string Build(Exception ex, Func<Exception, string> reader) {
                return new MessageBuilder(ex, reader).message;
            }

            /// <summary>
            /// Writes each line of the reader's text on its own line with indent and prefix, then
            /// recurses into inner exceptions three spaces deeper; an AggregateException with two
            /// inner exceptions gives them the prefixes "1|2 " and "2|2 ", and its InnerException
            /// is not followed separately.
            /// </summary>
            private void BuildMessage(Exception ex, string indent, string prefix = null) {
                if (ex == null) {
                    return;
                }

                List<string> lines = reader(ex).GetAllLines().ToList();

                for (int index = 0; index < lines.Count; index++) {
                    if (index > 0) {
                        sb.AppendLine();
                    }
                    sb.Append(indent);
                    if (prefix != null) {
                        sb.Append(prefix);
                    }
                    sb.Append(lines[index]);
                }

                string innerIndent = "   " + indent;
                if (ex is AggregateException agg) {
                    for (int innerIndex = 0; innerIndex < agg.InnerExceptions.Count; innerIndex++) {
                        Exception innerException = agg.InnerExceptions[innerIndex];
                        sb.AppendLine();
                        BuildMessage(innerException, innerIndent, $"{innerIndex + 1}|{agg.InnerExceptions.Count} ");
                    }
                }
                else if (ex.InnerException != null) {
                    sb.AppendLine();
                    BuildMessage(ex.InnerException, innerIndent);
                }
            }
        }

        public static int RemoveObsoletes([NotNull] IDbSet<ScanError> scanErrorsObjectSet) {
            // Materialised with ToList before removing, so the set isn't changed while the query
            // runs; the rows go with the next SaveChanges.
            var obsoletes = scanErrorsObjectSet.Where(se => !se.Files.Any() && !se.ImagePatternErrors.Any()).ToList();
            foreach (var obsolete in obsoletes) {
                scanErrorsObjectSet.Remove(obsolete);
            }
            return obsoletes.Count;
        }

        private static string MessageExtractor(Exception ex) {
            return ex.Message;
        }

        private static string StacktraceExtractor(Exception ex) {
            return $"{ex.GetType().FullName} @ {ex.Source}\r\n{ex.StackTrace}";
        }
    }
}
