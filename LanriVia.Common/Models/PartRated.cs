/*
 * A part rated from JSON: its id and name plus the nested PhotoType and PartRatedCode objects,
 * each filled from its own key.
 */
using Newtonsoft.Json;

namespace LanriVia.Common.Models
{
    public class PartRated
    {
        [JsonProperty("id")]
        public long Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("photo_type")]
        public PhotoType PhotoType { get; set; }
        [JsonProperty("part_rated_code")]
        public PartRatedCode PartRatedCode { get; set; }
    }
}
