using Newtonsoft.Json;

namespace LanriVia.Common.Models
{
    /// <summary>
    /// Indication is 1, 2 or 3 (insecticides, herbicides, fungicides).
    /// </summary>
    public class OrganismType
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("indication")]
        public long Indication { get; set; }
    }
}
