/*
 * Pairs a table definition with its rows, where each row maps string keys to cell values; the
 * converter reads cells by the keys "0", "1", … in column order.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CyveLia.AnalyticsAPI.Qlik
{
    public class Table
    {
        [JsonProperty("definition")]
        public TableDefinition Definition { get; set; }

        [JsonProperty("datarows")]
        public IList<IDictionary<string,object>> DataRows { get; set; }

        /// <summary>
        /// Both members start empty, so JSON that lacks "definition" or "datarows" still leaves
        /// them non-null.
        /// </summary>
        public Table()
        {
            Definition = new TableDefinition();
            DataRows = new List<IDictionary<string, object>>(); 
        }
    }
}
