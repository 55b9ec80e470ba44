/*
 * One organism type from JSON: its id and name plus the gs_from_code and gs_to_code strings, each
 * bound by its JSON key.
 */
using Newtonsoft.Json;

namespace LanriVia.Common.Models
{
    public class OrganismTypeValue
    {
        [JsonProperty("id")]
        public long Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("gs_from_code")]
        public string Gs_from_code { get; set; }
        [JsonProperty("gs_to_code")]
        public string Gs_to_code { get; set; }
    }
}
