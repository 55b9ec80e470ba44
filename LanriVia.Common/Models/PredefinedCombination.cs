using Newtonsoft.Json;

namespace LanriVia.Common.Models
{
    /// <summary>
    /// One combination of a predefined evaluation. Organism_type is null when the organism is
    /// chosen by code; Sample_size is null when the user is asked for it.
    /// </summary>
    public class PredefinedCombination
    {
        [JsonProperty("organism_type")]
        public PredefinedOrganismType Organism_type { get; set; }
        [JsonProperty("eval_method_type")]
        public EvalMethodType Eval_method_type { get; set; }
        [JsonProperty("rating_type")]
        public RatingType Rating_type { get; set; }
        [JsonProperty("part_rated")]
        public PartRated Part_rated { get; set; }
        [JsonProperty("sample_class")]
        public int Sample_class { get; set; }
        [JsonProperty("sample_size")]
        public long? Sample_size { get; set; }
        [JsonProperty("subsamples_number")]
        public long Subsamples_number { get; set; }
    }
}
