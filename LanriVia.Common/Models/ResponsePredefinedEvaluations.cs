/*
 * Wrapper for the "predefined_evaluations" array of a server reply, each a PredefinedEvaluations.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LanriVia.Common.Models
{
    public class ResponsePredefinedEvaluations
    {
        [JsonProperty("predefined_evaluations")]
        public List<PredefinedEvaluations> PredefinedEvaluations { get; set; }
    }
}
