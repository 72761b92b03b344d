using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SilverUtil;

namespace LordaFen.Services {
    /// <summary>
    /// The prompt community's template detail and the helpers its requests share: query string,
    /// response envelope ({code|success, msg|message, data}) and JSON literals.
    /// </summary>
    public sealed partial class PromptCommunityApiService {
        public async Task<PromptTemplateDetailDto> GetTemplateDetailAsync(string templateId) {
            return await SendJsonAsync<PromptTemplateDetailDto>("GET", ApiStringConfig.PROMPT_COMMUNITY + Uri.EscapeDataString(templateId ?? string.Empty), null, null, true).ConfigureAwait(false);
        }

        private static string GetQueryString(string url, int pageIndex, int pageSize, bool onlyFavorites, string providerKey, string q) {
            return WithExtraQuery(url, new Dictionary<string, string> {
                { "pageIndex", pageIndex.ToString(CultureInfo.InvariantCulture) },
                { "pageSize", pageSize.ToString(CultureInfo.InvariantCulture) },
                { "onlyFavorites", onlyFavorites ? "true" : null },
                { "providerKey", providerKey },
                { "q", string.IsNullOrWhiteSpace(q) ? null : q.Trim() }
            });
        }

        /// <summary>
        /// False when the object carries none of the envelope keys. Success is a true success flag
        /// or a code of 0 or 10000.
        /// </summary>
        private static bool ReadResponseEnvelope(JObject envelope, out bool success, out string message, out JToken data) {
            JToken code = envelope["code"];
            JToken flag = envelope["success"];
            JToken text = envelope["msg"] ?? envelope["message"];
            data = envelope["data"];
            message = text != null && text.Type == JTokenType.String ? (string)text : null;
            success = false;
            if (code == null && flag == null && text == null && data == null) return false;
            int codeValue;
            success = IsSuccessToken(flag) || (TryReadCode(code, out codeValue) && (codeValue == 0 || codeValue == 10000));
            return true;
        }

        private static bool TryReadCode(JToken token, out int code) {
            code = 0;
            if (token == null) return false;
            if (token.Type == JTokenType.Integer) {
                code = token.Value<int>();
                return true;
            }
            return token.Type == JTokenType.String && int.TryParse((string)token, NumberStyles.Integer, CultureInfo.InvariantCulture, out code);
        }

        /// <summary>True for a JSON true, or an object whose "success" is true.</summary>
        private static bool IsSuccessToken(JToken token) {
            if (token == null) return false;
            if (token.Type == JTokenType.Boolean) return token.Value<bool>();
            return token.Type == JTokenType.Object && IsSuccessToken(token["success"]);
        }

        /// <summary>The value as a JSON literal, for the hand-built request bodies.</summary>
        private static string Json(object value) {
            return JsonConvert.SerializeObject(value);
        }
    }
}
