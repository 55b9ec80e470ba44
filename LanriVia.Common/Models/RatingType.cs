/*
 * A rating type read from JSON as an id and a code.
 */
using Newtonsoft.Json;

namespace LanriVia.Common.Models
{
    public class RatingType
    {
        [JsonProperty("id")]
        public long Id { get; set; }
        [JsonProperty("code")]
        public string Code { get; set; }
    }
}
