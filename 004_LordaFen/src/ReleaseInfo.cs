/*
 * Release record mapped from JSON by Newtonsoft.Json. Each property binds to the camel-case field
 * named in its attribute, for example productLabel to ProductLabel.
 */
using LordaFen.Bridge;
using LordaFen.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SilverInvokeCppLib.SilverLog;
using SilverUtil;
using System;
using System.Net.Http;
using System.Security.Authentication;
using System.Windows.Forms;

internal sealed class ReleaseInfo
{
    /// <summary>
    /// When the id field is missing, Id stays 0, and missing text fields stay null.
    /// </summary>
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("title")]
    public string Title { get; set; }

    [JsonProperty("summary")]
    public string Summary { get; set; }

    [JsonProperty("version")]
    public string Version { get; set; }

    [JsonProperty("product")]
    public string Product { get; set; }

    [JsonProperty("productLabel")]
    public string ProductLabel { get; set; }
}
