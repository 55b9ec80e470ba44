/*
 * Wrapper that Newtonsoft.Json fills from the "evaluation_method_types" array of a server reply,
 * one item per entry.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LanriVia.Common.Models
{
    public class EvaluationMethodTypeResponse
    {
        [JsonProperty("evaluation_method_types")]
        public List<EvaluationMethodTypes> Evaluation_method_types { get; set; }
    }
}
