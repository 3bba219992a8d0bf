/*
 * Holds the JSON shape of a calculation unit's status: its status text, points, error and result,
 * each mapped from a lower-case JSON property name by Newtonsoft.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using QlikView.Qvx.QvxLibrary;
using System.Net.Http;

namespace CyveLia.AnalyticsAPI.Qlik
{
    public class CalculationUnitStatus
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("points")]
        public int Points { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("result")]
        public string Result { get; set; }
    }
}
