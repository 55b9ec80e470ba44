/*
 * Login body that Newtonsoft.Json writes with "username" and "password" keys.
 */
using Newtonsoft.Json;

namespace LanriVia.Common.Models
{
    public class TokenRequest
    {
        [JsonProperty("username")]
        public string username { get; set; }
        [JsonProperty("password")]
        public string password { get; set; }
    }
}
