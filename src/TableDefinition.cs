/*
 * Describes a table by id, name and ordered columns. The column list starts empty, so JSON without
 * "columns" can still be iterated without a null check.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CyveLia.AnalyticsAPI.Qlik
{
    public class TableDefinition
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("columns")]
        public IList<ColumnDefinition> Columns { get; set; }

        public TableDefinition()
        {
            Columns = new List<ColumnDefinition>();
        }
    }
}
