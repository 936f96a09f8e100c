/*
 * The tree of an integration category on the server: structure nodes (server folders), of which
 * some are integration points; a point holds the category values created on it, and a value holds
 * the integration jobs filed under it. The back links (Parent, Point.Structure) are not sent; the
 * communicator sets them with ConnectParents after reading a tree.
 */
using System.Collections.Generic;
using System.Linq;
using SolriNix.Public.DoublePics.REST.Types.Users;
using Newtonsoft.Json;

namespace SolriNix.Public.DoublePics.REST.Types.Integration
{
    /// <summary>
    /// What every node of the tree has: its server folder.
    /// </summary>
    public interface IIntegrationStructureCommons
    {
        long FolderId { get; }

        string FullPath { get; }
    }

    public class IntegrationStructure : IIntegrationStructureCommons
    {
        public string Name { get; set; }

        public long FolderId { get; set; }

        public string FullPath { get; set; }

        /// <summary>
        /// Null when this folder is no integration point.
        /// </summary>
        public IntegrationPoint Point { get; set; }

        public List<IntegrationStructure> Children { get; set; }

        [JsonIgnore]
        public IntegrationStructure Parent { get; private set; }

        public override string ToString() => Name;

        public static void ConnectParents(IEnumerable<IntegrationStructure> nodes, IntegrationStructure parent = null)
        {
            if (nodes == null)
                return;
            foreach (var node in nodes)
            {
                node.Parent = parent;
                if (node.Point != null)
                    node.Point.Connect(node);
                ConnectParents(node.Children, node);
            }
        }
    }

    public class IntegrationPoint
    {
        public long FolderId { get; set; }

        public string FullPath { get; set; }

        public List<IntegrationPointValue> Values { get; set; }

        [JsonIgnore]
        public IntegrationStructure Structure { get; private set; }

        /// <summary>
        /// The names of the structure nodes from the category's top down to this point, joined by
        /// '/', e.g. "Cases/2019".
        /// </summary>
        public string GetNodePath()
        {
            var names = new List<string>();
            for (var node = Structure; node != null; node = node.Parent)
                names.Insert(0, node.Name);
            return string.Join("/", names);
        }

        internal void Connect(IntegrationStructure structure)
        {
            Structure = structure;
            foreach (var value in Values ?? Enumerable.Empty<IntegrationPointValue>())
            {
                value.Parent = this;
                foreach (var job in value.Jobs ?? Enumerable.Empty<Integration>())
                    job.Parent = value;
            }
        }
    }

    public class IntegrationPointValue : IIntegrationStructureCommons
    {
        public string XmlId { get; set; }

        public string Name { get; set; }

        public long FolderId { get; set; }

        public string FullPath { get; set; }

        public UserInfo Owner { get; set; }

        public List<Integration> Jobs { get; set; }

        [JsonIgnore]
        public IntegrationPoint Parent { get; internal set; }

        public override string ToString() => Name;
    }

    /// <summary>
    /// One integration job filed under a value.
    /// </summary>
    public class Integration : IIntegrationStructureCommons
    {
        public string Name { get; set; }

        public long FolderId { get; set; }

        public string FullPath { get; set; }

        public UserInfo Owner { get; set; }

        [JsonIgnore]
        public IntegrationPointValue Parent { get; internal set; }

        public override string ToString() => Name;
    }

    public class IntegrationCategoryValueMoveInfo
    {
        public long ValueFolderId { get; set; }

        public long SourceFolderId { get; set; }

        public long TargetFolderId { get; set; }
    }

    public class NewIntegrationPointCategoryValue
    {
        public string Name { get; set; }

        /// <summary>
        /// The folder of the integration point to create the value on.
        /// </summary>
        public long FolderId { get; set; }
    }
}
