// Stand-in for FastReport .NET's FastReport.Data.DataSourceCollection.
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace FastReport.Data
{
    public class DataSourceCollection : Collection<DataSourceBase>
    {
        public DataSourceBase FindByName(string name)
        {
            return this.FirstOrDefault(ds => string.Equals(ds.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
