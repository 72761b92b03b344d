using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace DrareriaShared.UI.Services
{
    /// <summary>One page of records from the shop client, as the back end sent them.</summary>
    public class LocalShopPage
    {
        public List<JObject> Records { get; set; } = new List<JObject>();

        public int Total { get; set; }
    }
}
