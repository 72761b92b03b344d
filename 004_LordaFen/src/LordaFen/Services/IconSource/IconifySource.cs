/*
 * Queries the Iconify HTTP API through the bridge's HTTP service to search icons and download
 * SVGs. SearchAsync builds a search URL and sends it through FetchAsync, which turns every failure
 * into null. ParseSearchResult keeps only icons whose collection license passes
 * IconLicenseWhitelist and sizes each one by its collection's grid height. GetSvgAsync splits an
 * icon id into prefix and name, requests a colored SVG and passes it through IconSvgNormalizer. A
 * 429 reply sets a rate-limit flag that stays set until ResetRateLimited is called; neither
 * request method checks the flag.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LordaFen.Bridge;
using Newtonsoft.Json.Linq;
using SilverUtil.Logging;

namespace LordaFen.Services.IconSource
{
    /// <summary>
    /// Iconify 图标源。图标 id 形如 prefix:name。
    /// </summary>
    public sealed partial class IconifySource : LordaFen.Services.IconSource.IIconSource
    {
        /// <summary>
        /// Volatile, so a write made in an await continuation on another thread is seen by later
        /// reads through IsRateLimited.
        /// </summary>
        private volatile System.Boolean rateLimited;

        public IconifySource()
        {
        }

        private static readonly LordaFen.Services.IconSource.IconItem[] EmptyItems = new LordaFen.Services.IconSource.IconItem[0];

        public System.String Key
        {
            get
            {
                return "iconify";
            }
        }

        public System.String DisplayName
        {
            get
            {
                return "Iconify 图标库";
            }
        }

        public System.Boolean IsRateLimited
        {
            get
            {
                return this.rateLimited;
            }
        }

        public void ResetRateLimited()
        {
            this.rateLimited = false;
        }

        public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<LordaFen.Services.IconSource.IconItem>> SearchAsync(System.String keyword, System.Int32 limit)
        {
            System.String url = string.Format("{0}/search?query={1}&limit={2}", "https://api.iconify.design", System.Uri.EscapeDataString(keyword), limit);
            System.String body = await this.FetchAsync(url).ConfigureAwait(false);
            // A failed request gives an empty list, not null, so callers can tell failure from no
            // matches only through the log or IsRateLimited.
            if (body == null)
            {
                return IconifySource.EmptyItems;
            }
            return this.ParseSearchResult(body);
        }

        public async System.Threading.Tasks.Task<System.String> GetSvgAsync(LordaFen.Services.IconSource.IconItem item, System.String colorHex = "#000000")
        {
            if (item == null)
            {
                return null;
            }
            // Ids without a usable "prefix:name" form give null without sending any request.
            if (!IconifySource.TrySplitId(item.Id, out System.String prefix, out System.String name))
            {
                return null;
            }
            // The same color goes into the request and into Normalize, so currentColor in the
            // returned SVG becomes that color as well. Blank input falls back to black.
            System.String color = System.String.IsNullOrWhiteSpace(colorHex) ? "#000000" : colorHex;
            System.String url = "https://api.iconify.design/" + prefix + "/" + name + ".svg?color=" + System.Uri.EscapeDataString(color);
            System.String svg = await this.FetchAsync(url).ConfigureAwait(false);
            return svg == null ? null : LordaFen.Services.IconSource.IconSvgNormalizer.Normalize(svg, color);
        }

        private async System.Threading.Tasks.Task<System.String> FetchAsync(System.String url)
        {
            try
            {
                LordaFen.Bridge.HttpProxyResponse response = await AttachBridge.Services.Http.SendHttpRequestAsync(new LordaFen.Bridge.HttpProxyRequest
                {
                    Method = "GET",
                    Url = url
                }, 30000).ConfigureAwait(false);
                // Success needs the success flag, status 200 and a non-empty body; a 200 with an
                // empty body counts as a failure.
                if (response != null && response.Success && response.StatusCode == 200 && !System.String.IsNullOrEmpty(response.Body))
                {
                    return response.Body;
                }
                if (response != null && response.StatusCode == 429)
                {
                    this.rateLimited = true;
                    LocalLogger.Warn("icon_source", "iconify_rate_limited url=" + url, System.String.Empty, 0);
                    return null;
                }
                LocalLogger.Warn("icon_source", System.String.Format("iconify_request_fail url={0} status={1} msg={2}", url, response?.StatusCode, response?.ErrorMessage), System.String.Empty, 0);
                return null;
            }
            catch (System.Exception ex)
            {
                // Any exception from the call is logged by its message only and swallowed, so the
                // caller sees null.
                LocalLogger.Warn("icon_source", "iconify_request_error ex=" + ex.Message, System.String.Empty, 0);
                return null;
            }
        }

        private System.Collections.Generic.List<LordaFen.Services.IconSource.IconItem> ParseSearchResult(System.String json)
        {
            System.Collections.Generic.List<LordaFen.Services.IconSource.IconItem> items = new System.Collections.Generic.List<LordaFen.Services.IconSource.IconItem>();
            try
            {
                // Expects an object with an "icons" array of "prefix:name" strings and a
                // "collections" object keyed by prefix. A missing "icons" yields an empty list.
                JObject root = JObject.Parse(json);
                JArray icons = root["icons"] as JArray;
                JObject collections = root["collections"] as JObject;
                if (icons == null)
                {
                    return items;
                }
                foreach (JToken icon in icons)
                {
                    System.String id = icon?.ToString();
                    if (!System.String.IsNullOrEmpty(id) && IconifySource.TrySplitId(id, out System.String prefix, out System.String name))
                    {
                        // Without a collections entry the license is null and IsAllowed rejects
                        // it, so such icons are dropped.
                        System.String license = IconifySource.ReadLicense(collections, prefix);
                        if (LordaFen.Services.IconSource.IconLicenseWhitelist.IsAllowed(license))
                        {
                            System.Int32 size = IconifySource.ReadGridSize(collections, prefix);
                            items.Add(new LordaFen.Services.IconSource.IconItem(id, name, this.Key, license, size, size));
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A parse error partway through returns the items collected before it, so the
                // result can be partial.
                LocalLogger.Warn("icon_source", "iconify_parse_fail ex=" + ex.Message, System.String.Empty, 0);
            }
            return items;
        }

        /// <summary>
        /// Splits at the first colon and rejects a colon at either end: "abc:home" gives "abc" and
        /// "home", and "a:b:c" gives "a" and "b:c", while ":home" and "abc:" fail.
        /// </summary>
        private static System.Boolean TrySplitId(System.String id, out System.String prefix, out System.String name)
        {
            prefix = null;
            name = null;
            if (System.String.IsNullOrEmpty(id))
            {
                return false;
            }
            System.Int32 colon = id.IndexOf(':');
            if (colon <= 0 || colon >= id.Length - 1)
            {
                return false;
            }
            prefix = id.Substring(0, colon);
            name = id.Substring(colon + 1);
            return true;
        }

        private static System.String ReadLicense(JObject collections, System.String prefix)
        {
            return ((collections?[prefix] as JObject)?["license"] as JObject)?["spdx"]?.ToString();
        }

        /// <summary>
        /// The icon set's grid size from its collection info ("height", a number or a list of
        /// numbers); 24 when the info gives none.
        /// </summary>
        private static System.Int32 ReadGridSize(JObject collections, System.String prefix)
        {
            JToken height = (collections?[prefix] as JObject)?["height"];
            if (height is JArray list)
            {
                // A list uses its first entry, for example [16, 24] gives 16; an empty list falls
                // back to 24.
                height = list.Count > 0 ? list[0] : null;
            }
            System.Int32 size;
            // The token's text must parse as a positive integer, so 0, -5 or 24.5 all give 24.
            return height != null && System.Int32.TryParse(height.ToString(), out size) && size > 0 ? size : 24;
        }
    }
}
