// Stand-in for FastReport .NET's Report: registers business objects, loads and saves the design
// as .frx XML (its Dictionary of data sources is kept; other design content is kept as loaded),
// prepares the report by laying out the enabled data sources plainly, exports it, shows a preview
// as a PDF file and "designs" it without a designer window.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using FastReport.Data;
using FastReport.Export;
using FastReport.Export.Pdf;

namespace FastReport
{
    public class Report : IDisposable
    {
        private XDocument design = new XDocument(new XElement("Report"));

        internal List<PreparedLine> PreparedLines { get; private set; }

        public Dictionary Dictionary { get; private set; } = new Dictionary();

        /// <summary>
        /// Loads a design; data sources it lists are taken with their Enabled state and are bound
        /// by a later RegisterData of the same name.
        /// </summary>
        public void Load(Stream stream)
        {
            var loaded = XDocument.Load(stream);
            if (loaded.Root == null || loaded.Root.Name.LocalName != "Report")
                throw new InvalidDataException("The stream holds no report design (.frx).");

            design = loaded;
            Dictionary = new Dictionary();
            PreparedLines = null;
            var dictionaryElement = loaded.Root.Element("Dictionary");
            if (dictionaryElement == null)
                return;

            foreach (var element in dictionaryElement.Elements())
            {
                var name = (string) element.Attribute("Name");
                if (string.IsNullOrEmpty(name))
                    continue;
                Dictionary.DataSources.Add(new DataSourceBase(name) {
                    Alias = (string) element.Attribute("Alias") ?? name,
                    Enabled = (bool?) element.Attribute("Enabled") ?? true
                });
            }
        }

        public void Load(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
                Load(stream);
        }

        public void Save(Stream stream)
        {
            var dictionaryElement = new XElement("Dictionary",
                Dictionary.DataSources.Select(ds => new XElement("BusinessObjectDataSource",
                    new XAttribute("Name", ds.Name),
                    new XAttribute("ReferenceName", ds.Name),
                    new XAttribute("Alias", ds.Alias),
                    new XAttribute("Enabled", ds.Enabled))));
            design.Root.Element("Dictionary")?.Remove();
            design.Root.AddFirst(dictionaryElement);
            design.Save(stream);
        }

        public void Save(string fileName)
        {
            using (var stream = File.Create(fileName))
                Save(stream);
        }

        /// <summary>
        /// As in FastReport, a newly registered data source is disabled until the design or the
        /// caller enables it; one the loaded design lists keeps its state and gets the data.
        /// </summary>
        public void RegisterData(IEnumerable data, string name)
        {
            var source = Dictionary.DataSources.FindByName(name);
            if (source == null)
            {
                source = new DataSourceBase(name) { Enabled = false };
                Dictionary.DataSources.Add(source);
            }

            source.Reference = data;
        }

        public DataSourceBase GetDataSource(string alias)
        {
            return Dictionary.DataSources.FirstOrDefault(ds =>
                string.Equals(ds.Alias, alias, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Lays out every enabled data source that has data: its name, then each row with its
        /// public properties, nested objects and lists indented below.
        /// </summary>
        public bool Prepare()
        {
            var lines = new List<PreparedLine>();
            foreach (var source in Dictionary.DataSources.Where(ds => ds.Enabled && ds.Reference != null))
                PlainLayout.AddDataSource(lines, source.Alias, source.Reference);
            PreparedLines = lines;
            return true;
        }

        /// <summary>
        /// Prepares the report and shows it: the preview is a PDF in the temp folder, opened with
        /// the shell's PDF viewer on Windows.
        /// </summary>
        public void Show()
        {
            Prepare();
            var fileName = Path.Combine(Path.GetTempPath(), "FastReportPreview-" + Guid.NewGuid().ToString("N") + ".pdf");
            Export(new PDFExport(), fileName);
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
        }

        /// <summary>
        /// There is no designer window: the design takes every registered data source (as if all
        /// were ticked in "Choose Report Data") and counts as modified, so it returns true.
        /// </summary>
        public bool Design()
        {
            foreach (var source in Dictionary.DataSources.Where(ds => ds.Reference != null))
                source.Enabled = true;
            return true;
        }

        /// <summary>
        /// Exports the prepared report; an unprepared one is prepared first.
        /// </summary>
        public void Export(ExportBase export, Stream stream)
        {
            if (PreparedLines == null)
                Prepare();
            export.Export(this, stream);
        }

        public void Export(ExportBase export, string fileName)
        {
            using (var stream = File.Create(fileName))
                Export(export, stream);
        }

        public void Dispose()
        {
            PreparedLines = null;
            foreach (var source in Dictionary.DataSources)
                source.Reference = null;
        }
    }
}
