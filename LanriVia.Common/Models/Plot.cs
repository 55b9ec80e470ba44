/*
 * Plots are found by Number rather than Id: the camera walks them by number and the analysis table
 * shows one "number-treatment" row each.
 */
using Newtonsoft.Json;

namespace LanriVia.Common.Models
{
    /// <summary>
    /// Server JSON form of a trial plot.
    /// </summary>
    public class Plot
    {
        /// <summary>
        /// Id is kept in the stored samples and values as PlotId.
        /// </summary>
        [JsonProperty("id")]
        public long Id { get; set; }
        [JsonProperty("number")]
        public long Number { get; set; }
        [JsonProperty("treat_number")]
        public long TreatNumber { get; set; }
        [JsonProperty("block")]
        public long Block { get; set; }
        [JsonProperty("column_number")]
        public long ColumnNumber { get; set; }
    }
}
