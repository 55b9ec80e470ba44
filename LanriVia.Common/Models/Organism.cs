/*
 * Organism holds a Gs range, its OrganismType and the Combination array for that organism, all
 * read from JSON. OrganismCodes is a separate flat record holding a name with from and to codes.
 */
using Newtonsoft.Json;

namespace LanriVia.Common.Models
{
    public class Organism
    {
        [JsonProperty("id")]
        public long Id { get; set; }
        [JsonProperty("gs_from")]
        public string GsFrom { get; set; }
        [JsonProperty("gs_to")]
        public string GsTo { get; set; }
        [JsonProperty("organism_type")]
        public OrganismType OrganismType { get; set; }
        [JsonProperty("combinations")]
        public Combination[] Combinations { get; set; }

    }

    public class OrganismCodes
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("gs_from_code")]
        public string GsFromCode { get; set; }
        [JsonProperty("gs_to_code")]
        public string GsToCode { get; set; }
    }
}
