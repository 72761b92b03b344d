using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SilverUtil;

namespace LordaFen.Services
{
    /// <summary>
    /// The rest of the prompt-community client: template detail, the list query and the reading
    /// of the server's response envelope.
    /// </summary>
    public sealed partial class PromptCommunityApiService
    {
        public async Task<PromptTemplateDetailDto> GetTemplateDetailAsync(string templateId)
        {
            return await SendJsonAsync<PromptTemplateDetailDto>("GET", ApiStringConfig.PROMPT_COMMUNITY + Uri.EscapeDataString(templateId ?? string.Empty), null, null, true).ConfigureAwait(false);
        }

        /// <summary>
        /// The list URL with its paging and filters; the favourites flag is sent only when set, and
        /// a blank provider or search text is left out.
        /// </summary>
        private static string GetQueryString(string url, int pageIndex, int pageSize, bool onlyFavorites, string providerKey, string q)
        {
            var query = new Dictionary<string, string>
            {
                ["pageIndex"] = pageIndex.ToString(CultureInfo.InvariantCulture),
                ["pageSize"] = pageSize.ToString(CultureInfo.InvariantCulture),
                ["onlyFavorites"] = onlyFavorites ? "true" : null,
                ["providerKey"] = providerKey,
                ["q"] = q == null ? null : q.Trim()
            };
            return WithExtraQuery(url, query);
        }

        /// <summary>
        /// Reads { code | success, message | msg | desc, data }. Returns false for an object
        /// with neither a code nor a success flag. Codes 0, 200 and 10000 mean success.
        /// </summary>
        private static bool ReadResponseEnvelope(JObject envelope, out bool success, out string message, out JToken data)
        {
            success = false;
            message = null;
            data = null;
            JToken successToken = envelope["success"];
            int code;
            bool hasCode = TryReadCode(envelope["code"], out code);
            if (!hasCode && (successToken == null || successToken.Type != JTokenType.Boolean))
            {
                return false;
            }
            success = successToken != null && successToken.Type == JTokenType.Boolean
                ? successToken.Value<bool>()
                : code == 0 || code == 200 || code == 10000;
            message = envelope.Value<string>("message") ?? envelope.Value<string>("msg") ?? envelope.Value<string>("desc");
            data = envelope["data"];
            return true;
        }

        /// <summary>Accepts an integer token or a string holding an integer.</summary>
        private static bool TryReadCode(JToken token, out int code)
        {
            code = 0;
            if (token == null)
            {
                return false;
            }
            if (token.Type == JTokenType.Integer)
            {
                code = token.Value<int>();
                return true;
            }
            return token.Type == JTokenType.String && int.TryParse(token.Value<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture, out code);
        }

        /// <summary>True for a data value of true or an object whose success flag is true.</summary>
        private static bool IsSuccessToken(JToken token)
        {
            if (token == null)
            {
                return false;
            }
            if (token.Type == JTokenType.Boolean)
            {
                return token.Value<bool>();
            }
            JObject obj = token as JObject;
            return obj != null && obj["success"] != null && obj["success"].Type == JTokenType.Boolean && obj.Value<bool>("success");
        }

        /// <summary>The value as a JSON literal, for the hand-built request bodies.</summary>
        private static string Json(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
