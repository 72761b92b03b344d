using System.Collections.Generic;
using System.Threading.Tasks;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using LordaFen.Bridge;
using LordaFen.Services;
using Newtonsoft.Json.Linq;
using SilverUtil.Configuration;

/// <summary>
/// The promotion banners of the home page and the toolbox, read from the web back end through the
/// shell's HTTP client (which signs the request when a session exists). A reply is
/// {"code":10000,"data":[{"title","imageUrl","linkUrl"}, ...]}; anything else gives no banners.
/// </summary>
internal sealed class BannerService : IBannerService
{
    internal const string BannersPath = "api/commerce/v1/cora/banners";
    private readonly IDrareriaHttpClient http;

    public BannerService(IDrareriaHttpClient http)
    {
        this.http = http;
    }

    public async Task<List<BannerItem>> GetBannersAsync()
    {
        List<BannerItem> banners = new List<BannerItem>();
        HttpProxyResponse response = await http.SendHttpRequestAsync(new HttpProxyRequest { Url = DrareriaEnvironment.Combine(BannersPath) }).ConfigureAwait(false);
        if (response == null || !response.Success || string.IsNullOrWhiteSpace(response.Body))
        {
            return banners;
        }

        JObject reply = JObject.Parse(response.Body);
        if (reply.Value<int?>("code") != 10000 || !(reply["data"] is JArray items))
        {
            return banners;
        }

        foreach (JToken item in items)
        {
            banners.Add(new BannerItem
            {
                Title = item.Value<string>("title"),
                ImageUrl = item.Value<string>("imageUrl"),
                LinkUrl = item.Value<string>("linkUrl")
            });
        }

        return banners;
    }
}
