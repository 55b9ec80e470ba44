/*
 * Response envelope read from JSON: a success flag and a list of Indications, each a long code
 * with a name.
 */
using System.Collections.Generic;

namespace LanriVia.Common.Models
{
    public class OrganismIndicationResponse
    {
        [Newtonsoft.Json.JsonProperty("indications")]
        public List<Indications> Indications { get; set; }
        [Newtonsoft.Json.JsonProperty("success")]
        public bool Success { get; set; }
    }
    public class Indications
    {        
        [Newtonsoft.Json.JsonProperty("code")]
        public long Code{ get; set; }
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }
    }
}
