using Newtonsoft.Json;

namespace LanriVia.Common.Models
{
    /// <summary>
    /// Element of the photo type catalogue.
    /// </summary>
    public class PhotoTypes : PhotoType
    {
        [JsonProperty("description")]
        public string Description { get; set; }
    }
}
