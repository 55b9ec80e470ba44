/*
 * Crop data read from JSON. A Crop nests its CropType and an Organism array, and each organism
 * nests its own combinations, so one crop carries the whole tree down to the rating setups.
 */
using Newtonsoft.Json;

namespace LanriVia.Common.Models
{
    public class Crop
    {
        [JsonProperty("id")]
        public long Id { get; set; }
        [JsonProperty("variety")]
        public string Variety { get; set; }
        [JsonProperty("gs_from")]
        public string GsFrom { get; set; }
        [JsonProperty("gs_to")]
        public string GsTo { get; set; }
        [JsonProperty("crop_type")]
        public CropType CropType { get; set; }
        [JsonProperty("organisms")]
        public Organism[] Organisms { get; set; }

    }

    public class CropType
    {
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
