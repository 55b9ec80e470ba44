/*
 * A named predefined evaluation from JSON with its description and the combinations it predefines,
 * read from "predefined_combinations".
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LanriVia.Common.Models
{
    public class PredefinedEvaluations
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("predefined_combinations")]
        public List<PredefinedCombination> Predefined_Combintaions { get; set; }
    }
}
