// Stand-in for CsvHelper 2.x's ICsvWriter (the members the callers use).
namespace CsvHelper
{
    public interface ICsvWriter
    {
        /// <summary>Adds a field to the current record.</summary>
        void WriteField(string field);

        /// <summary>Adds a field written with the configured culture.</summary>
        void WriteField<T>(T field);

        /// <summary>Ends the current record.</summary>
        void NextRecord();
    }
}
