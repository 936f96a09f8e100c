// Stand-in for Actipro's DockSiteLayoutSerializer: writes which windows of a dock site exist and
// which are open and selected (an XmlDockSiteLayout) and, reading such a layout back, opens,
// selects and closes the dock site's windows of those names. A named window that is missing is
// created again from its type when the deserialization behaviour for its kind says
// RecreateOnMissingType and the type has a public parameterless constructor (a tool window then goes
// into the first ToolWindowContainer). Minimal serialization leaves out windows without a name.
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ActiproSoftware.Windows.Controls.Docking.Serialization
{
    public enum DockingWindowDeserializationBehavior
    {
        Discard,
        RecreateOnMissingType
    }

    public enum DockSiteSerializationBehavior
    {
        All,
        Minimal
    }

    public class DockSiteLayoutSerializer
    {
        public DockSiteLayoutSerializer()
        {
        }

        public DockSiteLayoutSerializer(XmlDockSiteLayout rootNode)
        {
            this.RootNode = rootNode;
        }

        public DockingWindowDeserializationBehavior DocumentWindowDeserializationBehavior { get; set; }

        public DockingWindowDeserializationBehavior ToolWindowDeserializationBehavior { get; set; }

        public DockSiteSerializationBehavior SerializationBehavior { get; set; }

        public XmlDockSiteLayout RootNode { get; set; }

        public XmlDockSiteLayout CreateRootNodeFor(DockSite dockSite)
        {
            var layout = new XmlDockSiteLayout();
            foreach (var window in dockSite.Windows)
            {
                if (this.SerializationBehavior == DockSiteSerializationBehavior.Minimal && string.IsNullOrEmpty(window.Name))
                    continue;
                layout.Windows.Add(new XmlDockSiteLayout.Entry
                {
                    Name = window.Name,
                    Type = window.GetType().AssemblyQualifiedName,
                    IsDocument = window is DocumentWindow,
                    IsOpen = window.IsOpen,
                    IsSelected = window.IsSelected
                });
            }
            return layout;
        }

        public void ApplyTo(DockSite dockSite)
        {
            if (this.RootNode == null)
                return;
            foreach (var entry in this.RootNode.Windows)
            {
                if (string.IsNullOrEmpty(entry.Name))
                    continue;
                var window = dockSite.Windows.FirstOrDefault(w => w.Name == entry.Name) ?? this.Recreate(entry, dockSite);
                if (window == null)
                    continue;
                if (!entry.IsOpen)
                    window.Close();
                else if (entry.IsSelected)
                    window.Activate(false);
                else
                    window.Open();
            }
        }

        private DockingWindow Recreate(XmlDockSiteLayout.Entry entry, DockSite dockSite)
        {
            var behavior = entry.IsDocument ? this.DocumentWindowDeserializationBehavior : this.ToolWindowDeserializationBehavior;
            var type = behavior == DockingWindowDeserializationBehavior.RecreateOnMissingType ? Type.GetType(entry.Type) : null;
            if (type == null || type.GetConstructor(Type.EmptyTypes) == null)
                return null;
            var container = entry.IsDocument ? null : dockSite.Descendants<ToolWindowContainer>().FirstOrDefault();
            if (!entry.IsDocument && container == null)
                return null;
            var window = (DockingWindow)Activator.CreateInstance(type);
            window.Name = entry.Name;
            if (window is DocumentWindow doc)
                dockSite.DocumentWindows.Add(doc);
            else
                container.Items.Add(window);
            return window;
        }

        public void SaveToXmlWriter(XmlWriter writer)
        {
            (this.RootNode ?? new XmlDockSiteLayout()).ToXml().WriteTo(writer);
        }

        public void SaveToXmlWriter(XmlWriter writer, DockSite dockSite)
        {
            this.RootNode = this.CreateRootNodeFor(dockSite);
            this.SaveToXmlWriter(writer);
        }

        public void LoadFromXmlReader(XmlReader reader, DockSite dockSite)
        {
            this.RootNode = XmlDockSiteLayout.FromXml(XElement.Load(reader));
            this.ApplyTo(dockSite);
        }
    }
}
