/*
 * Wrapper for the "trial_assessments" array of a server reply, of Assesment items.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LanriVia.Common.Models
{
    public class TrialAssesment
    {
        [JsonProperty("trial_assessments")]
        public List<Assesment> Trial_assessments { get; set; }
    }
}
