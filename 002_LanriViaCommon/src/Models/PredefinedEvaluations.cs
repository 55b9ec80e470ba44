using Newtonsoft.Json;
using System.Collections.Generic;

namespace LanriVia.Common.Models
{
    public class PredefinedEvaluations
    {
        [JsonProperty("predefined_combinations")]
        public List<PredefinedCombination> Predefined_Combintaions { get; set; }
    }
}
