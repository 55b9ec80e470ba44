using Newtonsoft.Json;

namespace LanriVia.Common.Models
{
    /// <summary>
    /// use is 0 when the combination exists, 1 for training, other values for assessment.
    /// </summary>
    public class ResponseAddCombination
    {
        [JsonProperty("success")]
        public bool success { get; set; }
        [JsonProperty("use")]
        public int use { get; set; }
        [JsonProperty("errors")]
        public string errors { get; set; }
    }
}
