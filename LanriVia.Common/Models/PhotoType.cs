/*
 * The photo type nested under "photo_type" in a part rated, with its id, code and name.
 */
using Newtonsoft.Json;

namespace LanriVia.Common.Models
{
    public class PhotoType
    {
        [JsonProperty("id")]
        public long Id { get; set; }
        [JsonProperty("code")]
        public string Code { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
