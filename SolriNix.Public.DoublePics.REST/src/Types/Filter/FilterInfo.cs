/*
 * A stored filter as the server hands it out: name, description and the filter definition (XML,
 * sent as text), and when a client runs a stored filter by itself.
 */
using System.Xml.Linq;
using Newtonsoft.Json;

namespace SolriNix.Public.DoublePics.REST.Types.Filter
{
    public class FilterInfo
    {
        public string Name { get; set; }

        public string Description { get; set; }

        [JsonProperty]
        private string DefinitionText { get; set; }

        [JsonIgnore]
        public XElement Definition
        {
            get { return DefinitionText == null ? null : XElement.Parse(DefinitionText); }
            set { DefinitionText = value?.ToString(SaveOptions.DisableFormatting); }
        }
    }

    public enum FilterAutoExecutionMode
    {
        None,
        /// <summary>Runs another stored filter first.</summary>
        PreApply,
    }
}
