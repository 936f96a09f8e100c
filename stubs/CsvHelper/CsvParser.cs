// Stand-in for CsvHelper 2.x's CsvParser: reads RFC 4180 records (quoted fields with doubled
// quotes, delimiters and line breaks inside quotes, CRLF/LF/CR line ends) as string arrays.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CsvHelper.Configuration;

namespace CsvHelper
{
    public class CsvParser : IDisposable
    {
        private readonly TextReader reader;
        private readonly CsvConfiguration configuration;
        private readonly StringBuilder raw = new StringBuilder();
        private int firstRecordFieldCount = -1;

        public CsvParser(TextReader reader)
            : this(reader, new CsvConfiguration())
        {
        }

        public CsvParser(TextReader reader, CsvConfiguration configuration)
        {
            this.reader = reader;
            this.configuration = configuration;
        }

        /// <summary>
        /// The text the last Read consumed: the record with its line end, after any blank lines
        /// that were skipped before it.
        /// </summary>
        public string RawRecord => raw.ToString();

        /// <summary>
        /// Returns the next record, or null at the end of the input. Blank lines are skipped.
        /// </summary>
        public string[] Read()
        {
            raw.Clear();
            var delimiter = configuration.Delimiter[0];
            var quote = configuration.Quote;
            var fields = new List<string>();
            var field = new StringBuilder();
            var inQuotes = false;
            var fieldStarted = false;
            while (true)
            {
                var c = reader.Read();
                if (c < 0)
                {
                    if (fields.Count == 0 && !fieldStarted)
                        return null;
                    break;
                }
                raw.Append((char)c);
                if (inQuotes)
                {
                    if (c == quote)
                    {
                        if (reader.Peek() == quote)
                        {
                            raw.Append((char)reader.Read());
                            field.Append(quote);
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        field.Append((char)c);
                    }
                }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && reader.Peek() == '\n')
                        raw.Append((char)reader.Read());
                    if (fields.Count == 0 && !fieldStarted)
                        continue;
                    break;
                }
                else if (c == delimiter)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                    fieldStarted = true;
                }
                else if (c == quote && field.Length == 0)
                {
                    inQuotes = true;
                    fieldStarted = true;
                }
                else
                {
                    field.Append((char)c);
                    fieldStarted = true;
                }
            }
            fields.Add(field.ToString());

            // On a field count mismatch this stub throws InvalidDataException, where CsvHelper 2.x
            // throws its own CsvBadDataException, so a handler for that type does not catch this
            // one.
            if (configuration.DetectColumnCountChanges)
            {
                if (firstRecordFieldCount < 0)
                    firstRecordFieldCount = fields.Count;
                else if (fields.Count != firstRecordFieldCount)
                    throw new InvalidDataException(string.Format(
                        "An inconsistent number of columns has been detected: {0} instead of {1}.",
                        fields.Count, firstRecordFieldCount));
            }
            return fields.ToArray();
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}
