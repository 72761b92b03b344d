using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SilverUtil.Configuration;
using SilverUtil.Logging;

internal static partial class FileHelpers
{
    /// <summary>
    /// Fetches the nesting dxf the back end prepared for a job (GET api/ecut/dxf?pactsId=&amp;file=,
    /// reply data {url, sha256}) into a fresh temp folder and checks its SHA-256. Null when there
    /// is none or the check fails; a failed fetch leaves nothing behind.
    /// </summary>
    private static async Task<string> DownloadAsync(int revision, string channel)
    {
        string folder = Path.Combine(Path.GetTempPath(), DrareriaEnvironment.CLIENT_TEMP_DIR, "ecut-" + Guid.NewGuid().ToString("N"));
        try
        {
            string query = "api/ecut/dxf?pactsId=" + revision + "&file=" + Uri.EscapeDataString(Path.GetFileName(channel ?? string.Empty));
            using (WebClient client = new WebClient())
            {
                JObject data = JObject.Parse(await client.DownloadStringTaskAsync(DrareriaEnvironment.Combine(query)).ConfigureAwait(false))["data"] as JObject;
                string url = data?.Value<string>("url");
                if (string.IsNullOrEmpty(url))
                {
                    return null;
                }

                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, "nesting.dxf");
                await client.DownloadFileTaskAsync(url, path).ConfigureAwait(false);
                if (!string.Equals(ComputeFileSha256(path), data.Value<string>("sha256"), StringComparison.OrdinalIgnoreCase))
                {
                    TryDeleteFile(path);
                    TryDeleteDirectory(folder);
                    return null;
                }

                return path;
            }
        }
        catch (Exception ex)
        {
            LocalLogger.Warn(nameof(FileHelpers), "dxf download failed: " + ex.Message);
            TryDeleteDirectory(folder);
            return null;
        }
    }
}
