// Stand-in for FastReport .NET's FastReport.Export.ExportBase: turns a prepared report into a file.
using System.IO;

namespace FastReport.Export
{
    public abstract class ExportBase
    {
        internal abstract void Export(Report report, Stream stream);
    }
}
