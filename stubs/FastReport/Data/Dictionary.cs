// Stand-in for FastReport .NET's FastReport.Data.Dictionary: the report's data sources.
namespace FastReport.Data
{
    public class Dictionary
    {
        public DataSourceCollection DataSources { get; } = new DataSourceCollection();
    }
}
