using Newtonsoft.Json;

namespace LanriVia.Common.Models
{
    /// <summary>
    /// IsSuccess, Message and Result describe a call made by the app; success and errors are the
    /// server's own answer.
    /// </summary>
    public class Response
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public object Result { get; set; }
        [JsonProperty("success")]
        public bool success { get; set; }
        [JsonProperty("errors")]
        public string errors { get; set; }
    }
}
