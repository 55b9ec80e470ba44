/*
 * Rating setups and their values. Combination is read from JSON and nests a rating type, an
 * evaluation method and the part rated. CombinationValue pairs an id with an optional decimal.
 * CombinationsBD is a stored row that locates a combination by assessment, part rated, plot,
 * sample and treatment, and keeps the part rated and the combination as strings.
 */
using Newtonsoft.Json;

namespace LanriVia.Common.Models
{
    public class Combination
    {
        [JsonProperty("id")]
        public long Id { get; set; }
        [JsonProperty("sample_size")]
        public long Sample_size { get; set; }
        [JsonProperty("subsamples_number")]
        public long Subsamples_number { get; set; }
        [JsonProperty("rating_type")]
        public RatingType RatingType { get; set; }
        [JsonProperty("sample_class")]
        public string Class { get; set; }
        [JsonProperty("eval_method_type")]
        public EvalMethodType EvalMethodType { get; set; }
        [JsonProperty("part_rated")]
        public PartRated PartRated { get; set; }
        /// <summary>
        /// This JSON key is capitalised "Use", unlike the lowercase "use" that EvalMethodType
        /// reads.
        /// </summary>
        [JsonProperty("Use")]
        public string Use { get; set; }
    }

    public class CombinationValue
    {
        [JsonProperty("id")]
        public long Id { get; set; }
        /// <summary>
        /// Nullable, so a JSON null or a missing value gives null instead of 0.
        /// </summary>
        [JsonProperty("value")]
        public decimal? Value { get; set; }
    }
    public class CombinationsBD
    {
        public long Id { get; set; }
        /// <summary>
        /// IsUpload and IsImage are independent flags on each stored row.
        /// </summary>
        public bool IsUpload { get; set; }
        public bool IsImage { get; set; }
        public long AssessmentId { get; set; }
        public long PartRateId { get; set; }
        public string PartRated { get; set; }
        public long PlotId { get; set; }
        public long NumPlot { get; set; }
        public long NumSample { get; set; }
        public long NumTreatment { get; set; }

        /// <summary>
        /// Holds as a string the combination that the Combination class models as an object.
        /// </summary>
        public string Combination { get; set; }
    }
}
