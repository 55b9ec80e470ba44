/*
 * Holds the id, name and use string of one evaluation method, read from JSON.
 */
using Newtonsoft.Json;

namespace LanriVia.Common.Models
{
    public class EvalMethodType
    {
        [JsonProperty("use")]
        public string Use { get; set; }
        [JsonProperty("id")]
        public long Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
