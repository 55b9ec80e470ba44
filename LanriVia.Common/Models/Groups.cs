/*
 * A group of a user, read from JSON as an id and a name.
 */
using Newtonsoft.Json;

namespace LanriVia.Common.Models
{
    public class Groups
    {
        [JsonProperty("id")]
        public long Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
