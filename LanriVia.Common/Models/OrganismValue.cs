/*
 * One organism code from JSON: an id, a code and a scientific name.
 */
using Newtonsoft.Json;

namespace LanriVia.Common.Models
{
    public class OrganismValue
    {
        [JsonProperty("id")]
        public long Id { get; set; }
        /// <summary>
        /// The lower-case property name does not matter to JSON; the attribute sets the key "code".
        /// </summary>
        [JsonProperty("code")]
        public string code { get; set; }
        [JsonProperty("scientific_name")]
        public string Scientific_name { get; set; }
    }
}
