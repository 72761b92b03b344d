/*
 * Session probe result: a verdict, a user info JSON object and a reason string.
 */
using Newtonsoft.Json.Linq;

namespace LordaFen.Services.UserCenter;

public struct SessionProbeResult
{
    public SessionVerdict Verdict;
    public JObject UserInfo;
    public string Reason;
}
