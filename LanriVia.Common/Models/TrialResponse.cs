/*
 * Wrapper for the "trials" array of a server reply, one Trial per entry.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LanriVia.Common.Models
{
    public class TrialResponse
    {
        [JsonProperty("trials")]
        public List<Trial> Trials { get; set; }
    }
}
