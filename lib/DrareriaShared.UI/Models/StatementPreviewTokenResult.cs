using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class StatementPreviewTokenResult
    {
        public int ExpiresIn { get; set; }
        public string Token { get; set; }
        public string Url { get; set; }
    }
}
