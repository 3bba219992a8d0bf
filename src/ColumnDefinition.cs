/*
 * Maps one column's JSON id, name and dataType; the name becomes a text field name in the Qlik
 * tables.
 */
using Newtonsoft.Json;

namespace CyveLia.AnalyticsAPI.Qlik
{
    public class ColumnDefinition
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("dataType")]
        public string DataType { get; set; }
    }
}
