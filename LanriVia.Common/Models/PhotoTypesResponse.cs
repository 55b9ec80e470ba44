/*
 * Wrapper for the "photo_types" array of a server reply, one item per entry.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LanriVia.Common.Models
{
    public class PhotoTypesResponse
    {
        [JsonProperty("photo_types")]
        public List<PhotoTypes> Photo_types { get; set; }
    }
}
