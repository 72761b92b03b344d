/*
 * Turns the HTTP response of a session pre-check into a SessionVerdict of LoggedIn, LoggedOut or
 * Unknown, carrying either a reason or the user JSON. FromResponse first sorts on transport
 * success and status code, consulting IsSessionRecoveryFailure502 only when the status is 502. It
 * then parses a 200 body and branches on its numeric code. ShouldRequestQr maps only LoggedOut to
 * a new QR request, so an Unknown outcome never asks for a QR.
 */
using LordaFen.Bridge;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LordaFen.Services.UserCenter
{
    /// <summary>
    /// 本地会话（access_token）有效性预检结果判定，决定是否需要重新扫码登录。
    /// </summary>
    public static class SessionProbe
    {
        /// <summary>
        /// 根据预检 HTTP 响应判定会话状态。
        ///
        /// 判定规则：
        /// 1. Success == false / status != 200
        ///    - 401、403 → LoggedOut
        ///    - 502 且 Body 业务码为 502 → LoggedOut
        ///    - 其它 → Unknown
        /// 2. 200 + Body 为空或非 JSON → Unknown
        /// 3. 200 + Body：业务 code = 20001 → LoggedOut
        /// 4. 200 + Body：业务 code = 10000 → LoggedIn（有 data.user 时附带用户信息）
        /// 5. 200 + Body：其它业务 code 或缺失 → Unknown
        /// </summary>
        public static SessionProbeResult FromResponse(HttpProxyResponse response)
        {
            // A null response is treated as Unknown, not LoggedOut, so a missing result never
            // triggers a QR prompt.
            if (response == null)
                return Fail(SessionVerdict.Unknown, "预检没有返回 HTTP 结果。");

            if (!response.Success || response.StatusCode != 200)
            {
                // 401/403 是服务端明确的会话拒绝，按 LoggedOut 处理。
                // 502 仅在响应体业务码同为 502 时按 LoggedOut 处理，其它情况视为
                // 传输或中间层异常，进入 Unknown，避免误弹二维码。
                bool isSessionRejected =
                    response.StatusCode == 401 ||
                    response.StatusCode == 403 ||
                    (response.StatusCode == 502 && IsSessionRecoveryFailure502(response.Body));
                return Fail(
                    isSessionRejected
                        ? SessionVerdict.LoggedOut
                        : SessionVerdict.Unknown,
                    $"预检 HTTP 状态不是成功接口响应：Success={response.Success}, StatusCode={response.StatusCode}, Error={response.ErrorMessage}。");
            }

            // Whitespace-only bodies count as empty.
            if (string.IsNullOrWhiteSpace(response.Body))
                return Fail(SessionVerdict.Unknown, "预检 HTTP 200 但响应体为空。");

            JObject payload;
            try
            {
                payload = JObject.Parse(response.Body);
            }
            catch (JsonReaderException)
            {
                return Fail(SessionVerdict.Unknown, "预检 HTTP 200 但响应体不是合法 JSON：");
            }

            // A missing or null code yields null and falls through to Unknown at the end.
            var code = payload.Value<int?>("code");
            if (code == 10000)
            {
                // 10000 表示当前本地 token 仍有效。
                var userInfo = (payload["data"] as JObject)?["user"] as JObject;
                // Both outcomes are LoggedIn, but the second carries only a Reason and leaves
                // UserInfo unset, so callers cannot assume UserInfo is present on LoggedIn.
                if (userInfo != null)
                    return new SessionProbeResult { Verdict = SessionVerdict.LoggedIn, UserInfo = userInfo };
                return Fail(SessionVerdict.LoggedIn, "预检 HTTP 200 且 code=10000，但有 data.user。");
            }

            if (code == 20001)
                return Fail(SessionVerdict.LoggedOut, "预检返回 code=20001，当前 token 已失效。");

            return Fail(SessionVerdict.Unknown, "预检 HTTP 200 且 code 非 10000/20001（" + (code.HasValue ? code.ToString() : "null") + "）。Result：");
        }

        /// <summary>
        /// 判断非 200 响应的响应体是否为 JSON 且顶层业务 code == 502（会话恢复失败）；
        /// 响应体为空或非 JSON 时返回 false。
        /// </summary>
        public static bool IsSessionRecoveryFailure502(string body)
        {
            // Only a top-level code of exactly 502 counts; a JSON body without a code gives null
            // and therefore false.
            if (string.IsNullOrWhiteSpace(body))
                return false;

            try
            {
                var payload = JObject.Parse(body);
                var code = payload.Value<int?>("code");
                return code == 502;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }

        /// <summary>
        /// 判断此次结果是否应当请求新的二维码。
        /// </summary>
        public static bool ShouldRequestQr(SessionVerdict verdict)
            => verdict == SessionVerdict.LoggedOut;

        /// <summary>
        /// Builds a result carrying only a verdict and a reason, with no UserInfo; it is also used
        /// for the LoggedIn case that lacks user data.
        /// </summary>
        private static SessionProbeResult Fail(SessionVerdict verdict, string reason)
            => new SessionProbeResult { Verdict = verdict, Reason = reason };
    }
}
