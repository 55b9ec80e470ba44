/*
 * Wrapper for the "organism_codes" array of a server reply, one OrganismValue per entry.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LanriVia.Common.Models
{
    public class OrganismResponse
    {
        [JsonProperty("organism_codes")]
        public List<OrganismValue> Organism_Codes { get; set; }
    }
}
