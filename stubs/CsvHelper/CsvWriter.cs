// Stand-in for CsvHelper 2.x's CsvWriter: writes RFC 4180 fields, quoting those that hold the
// delimiter, the quote, a line break or leading/trailing spaces.
using System;
using System.IO;
using CsvHelper.Configuration;

namespace CsvHelper
{
    public class CsvWriter : ICsvWriter, IDisposable
    {
        private readonly TextWriter writer;
        private readonly CsvConfiguration configuration = new CsvConfiguration();
        private bool recordHasFields;

        public CsvWriter(TextWriter writer)
        {
            this.writer = writer;
        }

        public void WriteField(string field)
        {
            field = field ?? string.Empty;
            if (recordHasFields)
                writer.Write(configuration.Delimiter);
            recordHasFields = true;

            var quote = configuration.Quote.ToString();
            var mustQuote = field.Contains(quote) || field.Contains(configuration.Delimiter)
                || field.IndexOfAny(new[] { '\r', '\n' }) >= 0
                || (field.Length > 0 && (field[0] == ' ' || field[field.Length - 1] == ' '));
            if (mustQuote)
                writer.Write(quote + field.Replace(quote, quote + quote) + quote);
            else
                writer.Write(field);
        }

        public void WriteField<T>(T field)
        {
            WriteField(Convert.ToString(field, configuration.CultureInfo));
        }

        /// <summary>
        /// Ends the record with the writer's line end.
        /// </summary>
        public void NextRecord()
        {
            writer.WriteLine();
            recordHasFields = false;
        }

        /// <summary>
        /// Flushes and disposes the underlying writer, as CsvHelper 2.x did.
        /// </summary>
        public void Dispose()
        {
            writer.Flush();
            writer.Dispose();
        }
    }
}
