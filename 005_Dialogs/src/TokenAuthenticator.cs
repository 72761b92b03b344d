/*
 * Obtains a token with one request to a local service on the given port, sending a refresh flag
 * only when forced. It passes the token and any user session snapshot to the session provider; a
 * missing or empty token resets session state and yields null.
 */
using System.Net.Http;
using System.Threading.Tasks;
using LordaFen.Bridge;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal sealed class TokenAuthenticator : ITextReader {
    private readonly LocalServiceClient client; private readonly SessionProvider sessionProvider;
    public TokenAuthenticator(int port, SessionProvider provider) { client = new LocalServiceClient(port); sessionProvider = provider; }
    /// <summary>
    /// The work runs synchronously, and the returned task is already complete.
    /// </summary>
    public Task<string> ReadTextAsync(string source, bool forceRefresh = false) {
        JObject request = forceRefresh ? new JObject { [ResourceStrings.fqv(-1226102755)] = true } : null;
        JObject response = client.SendRequest(ResourceStrings.fqv(-1226068381), request);
        string token = response?.Value<string>(ResourceStrings.fqv(-1226102618));
        if (string.IsNullOrEmpty(token)) { sessionProvider.ResetSessionState(); return Task.FromResult<string>(null); }
        sessionProvider.ApplySession(token, response[ResourceStrings.fqv(-1226102534)]?.ToObject<UserSessionSnapshot>());
        return Task.FromResult(token);
    }
    public void Reset() { sessionProvider.ClearSession(); }
}
