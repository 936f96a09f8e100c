// Stand-in for Actipro's XmlDockSiteLayout: not a docking layout tree, the list of a dock site's
// windows (name, type, document or tool window, open, selected) read from and written to XML.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ActiproSoftware.Windows.Controls.Docking.Serialization
{
    public class XmlDockSiteLayout
    {
        internal List<Entry> Windows { get; } = new List<Entry>();

        internal XElement ToXml()
        {
            return new XElement("DockSiteLayout", this.Windows.Select(w => new XElement("Window",
                new XAttribute("Name", w.Name ?? ""),
                new XAttribute("Type", w.Type),
                new XAttribute("IsDocument", w.IsDocument),
                new XAttribute("IsOpen", w.IsOpen),
                new XAttribute("IsSelected", w.IsSelected))));
        }

        internal static XmlDockSiteLayout FromXml(XElement root)
        {
            var layout = new XmlDockSiteLayout();
            layout.Windows.AddRange(root.Elements("Window").Select(e => new Entry
            {
                Name = (string)e.Attribute("Name"),
                Type = (string)e.Attribute("Type"),
                IsDocument = (bool?)e.Attribute("IsDocument") ?? false,
                IsOpen = (bool?)e.Attribute("IsOpen") ?? false,
                IsSelected = (bool?)e.Attribute("IsSelected") ?? false
            }));
            return layout;
        }

        internal class Entry
        {
            public string Name;
            public string Type;
            public bool IsDocument;
            public bool IsOpen;
            public bool IsSelected;
        }
    }
}
