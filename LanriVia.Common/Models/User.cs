/*
 * A user read from JSON: a username and the groups it belongs to.
 */
using Newtonsoft.Json;

namespace LanriVia.Common.Models
{
    public class User
    {
        [JsonProperty("username")]
        public string Username { get; set; }
        [JsonProperty("groups")]
        public Groups[] Groups { get; set; }
    }
}
