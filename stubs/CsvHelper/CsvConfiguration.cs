// Stand-in for CsvHelper 2.x's CsvConfiguration (the settings the callers use).
using System.Globalization;
using System.Text;

namespace CsvHelper.Configuration
{
    public class CsvConfiguration
    {
        /// <summary>
        /// Only the first character is used as the delimiter.
        /// </summary>
        public string Delimiter { get; set; } = ",";

        public char Quote { get; set; } = '"';

        /// <summary>
        /// Makes the parser throw when a record has another field count than the first one.
        /// </summary>
        public bool DetectColumnCountChanges { get; set; }

        /// <summary>
        /// Kept for the caller; the parser itself does not skip the header.
        /// </summary>
        public bool HasHeaderRecord { get; set; } = true;

        public CultureInfo CultureInfo { get; set; } = CultureInfo.CurrentCulture;

        /// <summary>
        /// Kept for the caller, who opens the reader with it.
        /// </summary>
        public Encoding Encoding { get; set; } = Encoding.UTF8;
    }
}
