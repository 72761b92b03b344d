/*
 * Drives a QR login through a LocalServiceClient bound to the given port: create a login, poll its
 * status by token, then consume it. Each call sends a command with an optional JSON body. A reply
 * counts as successful only when its boolean flag is true, and its data field is then deserialised
 * into the result type.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using LordaFen.Services;

internal sealed partial class QrLoginService2 : IQrLoginService
{
    private readonly LocalServiceClient client;
    private readonly SessionProvider sessionProvider;

    /// <summary>
    /// A null sessionProvider is accepted. In that case ConsumeQrLoginAsync skips the BroadcastSessionState call.
    /// </summary>
    public QrLoginService2(int port, SessionProvider sessionProvider)
    {
        client = new LocalServiceClient(port);
        this.sessionProvider = sessionProvider;
    }

    public async Task<QrLoginCreateResult> CreateQrLoginAsync()
    {
        // Creation sends no body.
        JObject result = await client.SendAsync(ResourceStrings.fqv(-1226065366), (JObject)null).ConfigureAwait(false);
        // A missing or null success flag reads as false through GetValueOrDefault, so the method
        // returns null.
        if (result != null && result.Value<bool?>(ResourceStrings.fqv(-1226123354)).GetValueOrDefault())
        {
            // If the data field is absent, the null-conditional yields null rather than throwing.
            return result[ResourceStrings.fqv(-1226123296)]?.ToObject<QrLoginCreateResult>();
        }
        return null;
    }

    public async Task<QrLoginStatusResult> GetQrLoginStatusAsync(string loginToken)
    {
        JObject body = new JObject
        {
            [ResourceStrings.fqv(-1226102669)] = loginToken
        };
        JObject result = await client.SendAsync(ResourceStrings.fqv(-1226065327), body).ConfigureAwait(false);
        if (result != null && result.Value<bool?>(ResourceStrings.fqv(-1226123354)).GetValueOrDefault())
        {
            return result[ResourceStrings.fqv(-1226123296)]?.ToObject<QrLoginStatusResult>();
        }
        return null;
    }

    public async Task<QrLoginConsumeResultData> ConsumeQrLoginAsync(QrLoginConsumeRequest request)
    {
        JObject body = JToken.FromObject(request) as JObject;
        JObject result = await client.SendAsync(ResourceStrings.fqv(-1226065387), body).ConfigureAwait(false);
        if (result != null && result.Value<bool?>(ResourceStrings.fqv(-1226123354)).GetValueOrDefault())
        {
            QrLoginConsumeResultData data = result[ResourceStrings.fqv(-1226123296)]?.ToObject<QrLoginConsumeResultData>();
            // BroadcastSessionState is called only when the returned data reports success.
            if (data != null && data.Success && sessionProvider != null)
            {
                sessionProvider.BroadcastSessionState();
            }
            // Data can still be null here when the success flag is set but the data field is
            // missing.
            return data;
        }
        // Unlike the other two methods, a failed reply yields a result object with Success false
        // and an error message instead of null.
        return new QrLoginConsumeResultData
        {
            Success = false,
            ErrorMessage = ResourceStrings.fqv(-1226065349)
        };
    }
}
