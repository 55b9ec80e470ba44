/*
 * Wrapper for the "organisms" array of a server reply, one OrganismTypeValue per entry.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LanriVia.Common.Models
{
    public class OrganismTypeResponse
    {
        [JsonProperty("organisms")]
        public List<OrganismTypeValue> Organisms { get; set; }
    }
}
