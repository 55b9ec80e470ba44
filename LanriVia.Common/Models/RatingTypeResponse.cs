/*
 * Wrapper for the "rating_types" array of a server reply, one item each.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LanriVia.Common.Models
{
    public class RatingTypeResponse
    {
        [JsonProperty("rating_types")]
        public List<RatingTypeValue> Rating_types { get; set; }
    }
}
