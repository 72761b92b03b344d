using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DrareriaShared.UI.Services
{
    /// <summary>
    /// The request helpers of the store back end's REST calls: one shared HttpClient, a bearer
    /// token per call, JSON bodies, and the reading of the reply envelope
    /// (<c>{ code, msg, data }</c>, where code 0, 200 or 10000 means success).
    /// </summary>
    public static class Http
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>The store the calls act on; set when a store is chosen.</summary>
        public static string CurrentStoreId { get; set; }

        /// <summary>The current store's id; throws when no store is chosen.</summary>
        public static string RequireStoreId()
        {
            if (string.IsNullOrEmpty(CurrentStoreId)) throw new InvalidOperationException("未选择门店");
            return CurrentStoreId;
        }

        public static Task<HttpResponseMessage> GetAsNetAsync(string url, string token)
            => SendAsync(HttpMethod.Get, url, null, token);

        public static Task<HttpResponseMessage> DeleteAsNetAsync(string url, string token)
            => SendAsync(HttpMethod.Delete, url, null, token);

        public static Task<HttpResponseMessage> PostAsNetAsync(string url, object body, string token)
            => SendAsync(HttpMethod.Post, url, body, token);

        public static Task<HttpResponseMessage> PutAsNetAsync(string url, object body, string token)
            => SendAsync(HttpMethod.Put, url, body, token);

        public static Task<HttpResponseMessage> PatchAsNetAsync(string url, object body, string token)
            => SendAsync(new HttpMethod("PATCH"), url, body, token);

        /// <summary>A JSON body; content passes through, anything else is serialized.</summary>
        public static HttpContent JsonContent(object body)
        {
            if (body is HttpContent content) return content;
            string json = body == null ? "{}" : body is JToken token ? token.ToString(Formatting.None) : JsonConvert.SerializeObject(body);
            return new StringContent(json, Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Reads the reply: <paramref name="parse"/> gets the status code and the parsed body (null
        /// when the body is not JSON) and its value becomes <see cref="NetResult{T}.Data"/>. A reply
        /// that fails carries the server's message. The token is the one the request was sent with.
        /// </summary>
        public static async Task<NetResult<T>> HandleNetResponseAsync<T>(HttpResponseMessage response, Func<int, JToken, T> parse, string token)
        {
            var result = new NetResult<T>();
            if (response == null)
            {
                result.ErrorMessage = "无响应";
                return result;
            }
            result.StatusCode = (int)response.StatusCode;
            string text = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            JToken body = null;
            if (!string.IsNullOrWhiteSpace(text))
            {
                try { body = JToken.Parse(text); }
                catch (JsonException) { }
            }
            int? code = (body as JObject)?["code"]?.Type == JTokenType.Integer ? (int?)body["code"] : null;
            result.Success = response.IsSuccessStatusCode && (code == null || code == 0 || code == 200 || code == 10000);
            if (!result.Success)
            {
                result.ErrorMessage = (string)(body as JObject)?["msg"] ?? (string)(body as JObject)?["message"] ?? response.ReasonPhrase;
            }
            result.Data = parse == null ? default(T) : parse(result.StatusCode, body);
            return result;
        }

        /// <summary>Throws with the server's message when the reply failed.</summary>
        public static async Task HandleVoidNetResponseAsync(HttpResponseMessage response, string token = null)
        {
            var result = await HandleNetResponseAsync<object>(response, null, token).ConfigureAwait(false);
            if (!result.Success) throw new Exception(result.ErrorMessage ?? "请求失败");
        }

        /// <summary>"?k1=v1&amp;k2=v2" from name/value pairs, values escaped; pairs with a null value are left out.</summary>
        public static string BuildQueryString(params string[] pairs)
        {
            var sb = new StringBuilder();
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                if (pairs[i + 1] == null) continue;
                sb.Append(sb.Length == 0 ? '?' : '&').Append(Uri.EscapeDataString(pairs[i])).Append('=').Append(Uri.EscapeDataString(pairs[i + 1]));
            }
            return sb.ToString();
        }

        /// <summary>Reads the two parts of a settings address object; false when it is not one.</summary>
        public static bool TryUnpackAddress(JToken address, out string bloodType, out string rhType)
        {
            bloodType = null;
            rhType = null;
            if (!(address is JObject obj)) return false;
            bloodType = (string)obj["bloodType"];
            rhType = (string)obj["rhType"];
            return true;
        }

        private static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, object body, string token)
        {
            var request = new HttpRequestMessage(method, url);
            if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body != null) request.Content = JsonContent(body);
            return await Client.SendAsync(request).ConfigureAwait(false);
        }
    }
}
