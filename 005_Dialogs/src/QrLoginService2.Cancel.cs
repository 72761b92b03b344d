using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

internal sealed partial class QrLoginService2
{
    /// <summary>
    /// Asks the local service to drop a QR code; true when it reports success.
    /// </summary>
    public async Task<bool> CancelQrLoginAsync(string qrId)
    {
        JObject body = new JObject
        {
            [ResourceStrings.fqv(-1226102669)] = qrId
        };
        JObject result = await client.SendAsync("qr-login/cancel", body).ConfigureAwait(false);
        return result != null && result.Value<bool?>(ResourceStrings.fqv(-1226123354)).GetValueOrDefault();
    }
}
