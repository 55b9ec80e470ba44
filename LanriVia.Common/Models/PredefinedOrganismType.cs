using Newtonsoft.Json;

namespace LanriVia.Common.Models
{
    /// <summary>
    /// The organism codes of OrganismCodes, with the id of the organism type.
    /// </summary>
    public class PredefinedOrganismType : OrganismCodes
    {
        [JsonProperty("id")]
        public long Id { get; set; }
    }
}
