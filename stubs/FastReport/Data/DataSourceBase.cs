// Stand-in for FastReport .NET's FastReport.Data.DataSourceBase (as a business object data
// source): a named, enabled or disabled source whose rows come from the registered data.
using System.Collections;

namespace FastReport.Data
{
    public class DataSourceBase
    {
        internal DataSourceBase(string name)
        {
            Name = name;
            Alias = name;
        }

        public string Name { get; }

        public string Alias { get; set; }

        public bool Enabled { get; set; }

        internal IEnumerable Reference { get; set; }
    }
}
