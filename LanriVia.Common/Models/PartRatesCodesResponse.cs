/*
 * Wrapper for the "part_rated_codes" array of a server reply, bound by Newtonsoft.Json.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LanriVia.Common.Models
{
    public class PartRatesCodesResponse
    {
        [JsonProperty("part_rated_codes")]
        public List<PartRatedCodes> Part_rated_codes { get; set; }
    }
}
