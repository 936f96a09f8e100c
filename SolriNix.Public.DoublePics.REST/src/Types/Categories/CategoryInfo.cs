/*
 * A category as the server holds it, a value of a category, and the request to rename a value
 * (naming the value the client knows, so the server can refuse a rename of a changed value).
 */
using System;

namespace SolriNix.Public.DoublePics.REST.Types.Categories
{
    public class CategoryInfo
    {
        /// <summary>
        /// The server's key of the category, used in the integration requests.
        /// </summary>
        public long Id { get; set; }

        public Guid UniqueId { get; set; }

        public string Name { get; set; }

        public bool AllowMultiple { get; set; }

        public int? Color { get; set; }

        public bool ForceSpecific { get; set; }

        public bool FreeTextInput { get; set; }

        public byte? NumpadToggle { get; set; }

        public int SortOrder { get; set; }

        /// <summary>
        /// The category's values are integration points, into which databases are integrated.
        /// </summary>
        public bool HasIntegrationPoints { get; set; }

        /// <summary>
        /// The category's values make up the folder path of integrated databases.
        /// </summary>
        public bool BuildsIntegrationPath { get; set; }
    }

    public class CategoryValueInfo
    {
        public Guid UniqueId { get; set; }

        public string Name { get; set; }

        public string XmlId { get; set; }
    }

    public class RenameValueChallenge
    {
        public Guid UniqueId { get; set; }

        public string OldName { get; set; }

        public string OldXmlId { get; set; }

        public string NewName { get; set; }
    }
}
