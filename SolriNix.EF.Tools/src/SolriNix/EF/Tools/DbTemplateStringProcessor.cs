/*
 * Fills %name% placeholders in text with field values of tracked entities and with extra values
 * supplied by the caller. The constructor reads each entity's current-value record from the
 * context's state manager and maps every field name to a lazy reader. Replace hands each match to
 * ProcessMatch, which calls the matching reader, or logs a warning and returns the name between
 * exclamation marks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Linq;
using System.Text.RegularExpressions;
using NLog;

namespace SolriNix.EF.Tools
{
    public class DbTemplateStringProcessor
    {
        private readonly Dictionary<string, Func<string>> lookup;
        private readonly string contextPurpose;

        public DbTemplateStringProcessor(ObjectContext context, string contextPurpose, params EntityObject[] lookup)
        {
            this.contextPurpose = contextPurpose;

            // Entities must be tracked by the context; the Distinct overload taking equality and
            // hash delegates keeps one entry per field name, so ToDictionary below never meets a
            // duplicate key.
            var values = lookup
                .Select(eo => context.ObjectStateManager.GetObjectStateEntry(eo).CurrentValues)
                .SelectMany(cvr => Enumerable.Range(0, cvr.FieldCount),
                            (cvr, nr) => new {rf = new RecordField(cvr, nr), name = cvr.GetName(nr)})
                .Distinct((x, y) => x.name.Equals(y.name), x => x.name.GetHashCode());

            this.lookup = values.ToDictionary(x => x.name, x => new Func<string>(x.rf.GetValue));
        }

        public void AddCustomValue(string key, Func<string> valueProvider)
        {
            // Dictionary.Add throws for a key already present, including a field name taken from
            // the entities.
            lookup.Add(key,valueProvider);
        }

        public void AddCustomValue(string key, string value)
        {
            AddCustomValue(key,() => value);
        }

        public void AddCustomValue(string key, object value)
        {
            // The method group is bound now, so a null value throws here; the text itself is
            // produced each time the placeholder is used.
            AddCustomValue(key,value.ToString);
        }

        public string Replace(string input)
        {
            // "Dear %Name%" looks up Name; "%%" matches an empty name and yields "!!" unless a
            // value was added under the empty key.
            return input == null ? null : regex.Replace(input, ProcessMatch);
        }

        private string ProcessMatch(Match match)
        {
            var varname = match.Groups[1].Value;
            Func<string> value;
            lookup.TryGetValue(varname,out value);

            if (value != null)
                return value();
            logger.Warn("Field '{0}' not found for context '{1}'!",varname,contextPurpose);
            return "!" + varname + "!";
        }

        #region Nested type: RecordField
        private sealed class RecordField
        {
            private readonly CurrentValueRecord currentValueRecord;
            private readonly int fieldNr;
            private string value;

            public RecordField(CurrentValueRecord record, int fieldNr)
            {
                currentValueRecord = record;
                this.fieldNr = fieldNr;
            }

            public string GetValue()
            {
                // The first call reads and caches the text, and later calls return it even if the
                // entity has changed since; a DBNull field gives an empty string.
                return value ?? (value = currentValueRecord.GetValue(fieldNr).ToString() ?? string.Empty);
            }
        }
        #endregion

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly Regex regex = new Regex(@"%(\w*)%");
    }
}
