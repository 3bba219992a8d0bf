/*
 * Generic envelope for API replies: the status is written by enum name through
 * StringEnumConverter, followed by an error message and the typed payload under "response".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyveLia.AnalyticsAPI.Qlik.Models
{
    public class APIResponse<T>
    {
        [JsonProperty("status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ResponseStatus Status { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("response")]
        public T Response { get; set; }
    }
}
