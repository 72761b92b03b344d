using Newtonsoft.Json;

namespace BrareRia.Models
{
    /// <summary>
    /// The back end's reply envelope {code, msg, data}.
    /// </summary>
    internal sealed class ServerEnvelope<T>
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("msg")]
        public string Message { get; set; }

        [JsonProperty("data")]
        public T Data { get; set; }
    }
}
